/*
 * Reads machine policy from the 64-bit view of the local machine registry and turns it into agent
 * settings and per-software deployment states. ReadGeneralPolicy runs first and validates each
 * value into the shared Global settings, falling back to the Global defaults when a value is
 * missing, invalid or policy mode is off. ReadSoftwarePolicy then reads Global.PolicyMode and
 * Global.DefaultDeployment from that first call and writes a Deployment string onto manifests held
 * by the catalog store. Both methods do all their work synchronously and return an already
 * completed task.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Syst.Services
{
    /// <summary>
    /// Applies machine policy from the GarriTix policy key to Global settings and to the Deployment
    /// value of each manifest in the catalog store.
    /// </summary>
    public sealed class PolicyReader
    {
        private readonly ILogger<PolicyReader> _log;
        private readonly CatalogStore _catalogStore;
        /// <summary>
        /// Subkey path under HKLM shared by both methods; the Softwares subkey holding the
        /// per-software lists sits beneath it.
        /// </summary>
        private const string source = "SOFTWARE\\Policies\\GarriTix";

        /// <summary>
        /// Both dependencies are stored as given; the catalog store is only read through All() and
        /// its manifests are changed in place.
        /// </summary>
        public PolicyReader(ILogger<PolicyReader> log, CatalogStore catalogStore)
        {
            _log = log;
            _catalogStore = catalogStore;
        }

        /// <summary>
        /// Every Global setting handled here is assigned on every path, so after one call none
        /// keeps a value from an earlier run. PolicyMode is settled first because each later block
        /// reads Global.PolicyMode to decide between the registry value and the default.
        /// </summary>
        public Task ReadGeneralPolicy()
        {
            _log.LogDebug("[ReadGeneralPolicy] Start");
            // Registry64 makes a 32-bit process read the native 64-bit hive instead of the
            // redirected WOW6432Node branch. Both keys are disposed when the method returns.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(source))
            {
                // A missing policy key is not an error: policy mode then takes its default, and
                // the later blocks also use defaults because each one checks key for null.
                if (key != null)
                {
                    _log.LogDebug("[ReadGeneralPolicy] 'HKLM:\\SOFTWARE\\Policies\\GarriTix' found in Registry64");

                    //
                    // Policy mode
                    //
                    if (key.GetValue("PolicyMode") is int policymode)
                    {
                        // Without an active license, policy is forced off whatever the registry
                        // says, so every setting below falls back to its default.
                        if (!Global.LicenseActive)
                        {
                            _log.LogInformation($"[ReadGeneralPolicy] No Active License >> PolicyMode = 0 (Disabled)");
                            policymode = 0;
                        }
                        else
                        {
                            // Only 1 and 0 are accepted; for example a stored 2 is logged as
                            // invalid and replaced by Global.DefaultPolicyMode.
                            if (policymode == 1)
                                _log.LogInformation($"[ReadGeneralPolicy] PolicyMode = {{policymode}} (Enabled)", policymode);
                            else if (policymode == 0)
                                _log.LogInformation($"[ReadGeneralPolicy] PolicyMode = {{policymode}} (Disabled)", policymode);
                            else
                            {
                                _log.LogWarning($"[ReadGeneralPolicy] PolicyMode value {{policymode}} is invalid. Using default value ({{DefaultPolicyMode}}).", policymode, Global.DefaultPolicyMode);
                                policymode = Global.DefaultPolicyMode;
                            }
                        }
                        Global.PolicyMode = policymode;
                    }
                    else
                    {
                        // The message says Disabled, but the value stored is whatever
                        // Global.DefaultPolicyMode holds.
                        _log.LogInformation("[ReadGeneralPolicy] PolicyMode not found = Disabled");
                        Global.PolicyMode = Global.DefaultPolicyMode;
                    }
                }
                else
                {
                    _log.LogDebug("[ReadGeneralPolicy] 'HKLM:\\SOFTWARE\\Policies\\GarriTix' not found in Registry64");
                    // With no policy key, policy mode comes from the default, and every later
                    // block then uses its own default too.
                    Global.PolicyMode = Global.DefaultPolicyMode;
                }

                //
                // Desktop Shortcut
                //
                if (key != null && Global.PolicyMode == 1)
                {
                    // Same DWORD-only rule as PolicyMode: only 0 and 1 are kept, and any other
                    // integer such as 5 is logged and replaced by the default.
                    if (key.GetValue("DesktopShortcut") is int s)
                    {
                        if (s == 1)
                            _log.LogInformation("[ReadGeneralPolicy] DesktopShortcut = {desktopshortcut} (Create shortcut)", s);
                        else if (s == 0)
                            _log.LogInformation("[ReadGeneralPolicy] DesktopShortcut = {desktopshortcut} (Do not create shortcut)", s);
                        else
                        {
                            _log.LogWarning("[ReadGeneralPolicy] DesktopShortcut = {DefaultDesktopShortcut} (DesktopShortcut property value {desktopshortcut} is invalid, using default value).", Global.DefaultDesktopShortcut, s);
                            s = Global.DefaultDesktopShortcut;
                        }
                        Global.DesktopShortcut = s;

                    }
                    else
                    {
                        _log.LogInformation("[ReadGeneralPolicy] DesktopShortcut = {DefaultDesktopShortcut} (DesktopShortcut property not found, using default value)).", Global.DefaultDesktopShortcut);
                        Global.DesktopShortcut = Global.DefaultDesktopShortcut;
                    }
                }
                else
                {
                    // Reached both when policy mode is not 1 and when the policy key is missing,
                    // though the message only names the first case.
                    _log.LogInformation("[ReadGeneralPolicy] DesktopShortcut = {DefaultDesktopShortcut} (PolicyMode is Disabled, using default value).", Global.DefaultDesktopShortcut);
                    Global.DesktopShortcut = Global.DefaultDesktopShortcut;
                }

                //
                // Start Menu Shortcut
                //
                if (key != null && Global.PolicyMode == 1)
                {
                    // Handled exactly like DesktopShortcut: a DWORD of 0 or 1 is kept, anything
                    // else or a missing value gives the default.
                    if (key.GetValue("StartMenuShortcut") is int s)
                    {
                        if (s == 1)
                            _log.LogInformation("[ReadGeneralPolicy] StartMenuShortcut = {startmenushortcut} (Create shortcut)", s);
                        else if (s == 0)
                            _log.LogInformation("[ReadGeneralPolicy] StartMenuShortcut = {startmenushortcut} (Do not create shortcut)", s);
                        else
                        {
                            _log.LogWarning("[ReadGeneralPolicy] StartMenuShortcut = {DefaultStartMenuShortcut} (StartMenuShortcut property value {startmenushortcut} is invalid, using default value).", Global.DefaultStartMenuShortcut, s);
                            s = Global.DefaultStartMenuShortcut;
                        }
                        Global.StartMenuShortcut = s;
                    }
                    else
                    {
                        _log.LogInformation("[ReadGeneralPolicy] StartMenuShortcut = {DefaultStartMenuShortcut} (StartMenuShortcut property not found, using default value)).", Global.DefaultStartMenuShortcut);
                        Global.StartMenuShortcut = Global.DefaultStartMenuShortcut;
                    }
                }
                else
                {
                    _log.LogInformation("[ReadGeneralPolicy] StartMenuShortcut = {DefaultStartMenuShortcut} (PolicyMode is Disabled, using default value).", Global.DefaultStartMenuShortcut);
                    Global.StartMenuShortcut = Global.DefaultStartMenuShortcut;
                }

                //
                // Manifest URL
                //
                if (key != null && Global.PolicyMode == 1)
                {
                    // Only a string value (REG_SZ, or REG_EXPAND_SZ, which the registry API
                    // returns expanded) is accepted here; other value types use the default.
                    if (key.GetValue("ManifestUrl") is string s)
                    {
                        if (s.Trim().StartsWith("http://") || s.Trim().StartsWith("https://"))
                            _log.LogInformation("[ReadGeneralPolicy] ManifestUrl = {manifesturl}", s.Trim());
                        else
                        {
                            _log.LogWarning("[ReadGeneralPolicy] ManifestUrl = {DefaultManifestUrl} (ManifestUrl property value {manifesturl} is invalid. It should start with http:// or https://, using default value).", Global.DefaultManifestUrl, s);
                            s = Global.DefaultManifestUrl;
                        }
                        // The trim also applies to the default put into s by the fallback branch.
                        Global.ManifestUrl = s.Trim();

                    }
                    else
                    {
                        _log.LogInformation("[ReadGeneralPolicy] ManifestUrl = {DefaultManifestUrl} (ManifestUrl property not found, using default value).", Global.DefaultManifestUrl);
                        Global.ManifestUrl = Global.DefaultManifestUrl;
                    }
                }
                else
                {
                    _log.LogInformation("[ReadGeneralPolicy] ManifestUrl = {DefaultManifestUrl} (PolicyMode is Disabled, using default value).", Global.DefaultManifestUrl);
                    Global.ManifestUrl = Global.DefaultManifestUrl;
                }

                //
                // Download Base URL
                //
                if (key != null && Global.PolicyMode == 1)
                {
                    if (key.GetValue("DownloadBaseUrl") is string s)
                    {
                        if (s.Trim().StartsWith("http://") || s.Trim().StartsWith("https://"))
                            _log.LogInformation("[ReadGeneralPolicy] DownloadBaseUrl = {downloadbaseurl}", s.Trim());
                        else
                        {
                            _log.LogWarning("[ReadGeneralPolicy] DownloadBaseUrl = {DefaultDownloadBaseUrl} (DownloadBaseUrl property value {downloadbaseurl} is invalid. It should start with http:// or https://, using default value).", Global.DefaultDownloadBaseUrl, s);
                            s = Global.DefaultDownloadBaseUrl;
                        }
                        Global.DownloadBaseUrl = s.Trim();

                    }
                    else
                    {
                        _log.LogInformation("[ReadGeneralPolicy] DownloadBaseUrl = {DefaultDownloadBaseUrl} (DownloadBaseUrl property not found, using default value).", Global.DefaultDownloadBaseUrl);
                        Global.DownloadBaseUrl = Global.DefaultDownloadBaseUrl;
                    }
                }
                else
                {
                    _log.LogInformation("[ReadGeneralPolicy] DownloadBaseUrl = {DefaultDownloadBaseUrl} (PolicyMode is Disabled, using default value).", Global.DefaultDownloadBaseUrl);
                    Global.DownloadBaseUrl = Global.DefaultDownloadBaseUrl;
                }

                //
                // Refresh Delay Minutes
                //
                if (key != null && Global.PolicyMode == 1)
                {
                    // Accepted range is 10 to 1440 inclusive, both ends allowed; for example 5 or
                    // 2000 are replaced by the default, while 1440 is kept.
                    if (key.GetValue("RefreshDelayMinutes") is int s)
                    {
                        if (s >= 10 && s <= 1440)
                            _log.LogInformation("[ReadGeneralPolicy] RefreshDelayMinutes = {refreshdelayminutes}", s);
                        else
                        {
                            _log.LogWarning("[ReadGeneralPolicy] RefreshDelayMinutes = {DefaultRefreshDelayMinutes} (RefreshDelayMinutes property value {refreshdelayminutes} is out of range (10-1440), using default value).", Global.DefaultRefreshDelayMinutes, s);
                            s = Global.DefaultRefreshDelayMinutes;
                        }
                        Global.RefreshDelayMinutes = s;

                    }
                    else
                    {
                        _log.LogInformation("[ReadGeneralPolicy] RefreshDelayMinutes = {DefaultRefreshDelayMinutes} (RefreshDelayMinutes property not found, using default value).", Global.DefaultRefreshDelayMinutes);
                        Global.RefreshDelayMinutes = Global.DefaultRefreshDelayMinutes;
                    }
                }
                else
                {
                    _log.LogInformation("[ReadGeneralPolicy] RefreshDelayMinutes = {DefaultRefreshDelayMinutes} (PolicyMode is Disabled, using default value).", Global.DefaultRefreshDelayMinutes);
                    Global.RefreshDelayMinutes = Global.DefaultRefreshDelayMinutes;
                }

                //
                // Default Deployment
                //
                if (key != null && Global.PolicyMode == 1)
                {
                    // Only two deployment words are accepted as the machine-wide default for
                    // manifests; REQUIRED and UNINSTALL, which ReadSoftwarePolicy can set per
                    // software, are rejected here.
                    if (key.GetValue("DefaultDeployment") is string s)
                    {
                        // The comparison ignores case, but the value is stored as typed, so
                        // "available" passes the check and Global.DefaultDeployment becomes
                        // "available", not "AVAILABLE".
                        if (s.ToUpperInvariant() == "AVAILABLE" || s.ToUpperInvariant() == "NOTAVAILABLE")
                            _log.LogInformation("[ReadGeneralPolicy] DefaultDeployment = {defaultdeployment}", s);
                        else
                        {
                            _log.LogWarning("[ReadGeneralPolicy] DefaultDeployment = {DefaultDefaultDeployment} (DefaultDeployment property value {defaultdeployment} is invalid, using default value).", Global.DefaultDefaultDeployment, s);
                            s = Global.DefaultDefaultDeployment;
                        }
                        Global.DefaultDeployment = s;
                    }
                    else
                    {
                        _log.LogInformation("[ReadGeneralPolicy] DefaultDeployment = {DefaultDefaultDeployment} (DefaultDeployment property not found, using default value).", Global.DefaultDefaultDeployment);
                        Global.DefaultDeployment = Global.DefaultDefaultDeployment;
                    }
                }
                else
                {
                    _log.LogInformation("[ReadGeneralPolicy] DefaultDeployment = {DefaultDefaultDeployment} (PolicyMode is Disabled, using default value).", Global.DefaultDefaultDeployment);
                    Global.DefaultDeployment = Global.DefaultDefaultDeployment;
                }
                _log.LogDebug("[ReadGeneralPolicy] End.");
                // No asynchronous work is done; callers receive a task that has already completed.
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Depends on Global.PolicyMode and Global.DefaultDeployment as left by ReadGeneralPolicy.
        /// When policy mode is 1, matching manifests get AVAILABLE, REQUIRED, NOTAVAILABLE or
        /// UNINSTALL, and any still empty afterwards get the default. When policy mode is anything
        /// else, no Deployment value is changed.
        /// </summary>
        public Task ReadSoftwarePolicy()
        {
            _log.LogInformation("[ReadSoftwarePolicy] Start");
            //
            // Load Software policy ONLY if policy mode is enabled
            //
            if (Global.PolicyMode == 1)
            {
                // The same key is reopened here instead of being kept from ReadGeneralPolicy, so a
                // registry change between the two calls is seen by this one.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(source))
                {
                    // This early return also skips the final fill-in loop, so manifests keep
                    // whatever Deployment they already had, including empty ones.
                    if (key == null)
                    {
                        _log.LogInformation("[ReadSoftwarePolicy] 'HKLM:\\SOFTWARE\\Policies\\GarriTix' not found in Registry64");
                        return Task.CompletedTask;
                    }

                    // Per-software policy lives in this subkey as multi-string value lists, one
                    // slug per entry.
                    using (var subKeySoftwares = key.OpenSubKey("Softwares"))
                    {
                        if (subKeySoftwares == null)
                        {
                            _log.LogDebug("[ReadSoftwarePolicy] 'HKLM:\\SOFTWARE\\Policies\\GarriTix\\Softwares' not found in Registry64");

                            // Set all software deployment to default policy value
                            foreach (var manifest in _catalogStore.All())
                            {
                                manifest.Deployment = Global.DefaultDeployment;
                            }

                            // Returning here skips the final loop, which is harmless because every
                            // manifest was just given the default.
                            return Task.CompletedTask;
                        }

                        _log.LogInformation("[ReadSoftwarePolicy] 'HKLM:\\SOFTWARE\\Policies\\GarriTix\\Softwares' found in Registry64");
                        
                        //
                        // Read available software deployment policy
                        //
                        var policyDeploymentAvailable = subKeySoftwares.GetValue("DeploymentAvailable") as string[];
                        if (policyDeploymentAvailable != null)
                        {
                            // Each entry scans the catalog from the start, so cost grows with list
                            // length times catalog size. Slugs match ignoring case, and only the
                            // first matching manifest is updated.
                            foreach (var line in policyDeploymentAvailable)
                            {
                                // Find software in catalog store based on slug
                                var manifest = _catalogStore.All().FirstOrDefault(m => string.Equals(m.Slug, line, StringComparison.OrdinalIgnoreCase));
                                // An unknown slug is logged and skipped without stopping the
                                // remaining entries.
                                if (manifest is null)
                                {
                                    _log.LogWarning("[ReadSoftwarePolicy] " + line + " does not exist");
                                    continue;
                                }
                                manifest.Deployment = "AVAILABLE";
                            }
                        }

                        //
                        // Read required software deployment policy
                        //
                        var policyDeploymentRequired = subKeySoftwares.GetValue("DeploymentRequired") as string[];
                        if (policyDeploymentRequired != null)
                        {
                            // Same lookup and skip rules as the available list, with REQUIRED as
                            // the value written.
                            foreach (var line in policyDeploymentRequired)
                            {
                                // Find software in catalog store based on slug
                                var manifest = _catalogStore.All().FirstOrDefault(m => string.Equals(m.Slug, line, StringComparison.OrdinalIgnoreCase));
                                if (manifest is null)
                                {
                                    _log.LogWarning("[ReadSoftwarePolicy] " + line + " does not exist");
                                    continue;
                                }
                                manifest.Deployment = "REQUIRED";
                            }
                        }

                        //
                        // Read not available software deployment policy
                        //
                        var policyDeploymentNotAvailable = subKeySoftwares.GetValue("DeploymentNotAvailable") as string[];
                        if (policyDeploymentNotAvailable != null)
                        {
                            // Overrides REQUIRED or AVAILABLE set by the two earlier lists for the
                            // same slug.
                            foreach (var line in policyDeploymentNotAvailable)
                            {
                                // Find software in catalog store based on slug
                                var manifest = _catalogStore.All().FirstOrDefault(m => string.Equals(m.Slug, line, StringComparison.OrdinalIgnoreCase));
                                if (manifest is null)
                                {
                                    _log.LogWarning("[ReadSoftwarePolicy] " + line + " does not exist");
                                    continue;
                                }
                                manifest.Deployment = "NOTAVAILABLE";
                            }
                        }

                        //
                        // Read Uninstall software deployment policy
                        //
                        var policyDeploymentUninstall = subKeySoftwares.GetValue("DeploymentUninstall") as string[];
                        if (policyDeploymentUninstall != null)
                        {
                            // Applied last, so UNINSTALL wins over every other list for a slug
                            // named more than once.
                            foreach (var line in policyDeploymentUninstall)
                            {
                                // Find software in catalog store based on slug
                                var manifest = _catalogStore.All().FirstOrDefault(m => string.Equals(m.Slug, line, StringComparison.OrdinalIgnoreCase));
                                if (manifest is null)
                                {
                                    _log.LogWarning("[ReadSoftwarePolicy] " + line + " does not exist");
                                    continue;
                                }
                                // Deployment strings written by this method are upper case, while
                                // the default applied elsewhere keeps the casing read by
                                // ReadGeneralPolicy.
                                manifest.Deployment = "UNINSTALL";
                            }
                        }
                    }
                }
            }
            else
            {
                // Skipping leaves every manifest's Deployment untouched; the loop below also
                // changes nothing because it is guarded by the same policy mode check.
                _log.LogInformation("[ReadSoftwarePolicy] PolicyMode is Disabled. Skipping software policy reading.");
            }

            //
            // Update Deployment value for all softwares in catalog store
            //
            _log.LogInformation("[ReadSoftwarePolicy] Update Deployment value in software catalog.");
            // Manifests named in no list keep their earlier non-empty Deployment; only empty ones
            // receive the default here.
            foreach (var manifest in _catalogStore.All())
            {
                // The check reads Deployment.Length, so it expects each manifest to hold a
                // non-null string; for example a manifest with "" and the default "AVAILABLE" ends
                // as "AVAILABLE".
                if (Global.PolicyMode == 1 && manifest.Deployment.Length == 0)
                {
                    manifest.Deployment = Global.DefaultDeployment;
                }
            }

            // Finish
            _log.LogDebug("[ReadSoftwarePolicy] End.");
            // Like ReadGeneralPolicy, all work is finished before this already completed task is
            // returned.
            return Task.CompletedTask;
        }
    }
}
