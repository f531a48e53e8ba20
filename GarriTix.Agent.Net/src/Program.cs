/*
 * Starts the network agent process: a Serilog file log is set up first, and then a generic host is
 * built. The host runs as the "GarriTixNetwork" Windows service and sends Microsoft logging
 * through Serilog, and on Windows also to the Application event log. The container holds the
 * downloader, the shared pipe server and the download pipe server as singletons, and Worker drives
 * them. A startup failure is written to the event log and to Serilog, then rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Serilog;
using Serilog.Events;
using GarriTix.Agent.Net.Ipc;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Log;

namespace GarriTix.Agent.Net;

public class Program
{
    public static async Task Main(string[] args)
    {
        var logPath = Path.Combine(Global.DataPath, "Logs", "network-.log");
        var logDir = Path.GetDirectoryName(logPath)!;
        Directory.CreateDirectory(logDir);

        // Set up before the host exists, so a failure while building or starting the host still
        // reaches the file. The limit of 20971520 bytes is 20 * 1024 * 1024, 20 MiB per file, and
        // at most 10 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.File(
                formatter: new CmTraceFormatter(),
                path: logPath,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                fileSizeLimitBytes: 20971520L,
                retainedFileCountLimit: 10)
            .CreateLogger();

        try
        {
            for (int i = 0; i < 20; i++)
            {
                Log.Information(".");
            }
            
            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService(o => o.ServiceName = "GarriTixNetwork")
                .UseSerilog()
                .ConfigureLogging((ctx, logging) =>
                {
                    if (!OperatingSystem.IsWindows()) return;
                    logging.AddEventLog(new EventLogSettings
                    {
                        SourceName = "GarriTixNetwork",
                        LogName = "Application"
                    });
                })
                .ConfigureServices((ctx, services) =>
                {
                    services.AddSingleton<GarriTix.Agent.Net.Services.Downloader>();
                    services.AddSingleton<GarriTix.Agent.Shared.Ipc.PipeServer>();
                    services.AddSingleton<PipeServerDownload>();
                    services.AddHostedService<Worker>();
                })
                .Build();

            await host.RunAsync();
        }
        catch (Exception ex)
        {
            try
            {
                // A failure to write the event entry, for example an unregistered source, is
                // swallowed so that the fatal log and the rethrow still run.
                System.Diagnostics.EventLog.WriteEntry(
                    "GarriTixNetwork",
                    $"Fatal: {ex}",
                    System.Diagnostics.EventLogEntryType.Error);
            }
            catch { /* ignoring */ }
            Log.Fatal(ex, "GarriTix Network failed to start");
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
