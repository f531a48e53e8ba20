/*
 * Opens a dedicated connection to the agent's events pipe and subscribes to status updates. It
 * then loops reading framed messages, raising OnStatus for each StatusEvent until cancellation or
 * disconnection. Connection and read failures are logged and rethrown, so the caller decides
 * whether to listen again.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using GarriTix.Agent.Shared.Ipc;

namespace GarriTix.Agent.UI.Ipc;

public class PipeClientEvents
{
  private readonly ILogger<PipeClientEvents> _log;
  private readonly PipeClient _pipe;
  private readonly string _eventsPipeName = "GarriTixPipe.Agent.Events";

  public event Action<StatusEvent>? OnStatus;

  public PipeClientEvents(ILogger<PipeClientEvents> log, PipeClient pipe)
  {
    _log = log;
    _pipe = pipe;
  }

  public async Task ListenEventsStatusAsync(CancellationToken ct)
  {
    _log.LogInformation("[ListenEventsStatusAsync] Connect pipe {pipe}", _eventsPipeName);

    // The stream is created and disposed within this call rather than taken from PipeClient; only
    // PipeClient's JSON options are shared.
    using var client = new NamedPipeClientStream(
      serverName: ".",
      pipeName: _eventsPipeName,
      direction: PipeDirection.InOut,
      options: PipeOptions.Asynchronous,
      impersonationLevel: System.Security.Principal.TokenImpersonationLevel.Identification);

    try
    {
      var sw = System.Diagnostics.Stopwatch.StartNew();
      // Throws TimeoutException after 3000 ms if no server is listening on the pipe.
      await client.ConnectAsync(3000, ct);
      _log.LogInformation("[ListenEventsStatusAsync] Connected in {ms} ms", sw.ElapsedMilliseconds);

      await Framing.WriteAsync(client, new SubscribeStatusRequest(), ct, _pipe.JsonOptions);
      _log.LogInformation("[ListenEventsStatusAsync] Abonne");

      while (!ct.IsCancellationRequested && client.IsConnected)
      {
        // Messages are read as ServerRequest, and anything other than a StatusEvent is dropped
        // without notice.
        if (await Framing.ReadAsync<ServerRequest>(
                client, ct, _pipe.JsonOptions) is StatusEvent ev)
        {
          OnStatus?.Invoke(ev);
          _log.LogInformation("[ListenEventsStatusAsync] {Type}, {Target}, {Detail}, {IsLoading}", ev.Type, ev.Target, ev.Detail, ev.IsLoading);
        }
      }
    }
    catch (TimeoutException ex)
    {
      _log.LogError(ex, "[ListenEventsStatusAsync] IPC timeout (Agent Service not started ?)");
      throw;
    }
    catch (Exception ex)
    {
      _log.LogError(ex, "[ListenEventsStatusAsync] IPC error");
      throw;
    }
  }
}
