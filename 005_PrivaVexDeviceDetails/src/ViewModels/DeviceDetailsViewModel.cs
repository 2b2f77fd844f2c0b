using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;
using PrivaVex.DeviceDetails.Collectors;
using PrivaVex.DeviceDetails.Models;
using PrivaVex.DiskHealth.Models;

namespace PrivaVex.DeviceDetails.ViewModels;

/// <summary>
/// Owns the data state behind the Device Details screen and splits the collected
/// snapshot into per-section collections for the view.
/// </summary>
public sealed class DeviceDetailsViewModel : ViewModelBase, IActivatable
{
    private readonly DeviceDetailsCollector _collector;
    private readonly Dispatcher _dispatcher;
    private CancellationTokenSource? _cts;

    private bool _isBusy;
    private bool _isLoading;
    private bool _hasLoadedData;
    private bool _loadingShown;
    private DeviceIdentityInfo _identity = new();
    private CpuInfo _cpu = new();
    private RamInfo _ram = new();
    private ExpansionSlotInfo _slots = new();
    private DateTime? _lastUpdated;
    private bool _isEmpty = true;
    private SectionError? _lastError;
    private string _statusText = "Select Refresh to collect hardware information.";

    /// <summary>Parameterless convenience ctor for the designer / DataTemplate path.</summary>
    public DeviceDetailsViewModel()
        : this(new DeviceDetailsCollector(), Dispatcher.CurrentDispatcher)
    {
    }

    public DeviceDetailsViewModel(DeviceDetailsCollector collector, Dispatcher dispatcher)
    {
        _collector = collector ?? throw new ArgumentNullException(nameof(collector));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        DismissErrorCommand = new RelayCommand(DismissError);
    }

    public string Title => "Device Details";

    public string Subtitle => "Hardware inventory and the ranked upgrade analysis for this machine.";

    // ---- Section data ----

    public ObservableCollection<GpuInfo> Gpus { get; } = new();

    /// <summary>The solid-state drives of the collected inventory (MediaType == SSD).</summary>
    public ObservableCollection<StorageDriveInfo> Ssds { get; } = new();

    /// <summary>The hard disk drives of the collected inventory (MediaType == HDD).</summary>
    public ObservableCollection<StorageDriveInfo> Hdds { get; } = new();

    /// <summary>Drives whose media type is unknown.</summary>
    public ObservableCollection<StorageDriveInfo> OtherDrives { get; } = new();

    public ObservableCollection<RamModule> RamModules { get; } = new();

    public ObservableCollection<UpgradeCandidate> Candidates { get; } = new();

    public DeviceIdentityInfo Identity
    {
        get => _identity;
        private set => SetProperty(ref _identity, value);
    }

    public CpuInfo Cpu
    {
        get => _cpu;
        private set => SetProperty(ref _cpu, value);
    }

    public RamInfo Ram
    {
        get => _ram;
        private set => SetProperty(ref _ram, value);
    }

    public ExpansionSlotInfo Slots
    {
        get => _slots;
        private set => SetProperty(ref _slots, value);
    }

    // ---- Commands ----

    public AsyncRelayCommand RefreshCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // CanRefresh is derived from _isBusy and raises no notification of its own.
                OnPropertyChanged(nameof(CanRefresh));
            }
        }
    }

    public bool CanRefresh => !_isBusy;

    /// <summary>True when no usable hardware data is shown.</summary>
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetProperty(ref _isEmpty, value);
    }

    /// <summary>True while the first collection is still running (loading state).</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                // ShowContent is derived from _isLoading and needs this notification to update the
                // view.
                OnPropertyChanged(nameof(ShowContent));
            }
        }
    }

    /// <summary>True once a collected snapshot has been applied to the screen.</summary>
    public bool HasLoadedData
    {
        get => _hasLoadedData;
        private set => SetProperty(ref _hasLoadedData, value);
    }

    /// <summary>True whenever the loading state is not shown, so the primary content is visible.</summary>
    public bool ShowContent => !_isLoading;

    public string LoadingText => "Collecting hardware information…";

    /// <summary>Reports in-progress / complete / empty status.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>When the displayed data was collected; empty before the first refresh.</summary>
    public string LastUpdatedText =>
        _lastUpdated is { } updated
            ? "last updated " + updated.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : string.Empty;

    public bool HasGpus => Gpus.Count > 0;

    public bool HasSsds => Ssds.Count > 0;

    public bool HasHdds => Hdds.Count > 0;

    public bool HasOtherDrives => OtherDrives.Count > 0;

    public bool HasRamModules => RamModules.Count > 0;

    public bool HasCandidates => Candidates.Count > 0;

    public SectionError? LastError
    {
        get => _lastError;
        private set
        {
            if (SetProperty(ref _lastError, value))
            {
                // Every LastError* property is computed from _lastError, so all of them are
                // re-announced together.
                OnPropertyChanged(nameof(HasLastError));
                OnPropertyChanged(nameof(LastErrorTitle));
                OnPropertyChanged(nameof(LastErrorMessage));
                OnPropertyChanged(nameof(LastErrorDetail));
                OnPropertyChanged(nameof(HasLastErrorDetail));
                OnPropertyChanged(nameof(LastErrorTimeText));
            }
        }
    }

    public bool HasLastError => _lastError is { HasError: true };

    public string LastErrorTitle => _lastError?.Title ?? string.Empty;

    public string LastErrorMessage => _lastError?.Message ?? string.Empty;

    public string LastErrorDetail => _lastError?.Detail ?? string.Empty;

    public bool HasLastErrorDetail => !string.IsNullOrWhiteSpace(_lastError?.Detail);

    public string LastErrorTimeText =>
        _lastError is { } error
            ? "Reported " + error.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : string.Empty;

    public RelayCommand DismissErrorCommand { get; }

    /// <summary>
    /// Collects hardware information each time the screen is opened.
    /// </summary>
    public void Activate() => _ = RefreshAsync();

    /// <summary>Cancels an in-flight refresh when navigating away.</summary>
    public void Deactivate()
    {
        // Cancel the active refresh, then clear the busy/loading state right away
        // so the spinner stops as soon as the screen is left.
        CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
        // With _cts now null, the running refresh's finally block will not match, so the flags are
        // reset here instead.
        cts?.Cancel();

        OnUi(() =>
        {
            IsBusy = false;
            IsLoading = false;
        });
    }

    /// <summary>
    /// A new refresh publishes its own source before cancelling the old one. The older refresh's
    /// finally block then finds a different _cts and leaves the busy flags alone.
    /// </summary>
    public async Task RefreshAsync()
    {
        // A new refresh replaces and cancels any refresh still in flight.
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _cts, cts);
        previous?.Cancel();

        OnUi(() =>
        {
            // The full loading state appears at most once, before the first snapshot.
            // _loadingShown is never cleared here, so later refreshes, including retries after a
            // failed first one, show only the busy flag over whatever is on screen.
            if (!_hasLoadedData && !_loadingShown)
            {
                _loadingShown = true;
                IsLoading = true;
            }

            IsBusy = true;
            StatusText = "Collecting hardware information...";
        });

        try
        {
            DeviceDetailsSnapshot snapshot;
            try
            {
                snapshot = await _collector.CollectAsync(cts.Token);
                // Cancellation can arrive after CollectAsync has returned normally. This check
                // stops a superseded snapshot from overwriting newer data. The return still runs
                // the outer finally.
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                // Apply runs through Invoke, so it completes before the finally block below queues
                // the idle reset.
                OnUi(() => Apply(snapshot));
            }
            catch (OperationCanceledException)
            {
                // A newer refresh or Deactivate() cancelled this one; the finally
                // block restores the idle state if this refresh is still the active one.
            }
            catch (Exception ex)
            {
                SectionError error = ErrorHandler.Handle(
                    "DeviceDetails", ex, "The device details could not be collected.");
                // Only flags change on failure. The section collections keep whatever the last
                // successful Apply put in them.
                OnUi(() =>
                {
                    IsEmpty = true;
                    IsLoading = false;
                    LastError = error;
                    StatusText = "Could not collect device details. See the log for details.";
                });
            }
        }
        finally
        {
            // Only the currently active refresh may restore the idle UI. A canceled
            // older task must not accidentally clear a newer task's busy state.
            OnUi(() =>
            {
                // _cts is cleared only if it still holds this refresh's source. A superseded
                // refresh finds a newer source, and one stopped by Deactivate finds null. Either
                // way it skips the reset, which its replacement or Deactivate owns.
                if (Interlocked.CompareExchange(ref _cts, null, cts) == cts)
                {
                    IsLoading = false;
                    IsBusy = false;
                }
            });

            // Runs on every exit path, including the early return after a late cancellation.
            cts.Dispose();
        }
    }

    private void Apply(DeviceDetailsSnapshot snapshot)
    {
        Identity = snapshot.Identity;
        Cpu = snapshot.Cpu;
        Ram = snapshot.Ram;
        Slots = snapshot.Slots;

        Replace(Gpus, snapshot.Gpus);

        IEnumerable<StorageDriveInfo> drives = snapshot.Drives;
        // Drives are split by MediaType, not by the IsSolidState test the snapshot's own Ssds and
        // Hdds lists use. A drive whose MediaType is none of these three values appears in no
        // list.
        Replace(Ssds, drives.Where(d => d.MediaType == DiskMediaType.Ssd));
        Replace(Hdds, drives.Where(d => d.MediaType == DiskMediaType.Hdd));
        Replace(OtherDrives, drives.Where(d => d.MediaType == DiskMediaType.Unknown));

        Replace(RamModules, snapshot.Ram.Modules);

        Replace(Candidates, snapshot.Candidates);

        // The snapshot's Error replaces the current one. A successful refresh with no Error
        // therefore clears an earlier error banner.
        IsEmpty = snapshot.IsEmpty;
        LastError = snapshot.Error;

        _lastUpdated = snapshot.CollectedAt;
        // LastUpdatedText is computed, so it needs an explicit notification after _lastUpdated
        // changes.
        OnPropertyChanged(nameof(LastUpdatedText));

        // The collections raise their own change events but not the Has* properties built on
        // Count. Those are raised here, after every Replace.
        RaiseCollectionFlags();

        StatusText = snapshot.IsEmpty
            ? "No hardware information could be read. The page stays usable; press Refresh to try again."
            : "Hardware information collected. Review the ranked upgrade candidates below.";

        // Loading ends here as well as in finally, so content shows as soon as the data is in
        // place.
        IsLoading = false;
        HasLoadedData = true;
    }

    private void RaiseCollectionFlags()
    {
        OnPropertyChanged(nameof(HasGpus));
        OnPropertyChanged(nameof(HasSsds));
        OnPropertyChanged(nameof(HasHdds));
        OnPropertyChanged(nameof(HasOtherDrives));
        OnPropertyChanged(nameof(HasRamModules));
        OnPropertyChanged(nameof(HasCandidates));
    }

    private void DismissError() => LastError = null;

    /// <summary>
    /// Marshals a UI mutation onto the screen's dispatcher, but only while that
    /// dispatcher is still accepting work, so a refresh finishing after shutdown
    /// does not dispatch onto a dispatcher that is shutting down.
    /// </summary>
    private void OnUi(Action action)
    {
        // Once shutdown has started, every UI update is dropped silently, including the idle reset
        // in RefreshAsync's finally block.
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Invoke blocks the calling thread until the action has run on the UI thread, which
            // keeps UI updates in call order.
            _dispatcher.Invoke(action);
        }
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clear then Add raises one Reset plus one Add per item, so bound lists rebuild
        // completely.
        target.Clear();
        foreach (T item in items)
        {
            target.Add(item);
        }
    }
}
