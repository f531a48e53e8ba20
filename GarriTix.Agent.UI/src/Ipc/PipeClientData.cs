/*
 * Sends request/response calls to the agent over the data named pipe through a shared PipeClient:
 * it fetches the software catalog and the policy, and asks for an install or uninstall by slug.
 * Every call goes through RoundTripAsync, and the runtime type of the reply decides the outcome.
 * The expected response type yields its payload. A failed AckResponse becomes an
 * InvalidOperationException carrying the agent's error. Anything else throws as unexpected.
 */
using Microsoft.Extensions.Logging;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.UI.Ipc;

public class PipeClientData
{
  private readonly ILogger<PipeClientData> _log;
  private readonly PipeClient _pipe;
  public PipeClientData(ILogger<PipeClientData> log, PipeClient pipe)
  {
    _log = log;
    _pipe = pipe;
  }

  public async Task<ICollection<SoftwareManifest>> GetCatalogAsync(CancellationToken ct)
  {
    ServerResponse response = await RoundTripAsync(new GetCatalogRequest(), ct);
    if (response is GetCatalogResponse catalog)
    {
      _log.LogInformation("[GetCatalogAsync] Response ok");
      return catalog.Softwares;
    }

    // For queries, the agent reports an error as a failed ack. An ack with Ok true falls through
    // to the unexpected-type error because it carries no payload.
    if (response is AckResponse ack && !response.Ok)
    {
      _log.LogError("[GetCatalogAsync] Agent returned error: {Error}", ack.Error);
      throw new InvalidOperationException("Agent error: " + ack.Error);
    }

    _log.LogError("[GetCatalogAsync] Unexpected response type: {Type}", response.GetType().Name);
    throw new InvalidOperationException($"[GetCatalogAsync] Unexpected response '{response.GetType().Name}' from the agent.");
  }

  public async Task<VariablesManifest> GetPolicyAsync(CancellationToken ct)
  {
    ServerResponse response = await RoundTripAsync(new GetPolicyRequest(), ct);
    if (response is GetPolicyResponse policy)
    {
      _log.LogInformation("[GetPolicyAsync] Response ok");
      return policy.Config;
    }

    if (response is AckResponse ack && !response.Ok)
    {
      _log.LogError("[GetPolicyAsync] Agent returned error: {Error}", ack.Error);
      throw new InvalidOperationException("Agent error: " + ack.Error);
    }

    _log.LogError("[GetPolicyAsync] Unexpected response type: {Type}", response.GetType().Name);
    throw new InvalidOperationException($"[GetPolicyAsync] Unexpected response '{response.GetType().Name}' from the agent.");
  }

  public async Task RequestInstallAsync(string slug, CancellationToken ct)
  {
    var resp = await RoundTripAsync(new InstallRequest(slug), ct);
    EnsureAckOk(resp, nameof(RequestInstallAsync), slug);
  }

  public async Task RequestUninstallAsync(string slug, CancellationToken ct)
  {
    var resp = await RoundTripAsync(new UninstallRequest(slug), ct);
    EnsureAckOk(resp, nameof(RequestUninstallAsync), slug);
  }

  /// <summary>
  /// Install and uninstall accept only an AckResponse. If Ok is true, it logs and returns normally.
  /// If Ok is false, it throws with the agent's error. Any other response type throws as
  /// unexpected.
  /// </summary>
  private void EnsureAckOk(ServerResponse resp, string op, string slug)
  {
    if (resp is AckResponse ack)
    {
      if (!resp.Ok)
      {
        _log.LogError("[{Op}] Agent returned error for {Slug}: {Error}", op, slug, ack.Error);
        throw new InvalidOperationException("Agent error: " + ack.Error);
      }
      _log.LogInformation("[{Op}] Ack ok for {Slug}", op, slug);
      return;
    }

    _log.LogError("[{Op}] Unexpected response type: {Type}", op, resp.GetType().Name);
    throw new InvalidOperationException($"[{op}] Unexpected response '{resp.GetType().Name}' from the agent.");
  }

  /// <summary>
  /// All data calls use this one pipe name, which is separate from the events pipe used for status
  /// streaming.
  /// </summary>
  private Task<ServerResponse> RoundTripAsync(ServerRequest req, CancellationToken ct)
  => _pipe.RoundTripAsync("GarriTixPipe.Agent.Data", req, ct);
}
