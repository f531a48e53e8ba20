/*
 * Serves the data pipe. PipeServer runs a loop for authenticated users and calls the handler once
 * per request; the handler picks a branch by request type and writes exactly one framed JSON
 * reply. Catalog requests trigger a quick refresh first. Policy requests reload the license and
 * general policy, then copy the Global fields into the reply. Install and uninstall requests look
 * up the slug in the catalog store, check visibility and deployment rules, and queue the job with
 * InstallerService. Exceptions from any branch become a failed AckResponse, so a reply is still
 * written after a handler fails.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.Syst.Services;

namespace GarriTix.Agent.Syst.Ipc;

public class PipeServerData
{
    private readonly ILogger<PipeServerData> _log;
    private readonly Refresh _refresh;
    private readonly InstallerService _installer;
    private readonly PipeServer _pipeserver;
    private readonly CatalogStore _catalogStore;
    private readonly PolicyReader _policy;
    private readonly LicenseValidator _licensevalidator;

    public PipeServerData(
        ILogger<PipeServerData> log,
        Refresh refresh,
        InstallerService installer,
        PipeServer pipeserver,
        CatalogStore catalogStore,
        PolicyReader policy,
        LicenseValidator licensevalidator)
    {
        _log = log;
        _refresh = refresh;
        _installer = installer;
        _pipeserver = pipeserver;
        _catalogStore = catalogStore;
        _policy = policy;
        _licensevalidator = licensevalidator;
    }

    public Task StartDataAsync( string pipeName, CancellationToken ct)
    {
        // PipeServer calls HandleDataClientAsync with the connected stream and the already
        // deserialized request, which may be null.
        return _pipeserver.RunLoopAsync(pipeName, HandleDataClientAsync,PipeServer.PipeAudience.AuthenticatedUsers, ct);
    }

    private async Task HandleDataClientAsync(NamedPipeServerStream s,ServerRequest? req,CancellationToken ct)
    {
        _log.LogInformation("[HandleDataClientAsync] Processing request {kind}", req?.Kind ?? "null");

        object response;

        try
        {
            // A null request matches no typed case and falls to default, so the client gets a
            // failed Ack with "Unknown request".
            switch (req)
            {
                case GetCatalogRequest:
                    // GetSoftwareCatalogAsync inside this refresh catches its own failures and
                    // empties the store, so a failed manifest download returns an empty list
                    // rather than an error reply.
                    await _refresh.QuickRefreshAsync(ct);
                    response = new GetCatalogResponse(_catalogStore.All());
                    break;

                case GetPolicyRequest:
                    // These two calls run before the Global fields are read below, so the reply
                    // reflects the state just reloaded.
                    await _licensevalidator.Licensed();
                    await _policy.ReadGeneralPolicy();
                    
                    response = new GetPolicyResponse(new VariablesManifest( 
                        Global.PolicyMode,
                        Global.DesktopShortcut,
                        Global.StartMenuShortcut,
                        Global.DownloadBaseUrl,
                        Global.ManifestUrl,
                        Global.RefreshDelayMinutes,
                        Global.DefaultDeployment,
                        Global.LicenseActive,
                        Global.DataPath,
                        Global.ProgramPath,
                        Global.PublicDesktop,
                        Global.StartMenu));
                        break;


                case InstallRequest ir:
                    // Slugs match ignoring case; if the catalog holds duplicates, the first one
                    // wins.
                    var istarget = _catalogStore.All().FirstOrDefault(m =>
                        string.Equals(m.Slug, ir.Slug, StringComparison.OrdinalIgnoreCase));

                    if (istarget is not null)
                    {
                        // A refused operation throws UnauthorizedAccessException; the catch below
                        // returns its message in a failed Ack.
                        EnsureOperationAllowed(istarget, install: true);
                        await _installer.EnqueueInstallAsync(istarget, ct);
                    }
                    else
                    {
                        throw new KeyNotFoundException($"Software '{ir.Slug}' not found in catalog.");
                    }

                    // True only means the job was queued. The outcome of the install arrives
                    // later, outside this reply.
                    response = new AckResponse(true);
                    break;

                case UninstallRequest ur:
                    var untarget = _catalogStore.All().FirstOrDefault(m =>
                        string.Equals(m.Slug, ur.Slug, StringComparison.OrdinalIgnoreCase));

                    if (untarget is not null)
                    {
                        EnsureOperationAllowed(untarget, install: false);
                        await _installer.EnqueueUninstallAsync(untarget, ct);
                    }
                    else
                    {
                        throw new KeyNotFoundException($"Software '{ur.Slug}' not found in catalog.");
                    }

                    response = new AckResponse(true);
                    break;

                default:
                    response = new AckResponse(false, "Unknown request");
                    break;
            }
        }
        catch (Exception ex)
        {
             // Only the message is logged, not the stack trace.
             _log.LogError("[HandleDataClientAsync] - Error while processing request : {ex}",ex.Message);
             response = new AckResponse(false, ex.Message);
        }

        _log.LogInformation("[HandleDataClientAsync] Sending JSON response");
        // Sits outside the try, so a write failure propagates to the PipeServer loop instead of
        // producing an Ack.
        await Framing.WriteAsync(s, response, ct, _pipeserver.JsonOptions);
    }

    /// <summary>
    /// Vérifie que l'opération demandée sur le logiciel est autorisée par le contexte d'exécution courant.
    /// - Visibilité du logiciel
    /// - Mode de déploiement du logiciel
    ///</summary>
    /// <param name="soft">
    /// Le manifest du logiciel ciblé (source de vérité côté daemon).
    /// </param>
    /// <param name="install">
    /// true = install ; false = uninstall.
    /// </param>
    /// <exception cref="UnauthorizedAccessException">
    /// Levée si l'opération est refusée (log précis côté daemon).
    /// </exception>
    private void EnsureOperationAllowed(SoftwareManifest soft, bool install)
    {
        // Visibility is checked in every policy mode, before the deployment rules.
        if (!soft.IsVisible)
            throw new UnauthorizedAccessException($"'{soft.Slug}' is not available.");

        // Any PolicyMode other than 1 skips the deployment rules, leaving visibility as the only
        // gate.
        if (Global.PolicyMode != 1)
            return;

        // A null Deployment becomes "", which matches no allowed value and is refused under policy
        // mode 1.
        var dep = (soft.Deployment ?? "").Trim();

        if (install)
        {
            // Example: " required " trims to "required", matches REQUIRED ignoring case, and the
            // install is allowed.
            var ok = dep.Equals("AVAILABLE", StringComparison.OrdinalIgnoreCase)
                  || dep.Equals("REQUIRED",  StringComparison.OrdinalIgnoreCase);

            if (!ok)
                throw new UnauthorizedAccessException(
                    $"Install of '{soft.Slug}' not allowed by policy (Deployment={dep}).");
        }
        else
        {
            // Only AVAILABLE software can be uninstalled, so under policy mode 1 a client cannot
            // remove REQUIRED software.
            if (!dep.Equals("AVAILABLE", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException(
                    $"Uninstall of '{soft.Slug}' not allowed by policy (Deployment={dep}).");
        }
    }
}
