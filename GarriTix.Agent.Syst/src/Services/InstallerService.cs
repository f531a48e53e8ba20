using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.Syst.Ipc;

namespace GarriTix.Agent.Syst.Services;

/// <summary>
/// Queues install and uninstall jobs and runs them one at a time on a background loop, reporting
/// each step as a "Software" status event.
/// </summary>
public sealed class InstallerService
{
    private sealed record Job(SoftwareManifest Soft, bool Install);

    private readonly ILogger<InstallerService> _log;
    private readonly PipeServerEvents _eventspipe;
    private readonly PipeClientDownload _downloadpipe;
    private readonly Channel<Job> _queue = Channel.CreateUnbounded<Job>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Slugs queued or running; each refresh queues REQUIRED entries again, and they must not run twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _pending = new(StringComparer.OrdinalIgnoreCase);

    public InstallerService(ILogger<InstallerService> log, PipeServerEvents eventspipe, PipeClientDownload downloadpipe)
    {
        _log = log;
        _eventspipe = eventspipe;
        _downloadpipe = downloadpipe;
        _ = Task.Run(RunQueueAsync);
    }

    public Task EnqueueInstallAsync(SoftwareManifest soft, CancellationToken ct) => EnqueueAsync(new Job(soft, true), ct);

    public Task EnqueueUninstallAsync(SoftwareManifest soft, CancellationToken ct) => EnqueueAsync(new Job(soft, false), ct);

    private async Task EnqueueAsync(Job job, CancellationToken ct)
    {
        var slug = job.Soft.Slug;
        if (job.Soft.CurrentInstallStatus == (job.Install ? "Installed" : "Not Found"))
        {
            _log.LogInformation("[EnqueueAsync] {slug} is already {status}, nothing to do", slug, job.Soft.CurrentInstallStatus);
            return;
        }
        if (!_pending.TryAdd(slug, job.Install))
        {
            _log.LogInformation("[EnqueueAsync] {slug} is already queued or running", slug);
            return;
        }

        _log.LogInformation("[EnqueueAsync] Queue {op} of {slug}", job.Install ? "install" : "uninstall", slug);
        await _eventspipe.ReportAsync(new StatusEvent("Software", slug, "Queued", true), ct);
        await _queue.Writer.WriteAsync(job, ct);
    }

    private async Task RunQueueAsync()
    {
        await foreach (var job in _queue.Reader.ReadAllAsync())
        {
            var slug = job.Soft.Slug;
            StatusEvent last;
            try
            {
                if (job.Install)
                    await InstallAsync(job.Soft);
                else
                    await UninstallAsync(job.Soft);
                last = new StatusEvent("Software", slug, job.Install ? "Installed" : "Uninstalled", false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[RunQueueAsync] {op} of {slug} failed", job.Install ? "Install" : "Uninstall", slug);
                last = new StatusEvent("Software", slug, $"{(job.Install ? "Install" : "Uninstall")} failed: {ex.Message}", false, "Error");
            }

            _pending.TryRemove(slug, out _);
            try { await _eventspipe.ReportAsync(last, CancellationToken.None); }
            catch (Exception ex) { _log.LogError(ex, "[RunQueueAsync] Could not report the end of {slug}", slug); }
        }
    }

    private async Task InstallAsync(SoftwareManifest soft)
    {
        var file = await DownloadAsync(soft);
        await _eventspipe.ReportAsync(new StatusEvent("Software", soft.Slug, "Installing", true), CancellationToken.None);
        await RunAsync(file, soft.DefaultParamInstall);
    }

    private async Task UninstallAsync(SoftwareManifest soft)
    {
        var file = InstallerPath(soft);
        if (!File.Exists(file))
            file = await DownloadAsync(soft);
        await _eventspipe.ReportAsync(new StatusEvent("Software", soft.Slug, "Uninstalling", true), CancellationToken.None);
        await RunAsync(file, soft.DefaultParamUninstall);
    }

    private static string InstallerPath(SoftwareManifest soft)
        => Path.Combine(Global.DataPath, "Downloads", soft.Slug, soft.DownloadFileName);

    private async Task<string> DownloadAsync(SoftwareManifest soft)
    {
        await _eventspipe.ReportAsync(new StatusEvent("Software", soft.Slug, "Downloading", true), CancellationToken.None);
        var file = InstallerPath(soft);
        await _downloadpipe.RequestDownloadComplexAsync(Global.DownloadBaseUrl + soft.DownloadUrl, file, soft.DownloadFileHashFull, CancellationToken.None);
        return file;
    }

    /// <summary>
    /// Runs the installer with no shell and no window and waits for it; exit code 0 is success.
    /// </summary>
    private async Task RunAsync(string file, string arguments)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

        _log.LogInformation("[RunAsync] {file} {arguments}", file, arguments);
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException($"{file} did not start");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(file)} exited with code {process.ExitCode}");
    }
}
