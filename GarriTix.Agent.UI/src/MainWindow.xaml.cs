/*
 * Main window that binds to the injected view model and, once loaded, waits one second, loads the
 * policy and catalogue, then starts the status event listener. Starting the listener after the
 * first load lets events be applied to real rows instead of waiting in the queue.
 */
using System;
using System.Threading.Tasks;
using GarriTix.Agent.UI.ViewModels;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace GarriTix.Agent.UI
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;
        private readonly ILogger<MainWindow> _log;

        public MainWindow(MainViewModel vm, ILogger<MainWindow> log)
        {
            _vm = vm;
            _log = log;

            try
            {
                InitializeComponent();
                DataContext = _vm;

                // The async lambda runs on the UI thread, so the view model's awaits resume there
                // and can touch bound collections.
                Loaded += async (_, __) =>
                {
                    _log.LogInformation("[MainWindow] Loaded >> LoadAsync()");
                    await Task.Delay(1000);

                    await _vm.LoadAsync();
                    await _vm.StartEventsListenerAsync();
                };
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception is rethrown so resolving the window
                // from the container fails.
                _log.LogError("[MainWindow] Error during main window initialization : {ex}", ex.Message);
                throw;
            }
        }
    }
}
