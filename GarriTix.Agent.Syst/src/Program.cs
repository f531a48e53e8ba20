/*
 * Sets up file logging, then builds and runs the agent as a Windows service host. The host
 * registers each service as a single shared instance and the Worker as the hosted background loop.
 * Configuration values may override the catalogue URLs before the services start. A startup
 * failure is written to the Windows event log and to Serilog, then rethrown. The log is flushed on
 * every exit path.
 */
using System.Diagnostics;
using Serilog;
using Microsoft.Extensions.Logging.EventLog;
using Serilog.Events;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Log;
using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.Syst.Ipc;
using GarriTix.Agent.Syst.Services;
using GarriTix.Agent.Syst;

namespace GarriTix.Agent.Syst;

public class Program
{
    public static async Task Main(string[] args)
    {
        // The trailing hyphen lets the daily rolling sink insert the date, so each day gets its
        // own file in the Logs folder under the agent's data path.
        var LogPath = Path.Combine(Global.DataPath, "Logs", "agent-.log");
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        const int retained = 10;

        // Debug and higher entries go to a file formatted by CmTraceFormatter. Shared lets more
        // than one process write the same file, each file is capped at 20 MiB, and the ten newest
        // files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.File(
                new CmTraceFormatter(),
                LogPath,
                shared: true,
                fileSizeLimitBytes: 20 * 1024 * 1024,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: retained)
            .CreateLogger();

        try
        {
            PathHardening.Secure();
            for (var i = 0; i < 20; i++)
                Log.Information(".");
                
            // UseSerilog hands host logging to the static logger configured above.
            await Host.CreateDefaultBuilder(args)
                .UseWindowsService(o =>
                {
                    o.ServiceName = "GarriTixAgent";
                })
                .UseSerilog()
                .ConfigureLogging((ctx, logging) =>
                {
                    if (!OperatingSystem.IsWindows()) return;
                    logging.AddEventLog(new EventLogSettings
                    {
                        SourceName = "GarriTixAgent",
                        LogName = "Application"
                    });
                })
                .ConfigureServices((ctx, services) =>
                {
                    // Host settings (command line or environment) may replace the catalogue server's defaults.
                    Global.DefaultManifestUrl = ctx.Configuration["DefaultManifestUrl"] ?? Global.DefaultManifestUrl;
                    Global.DefaultDownloadBaseUrl = ctx.Configuration["DefaultDownloadBaseUrl"] ?? Global.DefaultDownloadBaseUrl;

                    services.AddSingleton<Refresh>();
                    services.AddSingleton<InstallerService>();
                    services.AddSingleton<InstalledSoftware>();
                    services.AddSingleton<PolicyReader>();
                    services.AddSingleton<LicenseValidator>();
                    services.AddSingleton<CheckSig>();

                    services.AddSingleton<GarriTix.Agent.Shared.Ipc.PipeServer>();
                    services.AddSingleton<PipeServerEvents>();
                    services.AddSingleton<PipeServerData>();
                    services.AddSingleton<GarriTix.Agent.Shared.Ipc.PipeClient>();
                    services.AddSingleton<GarriTix.Agent.Syst.Ipc.PipeClientDownload>();

                    // All services share one CatalogStore instance, so a Reset made through any
                    // service is seen by every service that holds it.
                    services.AddSingleton<CatalogStore>();
                    services.AddHostedService<Worker>();

                })
                .Build()
                .RunAsync();
        }
        catch (Exception ex)
        {
            // The inner catch keeps a failed event log write from hiding the startup error, which
            // still reaches Serilog and is rethrown.
            try
            {
                EventLog.WriteEntry("GarriTixAgent", $"Fatal: {ex}", EventLogEntryType.Error);
            }
            catch { }

            Serilog.Log.Fatal(ex, "GarriTix Agent failed to start");

            throw; // the SCM expects that
        }
        finally
        {
            Serilog.Log.CloseAndFlush();
        }
    }
}
