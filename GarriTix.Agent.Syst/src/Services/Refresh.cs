/*
 * Keeps the agent's catalog and shortcuts in line with the license, the policy and a signed remote
 * manifest. QuickRefreshAsync runs in a fixed order: license check, general policy read, desktop
 * and Start Menu shortcuts, then the catalog. The catalog step downloads the manifest and its
 * detached signature through the download pipe into random temp files. It verifies the signature,
 * parses each entry on its own, replaces the catalog store and adds each entry's detected install
 * state. It then applies the per-software policy, fetches missing logos and reports to UIs over
 * the events pipe. GlobalRefreshAsync adds queuing of REQUIRED installs and UNINSTALL removals on
 * top.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.Syst.Ipc;

namespace GarriTix.Agent.Syst.Services
{
    public sealed class Refresh
    {
        private readonly ILogger<Refresh> _log;
        private readonly PipeServerEvents _eventspipe;
        private readonly PipeClientDownload _downloadpipe;     
        private readonly CatalogStore _catalogStore; 
        private readonly InstalledSoftware _installedSoftware;        
        private readonly PolicyReader _policyReader;        
        private readonly LicenseValidator _licensevalidator;
        private readonly InstallerService _installer;
        private readonly CheckSig _checksig;

        public Refresh(
            ILogger<Refresh> log,
            PipeServerEvents eventspipe,
            PipeClientDownload downloadpipe,
            CatalogStore catalogStore,
            InstalledSoftware installedSoftware,
            PolicyReader policyReader,
            LicenseValidator licensevalidator,
            InstallerService installer,
            CheckSig checksig)
        {
            _log = log;
            _eventspipe = eventspipe;
            _downloadpipe = downloadpipe;
            _catalogStore = catalogStore;
            _installedSoftware = installedSoftware;
            _policyReader = policyReader;
            _licensevalidator = licensevalidator;
            _installer = installer;
            _checksig = checksig;
        }

        public async Task GlobalRefreshAsync( CancellationToken ct)
        {
            _log.LogInformation("[GlobalRefreshAsync] GlobalRefreshAsync");
            
            // The loop below reads the store this call fills; if the download failed, the store is
            // empty and nothing is queued.
            await QuickRefreshAsync(ct);
            
            var all = _catalogStore.All();
            foreach (var soft in all)
            {
                // Exact, case-sensitive comparison with no trimming, unlike
                // EnsureOperationAllowed, so "required" in lower case is not queued here.
                if (soft.Deployment == "REQUIRED")
                {
                    _log.LogInformation("[ExecuteAsync] QueueInstallAsync : required deployment for {slug}", soft.Slug);
                    // Queued on every global refresh whatever CurrentInstallStatus says; this loop
                    // does no installed-state check.
                    await _installer.EnqueueInstallAsync(soft,ct);
                }

                if (soft.Deployment == "UNINSTALL")
                {
                    _log.LogInformation("[ExecuteAsync] QueueUninstallAsync : uninstall deployment for {slug}", soft.Slug);
                    await _installer.EnqueueUninstallAsync(soft,ct);
                }
            }
        }

        public async Task QuickRefreshAsync(CancellationToken ct)
        {
            _log.LogInformation("[QuickRefreshAsync] QuickRefreshAsync");

            // Runs before the steps below, which read Global settings such as the shortcut flags,
            // paths and ManifestUrl.
            await _licensevalidator.Licensed();
            await _policyReader.ReadGeneralPolicy();
            await DesktopShortcutManagement(ct);
            await StartMenuShortcutManagement(ct);
            await GetSoftwareCatalogAsync(ct);
        }

        /// <summary>
        /// The work runs synchronously and returns a completed task; the token is not observed.
        /// </summary>
        public Task DesktopShortcutManagement(CancellationToken ct)
        {
            // Only the value 1 enables the shortcut; any other value, 0 included, removes an
            // existing one.
            if (Global.DesktopShortcut == 1)
            {
                _log.LogInformation("[DesktopShortcutManagement] DesktopShortcut Enabled");
                string shortcutPath = Path.Combine(Global.PublicDesktop, "GarriTix.lnk");
                string targetExePath = Path.Combine(Global.ProgramPath, "GarriTix.Agent.UI.exe");
                // An existing shortcut is left as is, even if ProgramPath has changed since it was
                // made.
                if (!File.Exists(shortcutPath))
                {
                    _log.LogInformation("[DesktopShortcutManagement] Add Shortcut to public desktop : {shortcutPath}", shortcutPath);
                    // Uses the Windows Script Host COM object; CreateShortcut returns an untyped
                    // object that is cast to IWshShortcut, and Save writes the .lnk file.
                    var shell = new IWshRuntimeLibrary.WshShell();
                    var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = targetExePath;
                    // The working directory is the agent's own base directory, not ProgramPath
                    // where the UI executable lives.
                    shortcut.WorkingDirectory = AppContext.BaseDirectory;
                    shortcut.Arguments = "";
                    shortcut.Description = "GarriTix Agent UI";
                    // ",0" selects the first icon resource inside the executable.
                    shortcut.IconLocation = targetExePath + ",0"; // vient de l'exe
                    shortcut.Save();
                }
             }
             else
             {
                _log.LogInformation("[DesktopShortcutManagement] DesktopShortcut Disabled");
                string shortcutPath = Path.Combine(Global.PublicDesktop, "GarriTix.lnk");
                if (File.Exists(shortcutPath))
                {
                    _log.LogInformation("[DesktopShortcutManagement] Remove Shortcut to public desktop : {shortcutPath}", shortcutPath);
                    File.Delete(shortcutPath);                                    
                }
                 
             }
             return Task.CompletedTask;
        }

        /// <summary>
        /// Same logic as the desktop shortcut, driven by StartMenuShortcut and written under
        /// Global.StartMenu.
        /// </summary>
        public Task StartMenuShortcutManagement(CancellationToken ct)
        {
            if (Global.StartMenuShortcut == 1)
            {
                _log.LogInformation("[StartMenuShortcutManagement] StarMenuShortcut Enabled");
                string shortcutPath = Path.Combine(Global.StartMenu, "GarriTix.lnk");
                string targetExePath = Path.Combine(Global.ProgramPath, "GarriTix.Agent.UI.exe");
                if (!File.Exists(shortcutPath))
                {
                     _log.LogInformation("[StartMenuShortcutManagement] Add Shortcut to Start Menu : {shortcutPath}", shortcutPath);
                    var shell = new IWshRuntimeLibrary.WshShell();
                    var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = targetExePath;
                    shortcut.WorkingDirectory = AppContext.BaseDirectory;
                    shortcut.Arguments = "";
                    shortcut.Description = "GarriTix Agent UI";
                    shortcut.IconLocation = targetExePath + ",0"; // vient de l'exe
                    shortcut.Save();
                }
            }
            else
            {
                _log.LogInformation("[StartMenuShortcutManagement] StarMenuShortcut Disabled");
                string shortcutPath = Path.Combine(Global.StartMenu, "GarriTix.lnk");
                if (File.Exists(shortcutPath))
                {
                    _log.LogInformation("[StartMenuShortcutManagement] Remove Shortcut to Start Menu : {shortcutPath}", shortcutPath);
                    File.Delete(shortcutPath);                                    
                }                
            }
            return Task.CompletedTask;

        }

        /// <summary>
        /// Any failure in this method, but a logo's download, leaves the catalog empty, so callers
        /// never see a half-updated catalog.
        /// </summary>
        public async Task GetSoftwareCatalogAsync(CancellationToken ct)
        {
            try
            {
                    _log.LogInformation("[GetSoftwareCatalogAsync] Download Manifest : '{Url}'",Global.ManifestUrl);
                    
                    // One random stem gives both temp files matching names and keeps refreshes
                    // from sharing files.
                    string randomname = Path.GetRandomFileName();
                    string tempPathJson = Path.Combine(Global.DataPath, randomname + ".json");
                    string tempPathSig = Path.Combine(Global.DataPath, randomname + ".sig");

                    try
                    {
                        await _downloadpipe.RequestDownloadSimpleAsync(Global.ManifestUrl, tempPathJson, ct);
                        // The signature is fetched from the manifest URL with ".sig" appended.
                        await _downloadpipe.RequestDownloadSimpleAsync(Global.ManifestUrl + ".sig", tempPathSig, ct);

                        // The signature is checked before any parsing; a mismatch throws
                        // InvalidOperationException and lands in the download-error catch below.
                        if (!_checksig.VerifyDetachedSignatureFromBase64(tempPathJson, tempPathSig))
                        {
                            throw new InvalidOperationException("Manifest signature is invalid.");
                        }

                        // Malformed JSON throws JsonException here, outside the per-entry catch,
                        // so it reaches the general catch. A root that is not an array makes
                        // EnumerateArray throw InvalidOperationException instead.
                        using var doc = System.Text.Json.JsonDocument.Parse(
                            await File.ReadAllTextAsync(tempPathJson, ct));

                        var all = new System.Collections.Generic.List<SoftwareManifest>();
                        int skipped = 0;
                        // Each element is deserialized alone, so a bad entry drops only itself.
                        // Example: with 10 entries and 2 invalid, the store gets 8 and the warning
                        // reads "2 ... out of 10".
                        foreach (var element in doc.RootElement.EnumerateArray())
                        {
                            try
                            {
                                var parsed = System.Text.Json.JsonSerializer
                                    .Deserialize<SoftwareManifest>(element);
                                // A JSON null element deserializes to null and is dropped without
                                // counting as skipped.
                                if (parsed != null)
                                {
                                    all.Add(parsed);
                                }
                            }
                            catch (System.Text.Json.JsonException ex)
                            {
                                skipped++;
                                // The slug is read only for the log. The property name "Slug" is
                                // matched exactly, and "?" is used when it is missing or not a
                                // string.
                                string slug = element.ValueKind == System.Text.Json.JsonValueKind.Object && element.TryGetProperty("Slug", out var s)
                                              && s.ValueKind == System.Text.Json.JsonValueKind.String
                                              ? s.GetString()!
                                              : "?";
                                _log.LogWarning("[GetSoftwareCatalogAsync] Software skipped (invalid JSON): Slug='{Slug}' - {Message}",slug, ex.Message);
                            }
                        }

                        if (skipped > 0)
                        {
                            _log.LogWarning("[GetSoftwareCatalogAsync] {Skipped} software(s) skipped out of {Total}",skipped, doc.RootElement.GetArrayLength());
                        }

                        // The store is replaced in one call, and only after every entry has been
                        // processed.
                        _catalogStore.Reset(all);
                    }
                    finally
                    {
                        // On detruit les fichiers temporaires quoi
                        if (File.Exists(tempPathJson))
                            File.Delete(tempPathJson);
                        // The finally block removes both temp files whether the download, the
                        // check and the parse succeed or throw.
                        if (File.Exists(tempPathSig))
                            File.Delete(tempPathSig);
                    }

                    _log.LogInformation("[GetSoftwareCatalogAsync] Catalogue = {count} softwares",_catalogStore.All().Count);
                    foreach(var soft in _catalogStore.All())
                    {
                        // A null result from DetectOne gives status "Not Found" and an empty
                        // version.
                        var state = _installedSoftware.DetectOne(soft);
                        soft.CurrentInstallStatus = state?.status ?? "Not Found";
                        soft.CurrentInstallVersion = state?.version ?? "";
                        if (soft.CurrentInstallStatus != "Not Found")
                        {
                            _log.LogInformation("[GetSoftwareCatalogAsync] Detected installed software > {Slug} | {Version} | {Status}",soft.Slug, soft.CurrentInstallVersion, soft.CurrentInstallStatus);
                        }
                    }

                    // Runs after the store is replaced and annotated with install state.
                    await _policyReader.ReadSoftwarePolicy();

                    _log.LogInformation("[GetSoftwareCatalogAsync] Start downloading svg logo");
                    string pathLogoSVGDir = Path.Combine(Global.DataPath, "LogoSVG");
                    // Does nothing when the folder already exists.
                    Directory.CreateDirectory(pathLogoSVGDir);

                    foreach(var software in _catalogStore.All())
                    {
                        // Plain concatenation, with no separator added between DownloadBaseUrl and
                        // LogoSVG.
                        var url = Global.DownloadBaseUrl+software.LogoSVG;
                        
                        var outputPath = Path.Combine(pathLogoSVGDir, software.Slug+".svg");
                        // A logo already on disk is never fetched again, so a changed logo under
                        // the same slug keeps the old file.
                        if (!File.Exists(outputPath))
                        {
                            // 50 ms pause between logo requests. A cancellation raised here is not
                            // InvalidOperationException, so it reaches the general catch and
                            // empties the catalog.
                            await Task.Delay(50, ct);
                            // A logo that fails to download is left out; the catalog stays.
                            try { await _downloadpipe.RequestDownloadSimpleAsync(url, outputPath, ct); }
                            catch (InvalidOperationException ex) { _log.LogWarning(ex, "[GetSoftwareCatalogAsync] Logo not downloaded for {Slug}", software.Slug); }
                        }
                    }

                    // Only reached when every step above succeeded.
                    await _eventspipe.ReportAsync( new StatusEvent("General", "Catalog", "End of refresh", false, "Info"), ct);
                    // snapshot  device-wide : les UIs qui rejoignent plus tard recevront ce snapshot et resettront leur barre.
                    await _eventspipe.BroadcastLoadingSnapshotAsync(ct);
            }
            catch (TimeoutException ex)
            {
                // A timeout is reported as the network service not running, without querying the
                // service.
                _catalogStore.Reset(new System.Collections.Generic.List<SoftwareManifest>());
                _log.LogError(ex,"[GetSoftwareCatalogAsync] IPC timeout");
                await _eventspipe.ReportAsync(new StatusEvent("General", "Catalog", "GarriTix Network service is not running", false, "Error"), ct);
            }
            catch (InvalidOperationException ex)
            {
                // Also catches ObjectDisposedException, which derives from
                // InvalidOperationException. A signature failure or a non-array root also ends up
                // here.
                _catalogStore.Reset(new System.Collections.Generic.List<SoftwareManifest>());
                _log.LogError(ex,"[GetSoftwareCatalogAsync] Download error");
                string message;
                string level;

                // When the service runs, the failure is most likely connectivity and is reported
                // as a Warning. When it is stopped or its state is unknown, it is reported as an
                // Error.
                if (IsNetServiceRunning())
                {
                    message = "Error syncing catalog: please check your internet connection";
                    level = "Warning";
                }
                else
                {
                    message = "GarriTix Network service is not running";
                    level = "Error";
                }
                await _eventspipe.ReportAsync(new StatusEvent("General", "Catalog", message, false, level), ct);
            }
            catch (Exception ex)
            {
                _catalogStore.Reset(new System.Collections.Generic.List<SoftwareManifest>());
                _log.LogError(ex,"[GetSoftwareCatalogAsync] Unexpected error");
                // Unexpected errors are reported at level "Info", unlike the two branches above.
                await _eventspipe.ReportAsync(new StatusEvent("General", "Catalog", "Error sync catalog", false, "Info"), ct);
            }
        }

        /// <summary>
        /// Verifie si le services GarriTixNetwork tourne ou non. Si ce n'est pas le cas, c'est probablement ce qui pose problème pour le DL du manifest.
        /// </summary>
        /// <returns></returns>
        private bool IsNetServiceRunning()
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController("GarriTixNetwork");
                // Status throws InvalidOperationException when no service has this name; the catch
                // turns that into false.
                return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[IsNetServiceRunning] Unable to query service status");
                // A false result makes the caller report that the network service is not running.
                return false;
            }
        }
    }
}
