/*
 * Starts the WPF agent UI with one instance per Windows session. Startup sets up a daily rolling
 * Serilog file log, claims a session-wide mutex, builds a generic host whose container supplies
 * the pipe clients, the view model and the main window, and shows that window. The order matters:
 * the log exists before the instance check so a refused second launch is still recorded, and the
 * host is started before the window is resolved. The static mutex is taken in startup and released
 * in exit.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Log;
using GarriTix.Agent.UI.ViewModels;
using System.Windows;
using System.IO;
using System.Threading;
using Serilog.Events;

namespace GarriTix.Agent.UI
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Built only after the single-instance check succeeds, so a refused second launch leaves
        /// it null.
        /// </summary>
        private IHost? _host;
        private const string SingleInstanceMutexName = @"Local\GarriTix.UI.Single";
        private static Mutex? _singleInstanceMutex;

        /// <summary>
        /// Returns true when this process now owns the mutex; on false the handle is disposed and
        /// the field cleared, so exit has nothing to release.
        /// </summary>
        private static bool TryAcquireSingleInstance()
        {
            // Local\ = visible uniquement dans la session en cours.
            _singleInstanceMutex = new Mutex(false, SingleInstanceMutexName, out bool createdNew);
            try
            {
                // A zero timeout makes this a non-blocking test: it returns false at once when
                // another process in the session holds the mutex.
                if (_singleInstanceMutex.WaitOne(TimeSpan.Zero, false))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                // Le process précédent a planté : on considère la session libre.
                return true;
            }

            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            return false;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Capture fatal UI crashes before/while host starts.
            AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            {
                Log.Fatal(ex.ExceptionObject as Exception, "[OnStartup] UnhandledException");
            };

            //0  Verbose
            //1  Debug
            //2  Information
            //3  Warning
            //4  Error
            //5  Fatal
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarriTix", "Agent", "Logs");
            // The rolling file sink inserts a day stamp before the extension, giving one file per
            // day; at most ten are kept and each is capped at 20 MB.
            var logPath = Path.Combine(logDir, "ui-.log");
            Directory.CreateDirectory(logDir);
            int retain = 10;
            // Configure Serilog static logger
            Serilog.Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    new CmTraceFormatter(),
                    path: logPath,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: retain,
                    fileSizeLimitBytes: 20 * 1024 * 1024)
                .CreateLogger();

            // The logger is configured above so this refusal is written to the log before the
            // message box is shown.
            if (!TryAcquireSingleInstance())
            {
                Serilog.Log.Information("[OnStartup] Another UI instance is already running in this session - exiting.");
                System.Windows.MessageBox.Show(
                    "GarriTix Agent est deja ouvert.",
                    "GarriTix Agent",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                Shutdown(0);
                return;
            }

            // UseSerilog routes every ILogger from the container into the static Serilog logger
            // configured above; all five services are singletons, so the window and view model
            // share one set of pipe clients.
            _host = Host.CreateDefaultBuilder(e.Args)
                .UseSerilog() // Direct all Microsoft.Extensions.Logging logs to Serilog
                .ConfigureServices(services =>
            {
                services.AddSingleton<PipeClient>();
                services.AddSingleton<Ipc.PipeClientData>();
                services.AddSingleton<Ipc.PipeClientEvents>();
                services.AddSingleton<MainViewModel>();
                services.AddSingleton<MainWindow>();
            }).Build();
            
            for (int i = 0; i < 20; i++)
            {
                Serilog.Log.Information(".");
            }
            Log.Information("====== UI STARTING =======");
            


            _host.Start();

            // Resolving the window from the container builds MainViewModel and its pipe clients
            // through constructor injection.
            var win = _host.Services.GetRequiredService<MainWindow>();
            win.Show();

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Logged before CloseAndFlush, since entries written after the flush would not reach
            // the file.
            Log.Information("=== UI exit ({code}) ===", e.ApplicationExitCode);
            Serilog.Log.CloseAndFlush();
            try
            {
                if (_singleInstanceMutex != null)
                {
                    // ReleaseMutex throws if this thread does not own the mutex; the catch keeps
                    // such a failure from interrupting shutdown.
                    _singleInstanceMutex.ReleaseMutex();
                    _singleInstanceMutex.Dispose();
                    _singleInstanceMutex = null;
                }
            }
            catch
            {
                // Ignore mutex cleanup failures on shutdown.
            }
            base.OnExit(e);
        }
    }
}
