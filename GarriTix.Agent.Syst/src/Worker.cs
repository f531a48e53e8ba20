/*
 * Runs the agent's background loop. It starts the data and events named-pipe servers under
 * supervision, then refreshes the catalogue, waits the configured interval and repeats until the
 * service stops. Refresh failures are logged and tried again on the next cycle. A pipe server that
 * crashes is restarted after five seconds. On stop, the loop waits for both pipe tasks to finish
 * before returning.
 */
using GarriTix.Agent.Syst;
using GarriTix.Agent.Syst.Ipc;
using GarriTix.Agent.Syst.Services;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.Shared.Log;

namespace GarriTix.Agent.Syst;

public sealed class Worker : BackgroundService
{
    private readonly Microsoft.Extensions.Logging.ILogger<Worker> _log;
    private readonly Refresh _refresh;
    private readonly PipeServerData _datapipe;
    private readonly PipeServerEvents _eventspipe;

    public Worker(Microsoft.Extensions.Logging.ILogger<Worker> log,
                  Refresh refresh,
                  PipeServerData datapipe,
                  PipeServerEvents eventspipe)
    {
        _log = log;
        _refresh = refresh;
        _datapipe = datapipe;
        _eventspipe = eventspipe;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {

        _log.LogInformation("====== AGENT STARTING (SERVICE) =======");

        // --- Named pipe servers ---
        var dataPipe = RunPipeSupervisedAsync(
            "Data",
            ct => _datapipe.StartDataAsync("GarriTixPipe.Agent.Data", ct),
            stoppingToken);

        // Both pipe tasks run alongside the refresh loop and are awaited only after it ends.
        var eventsPipe = RunPipeSupervisedAsync(
            "Events",
            ct => _eventspipe.StartEventsAsync("GarriTixPipe.Agent.Events", ct),
            stoppingToken);

        _log.LogInformation($"[ExecuteAsync] {Global.APPNAMEAGENT} SYSTEM started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Any refresh exception is logged and swallowed, so one failed cycle does not stop
                // the service.
                await _refresh.GlobalRefreshAsync(ct: stoppingToken);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error during refresh catalog.");
            }

            try
            {
                // The interval is read again every cycle and held to at least one minute, so a
                // setting of 0 or less gives 1.
                var minutes = Math.Max(1, Global.RefreshDelayMinutes);
                _log.LogInformation("[ExecuteAsync] Waiting {minutes} minutes before next refresh.", minutes);
                // Stopping cancels this delay; the exception is caught below, and the while check
                // then ends the loop.
                await Task.Delay(TimeSpan.FromMinutes(minutes), stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // normal stop
            }
        }

        // --- clean shutdown of servers ---
        await Task.WhenAll(dataPipe, eventsPipe);
    }

    /// <summary>
    /// Run a pipe server with supervision: if it crashes, wait a bit and restart
    /// instead of taking the whole service down.
    /// </summary>
    private async Task RunPipeSupervisedAsync(
        string name,
        Func<CancellationToken, Task> start,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await start(ct);           // blocks until the pipe shuts down
                break;                     // normal shutdown -> exit loop
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;                     // stop requested -> exit loop
            }
            catch (Exception ex)
            {
                // An OperationCanceledException raised while the token is not cancelled also lands
                // here, and the server is restarted as for any crash.
                _log.LogError(ex, "[Worker] Pipe loop '{Name}' crashed - restart in 5s", name);

                // A stop during the five-second wait breaks out of the loop instead of restarting.
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
