/*
 * Holds the state behind the main window: a filtered, bindable list of software rows, status texts
 * and install, uninstall and refresh commands. The data pipe supplies the policy and catalogue and
 * accepts install and uninstall requests; the events pipe pushes status events, which are posted
 * to the dispatcher and queued until a catalogue load finishes. Each filter pass rebuilds every
 * row from the sorted catalogue and restores per-software loading state and log text from a
 * case-insensitive cache. When a row stops loading, a full reload runs, and an interlocked flag
 * lets only one such reload run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Log;
using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.UI.Helpers;
using GarriTix.Agent.UI.Ipc;
using GarriTix.Agent.UI.Models;


namespace GarriTix.Agent.UI.ViewModels
{
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        private readonly PipeClientData _datapipe;
        private readonly PipeClientEvents _eventspipe;
        private readonly ILogger<MainViewModel> _log;

        public ObservableCollection<SoftwareItemVM> SoftwaresWPF { get; } = new();

        public RelayCommand RefreshCommand { get; }
        public RelayCommand InstallCommand { get; }
        public RelayCommand UninstallCommand { get; }

        /// <summary>
        /// The setter re-evaluates every command's CanExecute; the refresh predicate reads this
        /// flag, so refreshing is disabled during a load.
        /// </summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnChanged();
                RefreshCommand.RaiseCanExecuteChanged();
                InstallCommand.RaiseCanExecuteChanged();
                UninstallCommand.RaiseCanExecuteChanged();
            }
        }

        private string _statusUI = "Ready";
        public string StatusUI
        {
            get => _statusUI;
            set { _statusUI = value; OnChanged(); }
        }

        private string _statusAgent = "";
        public string StatusAgent
        {
            get => _statusAgent;
            set { _statusAgent = value; OnChanged(); }
        }

        private string _statusAgentSeverity = "Info";
        public string StatusAgentSeverity
        {
            get => _statusAgentSeverity;
            set { _statusAgentSeverity = value; OnChanged(); }
        }

        private string _query = "";
        public string Query
        {
            get => _query;
            // Every change to the text refilters at once, and each pass also rescans the logo
            // folder.
            set { _query = value; OnChanged(); ApplyFilter(); }
        }

        /// <summary>
        /// Full catalogue sorted by slug; ApplyFilter always rebuilds the visible rows from this
        /// array, never from the current rows.
        /// </summary>
        private SoftwareManifest[] _all = Array.Empty<SoftwareManifest>();
        public bool IsInstalled { get; set; }

        private VariablesManifest? _policy;
        private readonly Dispatcher _ui;
        private readonly CancellationTokenSource _cts = new();
        private readonly ConcurrentQueue<StatusEvent> _pendingEvents = new();
        /// <summary>
        /// False while a load is running; status events arriving then are queued rather than
        /// applied to rows that are about to be replaced.
        /// </summary>
        private bool _catalogReady;
        private bool _eventsStarted;
        /// <summary>
        /// An int rather than a bool so Interlocked.CompareExchange can claim it: 0 means free, 1
        /// means an event-driven reload is running.
        /// </summary>
        private int _loadInFlight;
        private sealed record SoftwareUiState(bool IsLoading, string SpecialLog);
        /// <summary>
        /// Case-insensitive keys let an event target such as "Foo" match a row slug "foo", the same
        /// comparison used when looking up rows.
        /// </summary>
        private readonly ConcurrentDictionary<string, SoftwareUiState> _uiStateBySlug
            = new(StringComparer.OrdinalIgnoreCase);
        public MainViewModel(
            PipeClientData datapipe,
            PipeClientEvents eventspipe,
            ILogger<MainViewModel> log)
        {
            // The dispatcher is captured here because pipe events arrive on other threads and must
            // be marshalled to the UI thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
                throw new InvalidOperationException("MainViewModel must be constructed after WPF Application is initialized.");

            _ui = dispatcher;
            _datapipe = datapipe;
            _eventspipe = eventspipe;
            _log = log;
            
            _log.LogDebug("[MainViewModel] Loading MainViewModel");
            // The pipe raises events off the UI thread, so the ObservableCollection, its rows and
            // the ready flag are only touched through the dispatcher.
            _eventspipe.OnStatus += e => _ui.BeginInvoke(() =>
            {
                // Read inside the dispatched callback, so it is checked on the same thread that
                // LoadAsync sets it on.
                if (!_catalogReady)
                {
                    _pendingEvents.Enqueue(e);
                    _log.LogDebug(
                        "[OnStatus] Event queued (catalog not ready) - Target={Target} Detail={Detail} Loading={Loading}",
                        e.Target,
                        e.Detail,
                        e.IsLoading);
                    return;
                }

                ApplyStatusEvent(e);
            });
            // Refresh is a plain reload; its can-execute predicate is tied to IsBusy.
            RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => !IsBusy);

            InstallCommand = new RelayCommand(
                async o =>
                {
                    if (o is SoftwareItemVM s)
                    {
                        try
                        {
                            StatusUI = $"Installation asked : {s.Slug}";
                            // Failures are caught and shown in the status bar, so a broken pipe
                            // does not escape the async command.
                            await _datapipe.RequestInstallAsync(s.Slug, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            _log.LogError(ex, "[InstallCommand] Failed for {Slug}", s.Slug);
                            StatusUI = $"Install failed : {ex.Message}";
                        }
                    }
                },
                null
            );

            UninstallCommand = new RelayCommand(
                async o =>
                {
                    if (o is SoftwareItemVM s)
                    {
                        try
                        {
                            StatusUI = $"Uninstallation asked : {s.Slug}";
                            await _datapipe.RequestUninstallAsync(s.Slug, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            _log.LogError(ex, "[UninstallCommand] Failed for {Slug}", s.Slug);
                            StatusUI = $"Uninstall failed : {ex.Message}";
                        }
                    }
                },
                null
            );
        }


        public bool ShowOnlyMyApps
        {
            get => _showOnlyMyApps;
            set
            {
                if (_showOnlyMyApps == value) return;
                _showOnlyMyApps = value;
                OnChanged(nameof(ShowOnlyMyApps));
                ApplyFilter();
            }
        }
        private bool _showOnlyMyApps;
        
        
        public async Task StartEventsListenerAsync()
        {
            if (_eventsStarted)
                return;
            _eventsStarted = true;
            _log.LogInformation("[MainViewModel] Start ListenEventsStatusAsync (after first load)");
            // The returned task is not awaited, so this method returns at once while listening
            // continues until the token source is cancelled; the flag makes repeated calls do
            // nothing.
            _eventspipe.ListenEventsStatusAsync(_cts.Token);
            await Task.CompletedTask;
        }

        public async Task LoadAsync()
        {
            IsBusy = true;
            StatusUI = "Loading…";
            // Cleared first so every status event arriving during both pipe calls is queued and
            // replayed afterwards.
            _catalogReady = false;
            _log.LogInformation("[LoadAsync] Start");
            try
            {
                _log.LogInformation("[LoadAsync] Ask GetPolicyAsync");
                _policy = await _datapipe.GetPolicyAsync(CancellationToken.None);

                // Logs each public property of the policy by reflection, one line per property.
                foreach (var mp in typeof(VariablesManifest).GetProperties())
                {
                    var value = mp.GetValue(_policy);
                    _log.LogInformation("[LoadAsync] Policy {prop} = {val}", mp.Name, value);
                }

                _log.LogInformation("[LoadAsync] Ask GetCatalogAsync");
                var list = await _datapipe.GetCatalogAsync(CancellationToken.None);

                _log.LogInformation("[LoadAsync] Received {count} softwares", list.Count);

                // An empty catalogue still marks the catalogue ready and flushes the
                // queue, otherwise queued events would wait forever. _all is emptied
                // too, so a later filter does not bring back the previous list.
                if (list.Count == 0)
                {
                    _all = Array.Empty<SoftwareManifest>();
                    SoftwaresWPF.Clear();
                    StatusUI = "No software available";
                    _catalogReady = true;
                    FlushPendingEvents();
                    return;
                }

                // DEBUG : affiche les soft recuperé                    
                foreach (var s in list)
                    _log.LogDebug("[LoadAsync] Software {Slug} - {TargetVersion} - {CurrentInstallStatus} - {Deployment}", s.Slug, s.TargetVersion, s.CurrentInstallStatus, s.Deployment);

                // Culture-aware, case-insensitive ordering; the rows keep this order because
                // filtering does not reorder.
                _all = list.OrderBy(s => s.Slug, StringComparer.CurrentCultureIgnoreCase).ToArray();

                // Apply in UI thread
                ApplyFilter();
                // ApplyFilter has already rebuilt the rows, so replayed events find the new row
                // objects rather than discarded ones.
                _catalogReady = true;
                FlushPendingEvents();
                StatusUI = $"{SoftwaresWPF.Count} Apps Loaded";
                _log.LogInformation("[LoadAsync] Stop");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "[LoadAsync] Failed");
                StatusUI = "Error : " + ex.Message;
                // The rows already shown stay, so queued events are replayed on them.
                _catalogReady = true;
                FlushPendingEvents();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Each queued event is posted back to the dispatcher rather than applied inline, so it
        /// runs after LoadAsync finishes its remaining steps; same-priority posts keep arrival
        /// order.
        /// </summary>
        private void FlushPendingEvents()
        {
            // IMPORTANT : Replay tous les event (StaUI package par package) qui on eu lieu pendant le load 
            while (_pendingEvents.TryDequeue(out var e))
                _ui.BeginInvoke(() => ApplyStatusEvent(e));
        }

        /// <summary>
        /// Async void because it may await a reload; the outer catch stops an exception from
        /// escaping to the dispatcher.
        /// </summary>
        private async void ApplyStatusEvent(StatusEvent e)
        {

            try
            {
                // Message général de l'agent : on l'affiche UNIQUEMENT dans le bandeau bas
                if (e.Type == "General")
                {
                    StatusAgent = e.Detail;
                    StatusAgentSeverity = e.Severity;
                    return;
                }

                if (e.Type != "Software") return;

                // Persist latest known state per target so filter recreation can restore row state.
                _uiStateBySlug[e.Target] = new SoftwareUiState(e.IsLoading, e.Detail);


                var item = SoftwaresWPF.FirstOrDefault(s => string.Equals(s.Slug, e.Target, StringComparison.OrdinalIgnoreCase));
                if (item is null)
                    return;

                var previous = item.IsLoading;

                // On ne met à jour QUE le texte de la ligne concernée (pas StatusAgent)
                item.SpecialLog = e.Detail;
                item.IsLoading = e.IsLoading;

                // Burst guard: every software setting IsLoading=false can race and trigger multiple reloads.
                if (previous && !e.IsLoading)
                {
                    if (Interlocked.CompareExchange(ref _loadInFlight, 1, 0) == 0)
                    {
                        try
                        {
                            await LoadAsync();
                        }
                        finally
                        {
                            // Reset in finally so a failed reload does not block all later
                            // reloads.
                            Interlocked.Exchange(ref _loadInFlight, 0);
                        }
                    }
                    else
                    {
                        _log.LogDebug("[ApplyStatusEvent] LoadAsync deja en cours, skip pour {Slug}", e.Target);
                    }
                }
            }
            catch (Exception ex)
            {
                // crucial: évite crash process via async void
                _log.LogError(ex, "[ApplyStatusEvent] Unhandled exception for target='{Target}'", e?.Target ?? "<null>");
            }
        }

        private void ApplyFilter()
        {
            var q = (Query ?? "").Trim();
            // With no policy loaded the mode defaults to 0, which is not CSP, so every deployment
            // type passes the mode filter.
            var policyMode = _policy?.PolicyMode ?? 0;
            var isCsp = policyMode == 1; // PolicyMode.CSP

            var logoDir = System.IO.Path.Combine(@"C:\ProgramData\GarriTix\Agent", "LogoSVG");
            // Logo names are file names without the .svg extension, compared case-insensitively;
            // if the folder is missing the set is empty and the logo gate hides every entry.
            var availableLogos = System.IO.Directory.Exists(logoDir)
                ? new HashSet<string>(System.IO.Directory.EnumerateFiles(logoDir, "*.svg").Select(System.IO.Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var filtered = _all.Where(x =>
            {
                // ---- MODE FILTER (CSP / NOT CSP) ----
                if (isCsp)
                {
                    // On accepte SEULEMENT : Required + Available
                    var dep = (x.Deployment ?? "").Trim();
                    if (dep.Length == 0) return false;
                    if (!dep.Equals("REQUIRED", StringComparison.OrdinalIgnoreCase)
                        && !dep.Equals("AVAILABLE", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                // sinon (mode MAX) on accepte tout

                // ---- TEXT FILTER ----
                if (!string.IsNullOrEmpty(q))
                {
                    // The trimmed query must appear in the name or the publisher; for example "
                    // fox " is searched as "fox".
                    if (!x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                        && !x.Publisher.Contains(q, StringComparison.CurrentCultureIgnoreCase))
                        return false;
                }
                // ---- INSTALLED ONLY FILTER ----
                if (ShowOnlyMyApps && string.Equals(x.CurrentInstallStatus, "Not found", StringComparison.OrdinalIgnoreCase))
                    return false;

                // ---- LOGO FILE GATE ----
                // Do not display entries when no matching SVG exists in 'LogoSVG'.
                if (!availableLogos.Contains(x.Slug))
                    return false;
                // ---- VISIBILITY FILTER ----
                // Do not display software with IsVisible=false
                if (!x.IsVisible)
                    return false;

                return true;
            }).ToArray();

            SoftwaresWPF.Clear();
            foreach (var x in filtered)
            {
                // Rows are new objects on every pass, so loading state and log text come only from
                // the cache and not from the rows being replaced.
                var item = new SoftwareItemVM(x, isCsp);
                if (_uiStateBySlug.TryGetValue(item.Slug, out var ui))
                {
                    item.IsLoading = ui.IsLoading;
                    // An empty cached log is not copied, so the row keeps whatever text its
                    // constructor set.
                    if (!string.IsNullOrEmpty(ui.SpecialLog))
                        item.SpecialLog = ui.SpecialLog;
                }

                SoftwaresWPF.Add(item);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
