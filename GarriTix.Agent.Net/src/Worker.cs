/*
 * Hosted service of the network process: on start it logs a banner and returns the
 * PipeServerDownload task for the download pipe name. It passes the host's stopping token, so
 * stopping the service ends that task.
 */
using GarriTix.Agent.Net.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GarriTix.Agent.Net;

public sealed class Worker : BackgroundService
{
    private readonly ILogger<Worker> _log;
    private readonly PipeServerDownload _downloadpipe;

    public Worker(ILogger<Worker> log, PipeServerDownload downloadpipe)
    {
        _log = log;
        _downloadpipe = downloadpipe;

    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("====== NETWORK STARTING (SERVICE) =======");

        return _downloadpipe.StartDownloadAsync("GarriTixPipe.Agent.Download", stoppingToken);
    }
}
