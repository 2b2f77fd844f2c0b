/*
 * Drives the Monitor page. A SensorHub, built from injected or factory-made providers, raises
 * Updated with snapshots, which are moved to the captured dispatcher and applied by ApplySnapshot.
 * That step feeds the session statistics and the throttled in-memory and optional file log. Unless
 * the page is paused, it then rebuilds rows, alerts, provider statuses, status text and the error
 * banner, and chimes for newly critical sensors. User edits write into the shared AppConfig, save
 * it at once and redraw from the last readings. Activate starts polling, Deactivate stops it, and
 * Dispose, also run on application exit, releases the hub and file logger.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Win32;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Export;
using PrivaVex.Core.Mvvm;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using PrivaVex.Thermal.Views;

namespace PrivaVex.Thermal.ViewModels;

public sealed class ThermalViewModel : ViewModelBase, IActivatable, IDisposable
{
    /// <summary>
    /// Sentinel that stands for the Custom option. The SelectedInterval setter returns before
    /// ApplyInterval when this option is chosen, so zero is never sent to the hub; it only reveals
    /// the custom text box.
    /// </summary>
    private const int CustomIntervalOptionMs = 0;
    /// <summary>
    /// Shared text for both the logging notice and the status line when the file logger reports
    /// that its maximum duration has passed.
    /// </summary>
    private const string AutoStopMessage = "File logging stopped after the maximum duration.";

    /// <summary>
    /// One placeholder per sensor group. After the first poll, ApplyDisplay adds a row for each
    /// group here that produced no visible reading. A group with no data still shows a row with an
    /// unavailable reason, unless per-sensor settings hide the placeholder.
    /// </summary>
    private static readonly LiveFieldPlaceholder[] LiveFields =
    {
        new(SensorGroup.Cpu, "WMI", "CPU", SensorCategory.Cpu),
        new(SensorGroup.Gpu, "GPU", "GPU", SensorCategory.Gpu),
        new(SensorGroup.Disk, "SMART", "Disk temperature", SensorCategory.Disk)
    };

    private readonly SensorHub _hub;
    private readonly AppConfig _config;
    private readonly Dispatcher _dispatcher;
    private readonly Application? _application;
    private readonly SensorStatistics _statistics;
    /// <summary>
    /// Bounded log store. Its Capacity also caps the bound Log collection in AppendLog, and CSV
    /// export reads from this buffer, not from Log.
    /// </summary>
    private readonly SensorLogBuffer _logBuffer = new(SensorLogBuffer.DefaultCapacity);
    /// <summary>
    /// Row cache keyed by SensorKey, so a row object is reused across polls and keeps its place in
    /// the view. Entries whose keys are not kept in a display pass are dropped at the end of
    /// ApplyDisplay.
    /// </summary>
    private readonly Dictionary<string, SensorRowViewModel> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Celsius values from the previous display pass, used to flag changed rows. ApplyDisplay
    /// replaces it wholesale at its end, and ResetStatistics clears it.
    /// </summary>
    private readonly Dictionary<string, double?> _previousValues = new(StringComparer.Ordinal);
    /// <summary>
    /// Last evaluated status per sensor key, so the sound alert fires on the step into Critical
    /// rather than on every poll while a sensor stays critical.
    /// </summary>
    private readonly Dictionary<string, SensorStatus> _previousStatus = new(StringComparer.Ordinal);
    /// <summary>
    /// Held by RaiseSoundAlerts while it reads and writes _previousStatus.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Whether the config asked for LibreHardwareMonitor. UpdateProviderStatuses compares it with
    /// the next flag to report that provider as enabled but failed.
    /// </summary>
    private readonly bool _libreHardwareMonitorEnabled;
    /// <summary>
    /// True only when an LhmProvider actually ended up in the resolved provider list.
    /// </summary>
    private readonly bool _libreHardwareMonitorAvailable;
    private readonly Func<AppConfig> _reloadConfig;
    /// <summary>
    /// Created by StartLogging in File mode. StopLogging and Dispose stop, dispose and null it, and
    /// a failed start disposes and nulls it as well.
    /// </summary>
    private SensorFileLogger? _fileLogger;
    private SensorRowViewModel? _selectedSensor;
    private IntervalOption? _selectedInterval;
    private bool _isCustomInterval;
    private bool _statisticsEnabled;
    private bool _highlightChanges;
    private bool _soundAlert;
    private bool _isLogging;
    private bool _isPaused;
    /// <summary>
    /// One-shot flag set by RefreshNowAsync so the next snapshot is displayed even while paused;
    /// ApplySnapshot clears it once used.
    /// </summary>
    private bool _forceDisplayOnce;
    /// <summary>
    /// Becomes true on the first snapshot and stays true. Until then, Activate shows the loading
    /// state and ApplyDisplay adds no placeholder rows.
    /// </summary>
    private bool _firstPollCompleted;
    private bool _isLoading;
    private bool _hasLoadedData;
    private bool _disposed;
    /// <summary>
    /// Readings from the newest snapshot, kept even while paused, so settings changes, Resume and
    /// resets can redraw without waiting for the next poll.
    /// </summary>
    private IReadOnlyList<SensorReading> _lastReadings = [];
    /// <summary>
    /// Provider statuses from the last display pass. PlaceholderReason reads them to explain why a
    /// group has no reading.
    /// </summary>
    private IReadOnlyList<SensorProviderStatus> _lastProviderStatuses = [];
    private string _fileLogPath = string.Empty;
    private string _loggingNotice = string.Empty;
    private string _customIntervalText = string.Empty;
    private bool _editEnabled = true;
    private bool _editVisible = true;
    private string _editDisplayName = string.Empty;
    private string _editWarnText = string.Empty;
    private string _editCritText = string.Empty;
    private string _sensorSettingsValidation = string.Empty;
    private string _statusText = "Starting the sensor monitor…";
    private string _providerNote = string.Empty;
    private DateTime? _lastUpdated;
    /// <summary>
    /// MinValue makes the first ShouldLog check pass, since any real timestamp minus MinValue
    /// exceeds the logging interval.
    /// </summary>
    private DateTime _lastLogTime = DateTime.MinValue;
    private bool _showNoTemperatureBanner;
    private bool _hasCpuTemperatureHint;
    private string _thresholdText = string.Empty;
    private SectionError? _error;
    private bool _errorIsDanger;
    private bool _errorFromSnapshot;
    /// <summary>
    /// Unit used for rows, alerts, threshold text and log values. It is seeded from config and
    /// refreshed from the saved config on each Activate.
    /// </summary>
    private TemperatureUnit _displayUnit;

    /// <summary>Parameterless constructor for the designer and design-time data context.</summary>
    public ThermalViewModel()
        : this(AppConfig.Load(), null)
    {
    }

    /// <summary>
    /// Providers may be passed in; otherwise the factory builds them from the sensor config and
    /// reports notes through AppendProviderNote. reloadConfig is what Activate uses to re-read
    /// settings, and it defaults to AppConfig.Load. The dispatcher of the calling thread is
    /// captured here, so later snapshots are marshalled to that thread.
    /// </summary>
    internal ThermalViewModel(AppConfig config, IReadOnlyList<ISensorProvider>? providers, Func<AppConfig>? reloadConfig = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _reloadConfig = reloadConfig ?? AppConfig.Load;
        _displayUnit = _config.Temperature.DefaultUnit;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _soundAlert = _config.Temperature.SoundAlert;
        _statisticsEnabled = _config.Temperature.Statistics.Enabled;
        _highlightChanges = _config.Temperature.HighlightChanges;
        // The averaging window is read once here. RefreshDisplayUnit later copies only the unit
        // and the logging options, so a window changed in saved settings is not picked up by this
        // instance.
        _statistics = new SensorStatistics(_config.Temperature.Statistics.AveragingWindowSeconds);

        var resolvedProviders = providers ?? SensorProviderFactory.Create(_config.Sensors, AppendProviderNote);
        _libreHardwareMonitorEnabled = _config.Sensors.UseLibreHardwareMonitor;
        // The enabled flag alone does not show whether LibreHardwareMonitor is in use. This check
        // looks at what was actually built.
        _libreHardwareMonitorAvailable = resolvedProviders.Any(provider => provider is LhmProvider);
        _hub = new SensorHub(resolvedProviders, _config.Temperature);
        // Subscribed before the hub is started. OnHubUpdated hands each snapshot to the captured
        // dispatcher.
        _hub.Updated += OnHubUpdated;

        // Application.Current is null when no WPF Application object exists. Then no exit hook is
        // installed, and the owner has to call Dispose.
        _application = Application.Current;
        if (_application is not null)
        {
            _application.Exit += OnApplicationExit;
        }

        // The default view sorts by group order, then key, and groups by group name. Rows appended
        // in any order by ApplyDisplay still appear in a stable grouped layout.
        SensorsView = CollectionViewSource.GetDefaultView(Sensors);
        SensorsView.SortDescriptions.Add(new SortDescription(nameof(SensorRowViewModel.GroupOrder), ListSortDirection.Ascending));
        SensorsView.SortDescriptions.Add(new SortDescription(nameof(SensorRowViewModel.Key), ListSortDirection.Ascending));
        SensorsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(SensorRowViewModel.GroupName)));

        IntervalOptions = new IntervalOption[]
        {
            new("0.5 s", 500),
            new("1 s", 1000),
            new("2 s", 2000),
            new("5 s", 5000),
            new("Custom", CustomIntervalOptionMs)
        };

        // A saved interval that matches a preset selects that preset. Otherwise, say 750 ms,
        // Custom is chosen and the box is pre-filled with "750". The backing fields are set
        // directly so the setter does not apply and save the interval during construction.
        var selected = IntervalOptions.FirstOrDefault(option => option.Milliseconds == _config.Temperature.PollIntervalMs)
                       ?? IntervalOptions.First(option => option.Milliseconds == CustomIntervalOptionMs);
        _selectedInterval = selected;
        _isCustomInterval = selected.Milliseconds == CustomIntervalOptionMs;
        _customIntervalText = _config.Temperature.PollIntervalMs.ToString(CultureInfo.InvariantCulture);
        // Built after _displayUnit is set, so the first threshold line already uses the configured
        // unit.
        _thresholdText = BuildThresholdText(_displayUnit);

        ToggleLoggingCommand = new RelayCommand(ToggleLogging);
        ClearLogCommand = new RelayCommand(ClearLog);
        ExportLogCommand = new AsyncRelayCommand(ExportLogAsync);
        DismissErrorCommand = new RelayCommand(DismissError);
        RefreshNowCommand = new AsyncRelayCommand(RefreshNowAsync);
        PauseResumeCommand = new RelayCommand(TogglePause);
        ResetStatisticsCommand = new RelayCommand(ResetStatistics);
        ApplyIntervalCommand = new RelayCommand(ApplyCustomInterval);
        ApplySensorSettingsCommand = new RelayCommand(ApplySensorSettings);
        ResetSensorSettingsCommand = new RelayCommand(ResetSensorSettings);
        InvestigateShutdownsCommand = new RelayCommand(OpenShutdownInvestigation);
    }

    /// <summary>
    /// The close callback captures the window variable, which is assigned only after the window is
    /// built, so the investigation can close its own window. The scan is started before ShowDialog,
    /// which blocks until the window closes.
    /// </summary>
    private void OpenShutdownInvestigation()
    {
        ShutdownInvestigationWindow? window = null;
        ShutdownInvestigationViewModel investigation = new(null, () => window?.Close());
        ShutdownInvestigationWindow dialog = new(investigation)
        {
            Owner = _application?.MainWindow ?? Application.Current?.MainWindow
        };
        window = dialog;
        investigation.ScanAsync();
        dialog.ShowDialog();
    }

    public string Title => "Monitor";

    public string Subtitle => "Live temperatures, fan speeds and threshold alerts from the SMART, native and optional LibreHardwareMonitor providers.";

    public ObservableCollection<SensorRowViewModel> Sensors { get; } = new();

    public ObservableCollection<SensorAlertViewModel> Alerts { get; } = new();

    public ObservableCollection<SensorProviderStatus> ProviderStatuses { get; } = new();

    public ObservableCollection<SensorLogEntry> Log { get; } = new();

    public ICollectionView SensorsView { get; }

    public IReadOnlyList<IntervalOption> IntervalOptions { get; }

    public AsyncRelayCommand RefreshNowCommand { get; }

    public RelayCommand PauseResumeCommand { get; }

    public RelayCommand ResetStatisticsCommand { get; }

    public RelayCommand ApplyIntervalCommand { get; }

    public RelayCommand ApplySensorSettingsCommand { get; }

    public RelayCommand ResetSensorSettingsCommand { get; }

    public RelayCommand ToggleLoggingCommand { get; }

    public RelayCommand ClearLogCommand { get; }

    public AsyncRelayCommand ExportLogCommand { get; }

    public RelayCommand DismissErrorCommand { get; }

    public RelayCommand InvestigateShutdownsCommand { get; }

    public string ThresholdText => _thresholdText;

    public string StatisticsHint => "Minimum and Maximum are the run-time extremes of the sampled values since the last reset; Average is the run-time mean since the last reset. Statistics are per session.";

    /// <summary>
    /// Persists the config as soon as the value really changes and refreshes the derived label.
    /// Assigning the current value returns early without saving.
    /// </summary>
    public bool SoundAlertEnabled
    {
        get => _soundAlert;
        set
        {
            if (!SetProperty(ref _soundAlert, value))
            {
                return;
            }

            _config.Temperature.SoundAlert = value;
            SaveConfig();
            OnPropertyChanged(nameof(SoundAlertText));
        }
    }

    public string SoundAlertText => _soundAlert ? "Sound alert on" : "Sound alert off";

    /// <summary>
    /// Choosing a preset applies and saves it at once. Choosing Custom only reveals the text box;
    /// that value is applied later through ApplyIntervalCommand. A null selection changes nothing
    /// else.
    /// </summary>
    public IntervalOption? SelectedInterval
    {
        get => _selectedInterval;
        set
        {
            if (!SetProperty(ref _selectedInterval, value))
            {
                return;
            }

            if (value is null)
            {
                return;
            }

            // Custom returns before ApplyInterval because its zero value is a sentinel, not an
            // interval.
            if (value.Milliseconds == CustomIntervalOptionMs)
            {
                IsCustomInterval = true;
                return;
            }

            IsCustomInterval = false;
            ApplyInterval(value.Milliseconds);
        }
    }

    public string CustomIntervalText
    {
        get => _customIntervalText;
        set => SetProperty(ref _customIntervalText, value);
    }

    public bool IsCustomInterval
    {
        get => _isCustomInterval;
        private set => SetProperty(ref _isCustomInterval, value);
    }

    /// <summary>
    /// While off, ApplySnapshot does not feed the accumulator, so readings from that time are
    /// missing from later minimum, maximum and average. Rows are redrawn from the last readings
    /// straight away.
    /// </summary>
    public bool StatisticsEnabled
    {
        get => _statisticsEnabled;
        set
        {
            if (!SetProperty(ref _statisticsEnabled, value))
            {
                return;
            }

            _config.Temperature.Statistics.Enabled = value;
            SaveConfig();
            RebuildDisplayFromLastSnapshot();
            StatusText = value ? "Session statistics shown." : "Session statistics hidden.";
        }
    }

    /// <summary>
    /// Saved and redrawn at once. The change marker compares against _previousValues, which
    /// ApplyDisplay keeps updated whether highlighting is on or off.
    /// </summary>
    public bool HighlightChanges
    {
        get => _highlightChanges;
        set
        {
            if (!SetProperty(ref _highlightChanges, value))
            {
                return;
            }

            _config.Temperature.HighlightChanges = value;
            SaveConfig();
            RebuildDisplayFromLastSnapshot();
        }
    }

    /// <summary>
    /// Only Activate and TogglePause change this flag. The setter raises the dependent button and
    /// run-state texts.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (!SetProperty(ref _isPaused, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PauseResumeText));
            OnPropertyChanged(nameof(RunStateText));
        }
    }

    public string PauseResumeText => _isPaused ? "Resume" : "Pause";

    /// <summary>
    /// Paused is checked before IsRunning because the hub keeps polling while paused; only the
    /// display is frozen.
    /// </summary>
    public string RunStateText => _isPaused ? "Paused" : IsRunning ? "Live" : "Stopped";

    /// <summary>
    /// Selecting a row expands the settings panel and loads that sensor's saved overrides into the
    /// edit fields. Clearing the selection resets the fields but leaves the panel as it is.
    /// </summary>
    public SensorRowViewModel? SelectedSensor
    {
        get => _selectedSensor;
        set
        {
            if (!SetProperty(ref _selectedSensor, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelectedSensor));

            if (value is not null)
            {
                IsSensorSettingsExpanded = true;
            }

            LoadSensorSettings();
        }
    }

    public bool HasSelectedSensor => _selectedSensor is not null;

    private bool _isSensorSettingsExpanded = true;

    public bool IsSensorSettingsExpanded
    {
        get => _isSensorSettingsExpanded;
        set => SetProperty(ref _isSensorSettingsExpanded, value);
    }

    public bool EditEnabled
    {
        get => _editEnabled;
        set => SetProperty(ref _editEnabled, value);
    }

    public bool EditVisible
    {
        get => _editVisible;
        set => SetProperty(ref _editVisible, value);
    }

    public string EditDisplayName
    {
        get => _editDisplayName;
        set => SetProperty(ref _editDisplayName, value);
    }

    public string EditWarnText
    {
        get => _editWarnText;
        set => SetProperty(ref _editWarnText, value);
    }

    public string EditCritText
    {
        get => _editCritText;
        set => SetProperty(ref _editCritText, value);
    }

    public string SensorSettingsValidationText => _sensorSettingsValidation;

    public bool HasSensorSettingsValidation => !string.IsNullOrEmpty(_sensorSettingsValidation);

    public bool IsLogging
    {
        get => _isLogging;
        private set
        {
            if (!SetProperty(ref _isLogging, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LoggingButtonText));
            OnPropertyChanged(nameof(LoggingStateText));
        }
    }

    public string LoggingButtonText => _isLogging ? "Stop logging" : "Start logging";

    public string LoggingStateText => _isLogging ? "Logging" : "Not logging";

    /// <summary>
    /// Read from _config on each call. RefreshDisplayUnit replaces the logging options on
    /// activation and raises this property.
    /// </summary>
    public string LoggingModeText => _config.Temperature.Logging.Mode == TemperatureLogMode.File
        ? $"Sink: file ({_config.Temperature.Logging.Format} format)."
        : "Sink: in-memory buffer only.";

    public string LoggingActiveNote => "Logging runs only while the Monitor page is active; leaving the page stops polling and therefore stops new rows.";

    public string FileLogPathText => string.IsNullOrEmpty(_fileLogPath) ? string.Empty : "File: " + _fileLogPath;

    public bool HasFileLog => !string.IsNullOrEmpty(_fileLogPath);

    public string LoggingNoticeText => _loggingNotice;

    public bool HasLoggingNotice => !string.IsNullOrEmpty(_loggingNotice);

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Uses the timestamp of the last displayed snapshot in 24-hour form, for example "Updated
    /// 14:05:09". Empty until a snapshot has been displayed.
    /// </summary>
    public string LastUpdatedText => _lastUpdated is { } updated
        ? "Updated " + updated.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
        : string.Empty;

    /// <summary>
    /// HasProviderNote is raised only when the note text actually changes.
    /// </summary>
    public string ProviderNote
    {
        get => _providerNote;
        private set
        {
            if (SetProperty(ref _providerNote, value))
            {
                OnPropertyChanged(nameof(HasProviderNote));
            }
        }
    }

    public bool HasProviderNote => !string.IsNullOrEmpty(_providerNote);

    /// <summary>
    /// Shows the bound row count against the buffer capacity, which is also the most rows AppendLog
    /// lets Log hold.
    /// </summary>
    public string LogCountText => $"{Log.Count.ToString(CultureInfo.InvariantCulture)} rows / {_logBuffer.Capacity.ToString(CultureInfo.InvariantCulture)} max";

    public bool HasAlerts => Alerts.Count > 0;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public bool HasLoadedData
    {
        get => _hasLoadedData;
        private set
        {
            if (SetProperty(ref _hasLoadedData, value))
            {
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public string LoadingText => "Reading sensors…";

    public bool HasSensors => Sensors.Count > 0;

    /// <summary>
    /// True only after a snapshot arrived, loading ended and no row survived. The page therefore
    /// never shows the empty state before the first poll.
    /// </summary>
    public bool IsEmpty => _hasLoadedData && !_isLoading && Sensors.Count == 0;

    public bool HasProviderStatuses => ProviderStatuses.Count > 0;

    /// <summary>
    /// Read straight from the hub rather than stored, so code that starts, stops or pauses raises
    /// its change notification by hand.
    /// </summary>
    public bool IsRunning => _hub.IsRunning;

    public bool ShowNoTemperatureBanner
    {
        get => _showNoTemperatureBanner;
        private set => SetProperty(ref _showNoTemperatureBanner, value);
    }

    public string NoTemperatureBannerText =>
        "No temperature source is available on this PC, so every value below reads unavailable. This is a hardware, firmware or driver limitation, not a fault of the app. See the sensor sources below for the reason of each provider.";

    public bool HasCpuTemperatureHint
    {
        get => _hasCpuTemperatureHint;
        private set => SetProperty(ref _hasCpuTemperatureHint, value);
    }

    public string CpuTemperatureHint =>
        "CPU temperature is unavailable. Enable the LibreHardwareMonitor option in Settings > Sensors to add CPU package temperatures (it needs a signed kernel driver).";

    public SectionError? Error => _error;

    public bool HasError => _error?.HasError == true;

    public bool ErrorIsDanger => _errorIsDanger;

    public string ErrorTitle => _error?.Title ?? string.Empty;

    public string ErrorMessage => _error?.Message ?? string.Empty;

    public string ErrorDetail => _error?.Detail ?? string.Empty;

    public bool HasErrorDetail => !string.IsNullOrWhiteSpace(_error?.Detail);

    public string ErrorTimeText => _error is null
        ? string.Empty
        : "Reported " + _error.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Does nothing after Dispose. It first re-reads the unit and log sink so the next snapshot
    /// uses them, then unpauses. The loading state is shown only if no poll has ever completed, and
    /// then the hub is started.
    /// </summary>
    public void Activate()
    {
        if (_disposed)
        {
            return;
        }

        RefreshDisplayUnit();
        IsPaused = false;
        if (!_firstPollCompleted)
        {
            IsLoading = true;
        }

        _hub.Start();
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(RunStateText));
    }

    /// <summary>
    /// Stops polling but keeps rows, log, statistics and the logging flag. Reactivating continues
    /// the same session, and log rows resume when snapshots arrive again.
    /// </summary>
    public void Deactivate()
    {
        _hub.Stop();
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(RunStateText));
    }

    /// <summary>
    /// Reads a snapshot of the buffer rather than the bound Log collection, so ExportLogAsync can
    /// run it on a worker thread. Each getter fills the column at the same position in the headers.
    /// </summary>
    public void ExportLogTo(string path)
    {
        CsvExporter.Write(
            path,
            headers: new[] { "Time", "Sensor", "Source", "Value", "Unit", "Status" },
            items: _logBuffer.Snapshot(),
            getters: new Func<SensorLogEntry, string>[]
            {
                entry => entry.TimeText,
                entry => entry.Label,
                entry => entry.Source,
                entry => entry.ValueText,
                entry => entry.Unit,
                entry => entry.Status
            });
    }

    /// <summary>
    /// The hub is stopped before Dispose, so polling ends before an open log file is stopped and
    /// released.
    /// </summary>
    private void OnApplicationExit(object sender, ExitEventArgs e)
    {
        Deactivate();
        Dispose();
    }

    /// <summary>
    /// Repeat calls return at once. The file logger's Stop is wrapped so that an exception from it
    /// does not keep the logger from being disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_application is not null)
        {
            _application.Exit -= OnApplicationExit;
        }

        _hub.Updated -= OnHubUpdated;
        _hub.Dispose();

        if (_fileLogger is not null)
        {
            try
            {
                _fileLogger.Stop();
            }
            catch (Exception)
            {
            }

            _fileLogger.Dispose();
            _fileLogger = null;
        }
    }

    /// <summary>
    /// Applies the snapshot inline when already on the UI thread; otherwise it is queued with
    /// BeginInvoke, so bound collections are only touched on the dispatcher thread. Exceptions from
    /// queuing or from an inline apply become a non-danger error. A queued apply that throws is not
    /// caught here.
    /// </summary>
    private void OnHubUpdated(object? sender, SensorHubSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (_dispatcher.CheckAccess())
            {
                ApplySnapshot(snapshot);
            }
            else
            {
                _dispatcher.BeginInvoke(() => ApplySnapshot(snapshot));
            }
        }
        catch (Exception exception)
        {
            ReportError("The monitor page could not be refreshed.", exception, danger: false);
        }
    }

    /// <summary>
    /// Statistics and logging run before the pause check, so they keep recording while the display
    /// is frozen, and auto-stop is checked on every snapshot. The display steps follow in a needed
    /// order: provider statuses come first so placeholder reasons use this snapshot, and
    /// ApplyDisplay rebuilds Alerts before BuildStatusText counts them.
    /// </summary>
    private void ApplySnapshot(SensorHubSnapshot snapshot)
    {
        if (_disposed)
        {
            return;
        }

        // Stored before any other step, including while paused, so a later Resume or settings
        // change redraws from the newest readings.
        _lastReadings = snapshot.Readings;
        // Ends the loading state before ApplyDisplay runs, so placeholders are allowed on this
        // first pass.
        CompleteFirstLoad();

        if (_statisticsEnabled)
        {
            foreach (var reading in snapshot.Readings)
            {
                _statistics.Update(reading);
            }
        }

        // ShouldLog both tests and advances the throttle, so it is called only while logging.
        // Entries go to the memory buffer in every mode, and to the file only in File mode with a
        // running logger.
        if (IsLogging && ShouldLog(snapshot.Timestamp))
        {
            var entries = BuildLogEntries(snapshot.Readings);
            AppendLog(entries);

            if (_config.Temperature.Logging.Mode == TemperatureLogMode.File && _fileLogger is { IsRunning: true })
            {
                WriteFileLog(snapshot.Timestamp, entries);
            }
        }

        // Checked against UTC now on each snapshot. StopLogging gets an empty message so the
        // status text is left for the code below to set.
        var autoStopped = _fileLogger is { IsRunning: true } && _fileLogger.ShouldAutoStop(DateTime.UtcNow);
        if (autoStopped)
        {
            StopLogging(string.Empty);
            SetLoggingNotice(AutoStopMessage);
        }

        // While paused, only a Refresh now request falls through. Clearing the flag below makes
        // the following snapshot frozen again.
        if (_isPaused && !_forceDisplayOnce)
        {
            if (autoStopped)
            {
                StatusText = AutoStopMessage;
            }

            return;
        }

        _forceDisplayOnce = false;
        UpdateProviderStatuses(snapshot.Readings);
        ApplyDisplay(snapshot.Readings);
        _lastUpdated = snapshot.Timestamp;
        OnPropertyChanged(nameof(LastUpdatedText));
        StatusText = autoStopped ? AutoStopMessage : BuildStatusText(snapshot.Readings);
        UpdateAvailabilityMessages(snapshot.Readings);
        ApplySnapshotError(snapshot);
        RaiseSoundAlerts(snapshot.Readings);
    }

    /// <summary>
    /// The first pass collects the names of SMART disks that have a temperature, each cut before
    /// its last " (". The second pass skips non-SMART disk readings whose cut label matches one of
    /// those names, so one drive is not listed twice. It also keeps only the first reading per
    /// SensorKey. For example, a SMART "Disk X (0)" at 38 °C hides a native "Disk X (C:)"; if SMART
    /// had no value, both stay.
    /// </summary>
    private void ApplyDisplay(IReadOnlyList<SensorReading> readings)
    {
        var index = PerSensorSettingsResolver.Index(_config.Sensors.PerSensor);
        var alert = _config.Temperature.Alert;
        var showStatistics = _statisticsEnabled;
        var highlight = _highlightChanges;
        var unit = _displayUnit;
        // Keys of rows that stay visible after this pass. Every other row is removed from Sensors
        // and from _rows at the end.
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        var seenGroups = new HashSet<SensorGroup>();
        // Holds values for every kept key, hidden ones included, so a sensor made visible again
        // still has a previous value to compare against.
        var newValues = new Dictionary<string, double?>(StringComparer.Ordinal);
        var canonicalKeys = new HashSet<string>(StringComparer.Ordinal);
        var smartDiskModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reading in readings)
        {
            if (reading.Category == SensorCategory.Disk && reading.Source == "SMART")
            {
                if (reading.Celsius is not null)
                {
                    var physLabel = reading.Label;
                    // physSplit must be above zero, so a label that starts with " (" is kept whole
                    // instead of being cut to an empty string.
                    var physSplit = physLabel.LastIndexOf(" (", StringComparison.Ordinal);
                    if (physSplit > 0)
                    {
                        physLabel = physLabel.Substring(0, physSplit).Trim();
                    }

                    smartDiskModels.Add(physLabel);
                }
            }
        }
        foreach (var reading in readings)
        {
            if (reading.Category == SensorCategory.Disk && reading.Source != "SMART")
            {
                var diskLabel = reading.Label;
                var diskSplit = diskLabel.LastIndexOf(" (", StringComparison.Ordinal);
                if (diskSplit > 0)
                {
                    diskLabel = diskLabel.Substring(0, diskSplit).Trim();
                }

                if (smartDiskModels.Contains(diskLabel))
                {
                    continue;
                }
            }

            var key = SensorKey.For(reading);
            // Add returns false for a key already handled in this pass, so any later reading with
            // the same key is ignored entirely.
            if (!canonicalKeys.Add(key))
            {
                continue;
            }

            var resolved = PerSensorSettingsResolver.Resolve(reading, index, alert);
            // Recorded before the visibility check, so hidden sensors keep their change history.
            newValues[key] = reading.Celsius;

            if (!resolved.Visible)
            {
                continue;
            }

            seenKeys.Add(key);
            if (!_rows.TryGetValue(key, out var row))
            {
                row = new SensorRowViewModel(reading);
                _rows[key] = row;
            }

            seenGroups.Add(row.Group);

            // A statistics entry is fetched only when statistics are shown; otherwise null is
            // passed to the row.
            var entry = showStatistics ? _statistics.Get(key) : null;
            // A change is flagged only when highlighting is on and a previous value exists, so a
            // sensor seen for the first time is not flagged. AreEqual treats two nulls as equal
            // and null against a number as a change.
            var changed = highlight
                          && _previousValues.TryGetValue(key, out var previous)
                          && !AreEqual(previous, reading.Celsius);
            // Marks rows whose thresholds come from a per-sensor override. An override that only
            // renames or hides the sensor does not count.
            var hasOverride = index.TryGetValue(key, out var options)
                              && (options.WarnC is not null || options.CritC is not null);

            row.Update(reading, resolved, entry, showStatistics, changed, hasOverride, unit);

            // Cached rows may already be in the collection, so they are appended only when
            // missing.
            if (!Sensors.Contains(row))
            {
                Sensors.Add(row);
            }
        }

        // Before the first snapshot, ApplyDisplay can still run with empty readings, for example
        // from Activate or a settings change, and placeholders are skipped then. seenGroups.Add
        // returns false for groups that already have a visible real reading, so only groups
        // without one get a placeholder.
        if (_firstPollCompleted)
        {
            foreach (var field in LiveFields)
            {
                if (!seenGroups.Add(field.Group))
                {
                    continue;
                }

                // The placeholder has no Celsius value set. Its reason comes from the latest
                // non-reporting provider of that group or, failing that, from the fixed fallback
                // text.
                var placeholder = CreatePlaceholderReading(field, PlaceholderReason(field.Group));
                var key = SensorKey.For(placeholder);
                var resolved = PerSensorSettingsResolver.Resolve(placeholder, index, alert);
                if (!resolved.Visible)
                {
                    continue;
                }

                seenKeys.Add(key);
                newValues[key] = placeholder.Celsius;

                if (!_rows.TryGetValue(key, out var row))
                {
                    row = new SensorRowViewModel(placeholder);
                    _rows[key] = row;
                }

                var hasOverride = index.TryGetValue(key, out var options)
                                  && (options.WarnC is not null || options.CritC is not null);

                // Placeholders never get statistics or a change marker.
                row.Update(placeholder, resolved, null, showStatistics, false, hasOverride, unit);

                if (!Sensors.Contains(row))
                {
                    Sensors.Add(row);
                }
            }
        }

        // Iterates backwards so RemoveAt does not shift the indices still to be visited.
        for (var i = Sensors.Count - 1; i >= 0; i--)
        {
            if (!seenKeys.Contains(Sensors[i].Key))
            {
                Sensors.RemoveAt(i);
            }
        }

        // The keys are copied with ToList because removing entries while enumerating the
        // dictionary's Keys would throw.
        foreach (var key in _rows.Keys.ToList())
        {
            if (!seenKeys.Contains(key))
            {
                _rows.Remove(key);
            }
        }

        // Replaces the history with this pass's values. A sensor missing from this snapshot loses
        // its previous value and is not flagged as changed when it returns.
        _previousValues.Clear();
        foreach (var value in newValues)
        {
            _previousValues[value.Key] = value.Value;
        }

        // Built from the raw readings, not from the deduplicated rows.
        RebuildAlerts(readings, index, alert);

        OnPropertyChanged(nameof(HasSensors));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasAlerts));
    }

    /// <summary>
    /// Cleared and refilled from scratch on each pass. Each reading is resolved and evaluated
    /// again, and its visibility setting is not checked here. Only available readings at Warning or
    /// Critical are listed.
    /// </summary>
    private void RebuildAlerts(
        IReadOnlyList<SensorReading> readings,
        IReadOnlyDictionary<string, PerSensorOptions> perSensor,
        TemperatureAlertOptions alert)
    {
        Alerts.Clear();
        var unit = _displayUnit;

        foreach (var reading in readings)
        {
            var resolved = PerSensorSettingsResolver.Resolve(reading, perSensor, alert);
            var status = PerSensorSettingsResolver.Evaluate(reading, resolved);
            var alerting = reading.IsAvailable && (status == SensorStatus.Warning || status == SensorStatus.Critical);
            if (!alerting)
            {
                continue;
            }

            Alerts.Add(new SensorAlertViewModel(reading, resolved, status, unit));
        }
    }

    /// <summary>
    /// Redraws rows without a new poll and marshals to the UI thread when called from elsewhere. A
    /// queued call reads _lastReadings when it runs, not when it was queued.
    /// </summary>
    private void RebuildDisplayFromLastSnapshot()
    {
        if (_disposed)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            ApplyDisplay(_lastReadings);
        }
        else
        {
            _dispatcher.BeginInvoke(() => ApplyDisplay(_lastReadings));
        }
    }

    /// <summary>
    /// One-shot: the first snapshot ends the loading state and marks data as loaded, and later
    /// calls return at once.
    /// </summary>
    private void CompleteFirstLoad()
    {
        if (_firstPollCompleted)
        {
            return;
        }

        _firstPollCompleted = true;
        HasLoadedData = true;
        IsLoading = false;
    }

    /// <summary>
    /// Builds a reading with only identity, a local-time timestamp and an optional reason, so rows
    /// and alerts can treat it like any other reading.
    /// </summary>
    private static SensorReading CreatePlaceholderReading(LiveFieldPlaceholder field, string? reason)
    {
        return new SensorReading
        {
            Source = field.Source,
            Label = field.Label,
            Category = field.Category,
            Timestamp = DateTime.Now,
            UnavailableReason = reason
        };
    }

    /// <summary>
    /// Returns the reason of the first non-reporting provider whose name maps to this group and
    /// that has a non-blank reason. If there is none, for example when every GPU provider is
    /// reporting, the fixed fallback text for the group is returned.
    /// </summary>
    private string? PlaceholderReason(SensorGroup group)
    {
        foreach (var status in _lastProviderStatuses)
        {
            if (status.State == SensorProviderState.Reporting)
            {
                continue;
            }

            var providerGroup = GroupOfProvider(status.Name);
            if (providerGroup == group && !string.IsNullOrWhiteSpace(status.Reason))
            {
                return status.Reason;
            }
        }

        return FallbackPlaceholderReason(group);
    }

    /// <summary>
    /// Matches by name prefix only, ignoring case. Any other name yields null, which never equals a
    /// group in PlaceholderReason.
    /// </summary>
    private static SensorGroup? GroupOfProvider(string name)
    {
        if (name.StartsWith("Disk", StringComparison.OrdinalIgnoreCase))
        {
            return SensorGroup.Disk;
        }

        if (name.StartsWith("GPU", StringComparison.OrdinalIgnoreCase))
        {
            return SensorGroup.Gpu;
        }

        if (name.StartsWith("CPU", StringComparison.OrdinalIgnoreCase))
        {
            return SensorGroup.Cpu;
        }

        return null;
    }

    /// <summary>
    /// Any group other than GPU and disk, CPU included, gets the CPU text.
    /// </summary>
    private static string FallbackPlaceholderReason(SensorGroup group) => group switch
    {
        SensorGroup.Gpu => "No supported GPU temperature source is available (NVIDIA NVML, AMD ADL or Intel IGCL).",
        SensorGroup.Disk => "No physical disk was detected.",
        _ => "This firmware exposes no ACPI thermal zone. Per-core and package CPU temperatures come from the MSR/DTS registers, which only a signed kernel driver can read (for example the LibreHardwareMonitor driver). Enable the LibreHardwareMonitor option in Settings > Sensors to try it."
    };

    /// <summary>
    /// Converts the category thresholds from config into the given unit. The unit label is
    /// placeholder {2}, reused for all three groups. Per-sensor overrides do not appear in this
    /// line.
    /// </summary>
    private string BuildThresholdText(TemperatureUnit unit)
    {
        var alert = _config.Temperature.Alert;
        var label = TemperatureUnitFormatter.UnitLabel(unit);
        return string.Format(
            CultureInfo.InvariantCulture,
            "Alerts  ·  CPU {0}/{1} {2}  ·  GPU {3}/{4} {2}  ·  Disk {5}/{6} {2}",
            TemperatureUnitFormatter.FormatValue(alert.Cpu.WarnC, unit),
            TemperatureUnitFormatter.FormatValue(alert.Cpu.CritC, unit),
            label,
            TemperatureUnitFormatter.FormatValue(alert.Gpu.WarnC, unit),
            TemperatureUnitFormatter.FormatValue(alert.Gpu.CritC, unit),
            TemperatureUnitFormatter.FormatValue(alert.Disk.WarnC, unit),
            TemperatureUnitFormatter.FormatValue(alert.Disk.CritC, unit));
    }

    /// <summary>
    /// Reads the saved config on every activation, so a unit and a log sink saved while the page
    /// was inactive take effect. If loading fails, the current unit and sink are kept.
    /// </summary>
    private void RefreshDisplayUnit()
    {
        AppConfig latest;
        try
        {
            latest = _reloadConfig();
        }
        catch (Exception)
        {
            return;
        }

        // The log sink and layout are taken too, so the file log can be switched on from Settings.
        _config.Temperature.Logging = latest.Temperature.Logging;
        OnPropertyChanged(nameof(LoggingModeText));

        var unit = latest.Temperature.DefaultUnit;
        // With the unit unchanged the method stops here without a redraw; the logging text above
        // has already been refreshed.
        if (unit == _displayUnit)
        {
            return;
        }

        _displayUnit = unit;
        // Only the unit and the log options are taken from the reloaded config. All other settings
        // in _config stay as they were.
        _config.Temperature.DefaultUnit = unit;
        // _thresholdText is a plain field, so its change notification is raised by hand.
        _thresholdText = BuildThresholdText(unit);
        OnPropertyChanged(nameof(ThresholdText));
        RebuildDisplayFromLastSnapshot();
    }

    /// <summary>
    /// The tolerance is 0.0001 degrees: 40.00001 and 40.00005 count as equal, while 40.0 and 40.1
    /// do not. A null equals only another null.
    /// </summary>
    private static bool AreEqual(double? left, double? right)
    {
        if (left is null || right is null)
        {
            return left is null && right is null;
        }

        return Math.Abs(left.Value - right.Value) < 0.0001;
    }

    /// <summary>
    /// Counts raw readings, so hidden or deduplicated ones still count, and Alerts must already be
    /// rebuilt for this snapshot. For example, 5 readings with 3 available and 1 alert give "3 of 5
    /// sensors reporting · 1 alerting".
    /// </summary>
    private string BuildStatusText(IReadOnlyList<SensorReading> readings)
    {
        var available = readings.Count(reading => reading.IsAvailable);
        var status = available.ToString(CultureInfo.InvariantCulture)
                     + " of " + readings.Count.ToString(CultureInfo.InvariantCulture) + " sensors reporting";
        if (Alerts.Count > 0)
        {
            status += " · " + Alerts.Count.ToString(CultureInfo.InvariantCulture) + " alerting";
        }

        return status;
    }

    /// <summary>
    /// Provider states are derived from the readings plus the LibreHardwareMonitor context. A
    /// failure reason is supplied only when the provider was requested but none was built. The
    /// bound collection is cleared and refilled on each pass, and the list is also kept for
    /// PlaceholderReason.
    /// </summary>
    private void UpdateProviderStatuses(IReadOnlyList<SensorReading> readings)
    {
        var failed = _libreHardwareMonitorEnabled && !_libreHardwareMonitorAvailable;
        var context = new SensorProviderStatusContext
        {
            LibreHardwareMonitorEnabled = _libreHardwareMonitorEnabled,
            LibreHardwareMonitorFailed = failed,
            LibreHardwareMonitorFailureReason = failed
                ? "Enabled, but its signed kernel driver could not start (it can be blocked by Defender, Secure Boot or HVCI). The native providers are used instead."
                : null
        };

        var statuses = SensorProviderStatusBuilder.Build(readings, context);
        _lastProviderStatuses = statuses;

        ProviderStatuses.Clear();
        foreach (var status in statuses)
        {
            ProviderStatuses.Add(status);
        }

        OnPropertyChanged(nameof(HasProviderStatuses));
    }

    /// <summary>
    /// The banner shows when no reading carries an available temperature, and the CPU hint when no
    /// CPU reading is available. Both are judged from the raw readings.
    /// </summary>
    private void UpdateAvailabilityMessages(IReadOnlyList<SensorReading> readings)
    {
        ShowNoTemperatureBanner = !SensorProviderStatusBuilder.AnyTemperatureAvailable(readings);
        HasCpuTemperatureHint = !readings.Any(reading => reading.Category == SensorCategory.Cpu && reading.IsAvailable);
    }

    /// <summary>
    /// Snapshot errors are shown as danger and tagged as coming from a snapshot. A later clean
    /// snapshot clears only such errors, so errors from user actions stay until dismissed or
    /// replaced.
    /// </summary>
    private void ApplySnapshotError(SensorHubSnapshot snapshot)
    {
        if (snapshot.Error is { HasError: true } error)
        {
            SetError(error, danger: true, fromSnapshot: true);
            return;
        }

        if (_errorFromSnapshot)
        {
            ClearError();
        }
    }

    /// <summary>
    /// Passes the exception through ErrorHandler under the Monitor section. NotSupportedException
    /// and InvalidOperationException are always shown as non-danger, whatever the caller asked for.
    /// </summary>
    private void ReportError(string userMessage, Exception exception, bool danger = true)
    {
        var error = ErrorHandler.Handle("Monitor", exception, userMessage);
        SetError(error, danger: danger && !IsStructural(exception), fromSnapshot: false);
    }

    private static bool IsStructural(Exception exception) => exception is NotSupportedException or InvalidOperationException;

    /// <summary>
    /// Applies at once on the UI thread, otherwise queues the update. A failure to queue is ignored
    /// rather than passed back to the caller.
    /// </summary>
    private void SetError(SectionError error, bool danger, bool fromSnapshot)
    {
        if (_dispatcher.CheckAccess())
        {
            ApplyError(error, danger, fromSnapshot);
            return;
        }

        try
        {
            _dispatcher.BeginInvoke(() => ApplyError(error, danger, fromSnapshot));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Replaces any current error and raises every derived error property so the banner redraws.
    /// </summary>
    private void ApplyError(SectionError error, bool danger, bool fromSnapshot)
    {
        _error = error;
        _errorIsDanger = danger;
        _errorFromSnapshot = fromSnapshot;
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorIsDanger));
        OnPropertyChanged(nameof(ErrorTitle));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(ErrorDetail));
        OnPropertyChanged(nameof(HasErrorDetail));
        OnPropertyChanged(nameof(ErrorTimeText));
    }

    /// <summary>
    /// Raises nothing when no error is shown. _errorIsDanger is left as it is; the next ApplyError
    /// overwrites it.
    /// </summary>
    private void ClearError()
    {
        if (_error is null)
        {
            return;
        }

        _error = null;
        _errorFromSnapshot = false;
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorTitle));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(ErrorDetail));
        OnPropertyChanged(nameof(HasErrorDetail));
        OnPropertyChanged(nameof(ErrorTimeText));
    }

    private void DismissError()
    {
        ClearError();
    }

    /// <summary>
    /// Values below 500 ms are raised to 500. The hub is changed first and the config saved only
    /// afterwards, so a hub failure leaves the saved interval unchanged.
    /// </summary>
    private void ApplyInterval(int milliseconds)
    {
        var safe = Math.Max(500, milliseconds);
        try
        {
            _hub.SetInterval(TimeSpan.FromMilliseconds(safe));
            _config.Temperature.PollIntervalMs = safe;
            // Rounded whole seconds, at least 1. Math.Round defaults to rounding ties to even, so
            // 500 ms gives 1, 1500 gives 2, 2500 gives 2 and 2600 gives 3.
            _config.Temperature.PollIntervalSeconds = Math.Max(1, (int)Math.Round(safe / 1000d));
            SaveConfig();
            StatusText = "Poll interval set to " + FormatInterval(safe) + ".";
        }
        catch (Exception exception)
        {
            ReportError("The poll interval could not be changed.", exception, danger: false);
        }
    }

    /// <summary>
    /// Non-numeric text leaves the interval unchanged and shows a hint. Values under 500 are raised
    /// to 500 and written back into the box. For "200", the clamp message is replaced by "Poll
    /// interval set to 500 ms." once applying succeeds.
    /// </summary>
    private void ApplyCustomInterval()
    {
        if (!int.TryParse(_customIntervalText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds))
        {
            StatusText = "Enter a poll interval in milliseconds (for example 750).";
            return;
        }

        if (milliseconds < 500)
        {
            milliseconds = 500;
            CustomIntervalText = milliseconds.ToString(CultureInfo.InvariantCulture);
            StatusText = "The smallest poll interval is 500 ms.";
        }

        ApplyInterval(milliseconds);
    }

    /// <summary>
    /// A whole number of seconds shows as seconds, anything else as milliseconds: 2000 gives "2 s",
    /// 750 gives "750 ms" and 1500 gives "1500 ms".
    /// </summary>
    private static string FormatInterval(int milliseconds)
    {
        return milliseconds % 1000 == 0
            ? (milliseconds / 1000).ToString(CultureInfo.InvariantCulture) + " s"
            : milliseconds.ToString(CultureInfo.InvariantCulture) + " ms";
    }

    /// <summary>
    /// Pausing freezes only the display; the hub keeps running and statistics keep updating.
    /// Resuming redraws at once from the last readings rather than waiting for the next poll.
    /// </summary>
    private void TogglePause()
    {
        if (_disposed)
        {
            return;
        }

        if (_isPaused)
        {
            IsPaused = false;
            ApplyDisplay(_lastReadings);
            StatusText = "Resumed. Live values update again; statistics continue from the session start.";
        }
        else
        {
            IsPaused = true;
            StatusText = "Paused. The display is frozen; statistics keep being tracked. Press Refresh now for a single update.";
        }

        OnPropertyChanged(nameof(IsRunning));
    }

    /// <summary>
    /// Sets the one-shot flag before polling so the next snapshot is displayed even while paused.
    /// ConfigureAwait(true) keeps the continuation on the UI thread.
    /// </summary>
    private async Task RefreshNowAsync()
    {
        if (_disposed)
        {
            return;
        }

        _forceDisplayOnce = true;
        StatusText = "Refreshing…";

        try
        {
            await _hub.PollOnceAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            ReportError("The monitor page could not be refreshed.", exception, danger: false);
        }
    }

    /// <summary>
    /// Also clears the change history, so no row is flagged as changed on the redraw or the next
    /// pass.
    /// </summary>
    private void ResetStatistics()
    {
        _statistics.ResetAll();
        _previousValues.Clear();
        ApplyDisplay(_lastReadings);
        StatusText = "Statistics reset. Minimum, maximum and average restart from the next poll.";
    }

    /// <summary>
    /// Clears the validation text on every selection change. A sensor without an override loads as
    /// enabled, visible, with an empty name and empty thresholds, the same state
    /// ApplySensorSettings treats as no override.
    /// </summary>
    private void LoadSensorSettings()
    {
        _sensorSettingsValidation = string.Empty;
        OnPropertyChanged(nameof(SensorSettingsValidationText));
        OnPropertyChanged(nameof(HasSensorSettingsValidation));

        if (_selectedSensor is null)
        {
            EditEnabled = true;
            EditVisible = true;
            EditDisplayName = string.Empty;
            EditWarnText = string.Empty;
            EditCritText = string.Empty;
            return;
        }

        var options = FindPerSensor(_selectedSensor.Key);
        EditEnabled = options?.Enabled ?? true;
        EditVisible = options?.Visible ?? true;
        EditDisplayName = options?.DisplayName ?? string.Empty;
        EditWarnText = options?.WarnC?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        EditCritText = options?.CritC?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Thresholds must be blank or whole numbers, and a bad entry leaves the config untouched. When
    /// every field is at its default, any existing override is removed rather than stored empty.
    /// Otherwise the entry for this key is created or updated. The config is then saved and rows
    /// redrawn from the last readings.
    /// </summary>
    private void ApplySensorSettings()
    {
        if (_selectedSensor is null)
        {
            return;
        }

        if (!TryParseOptionalThreshold(_editWarnText, out var warn) || !TryParseOptionalThreshold(_editCritText, out var crit))
        {
            _sensorSettingsValidation = "Enter a whole number of degrees Celsius, or leave the field blank to use the category threshold.";
            OnPropertyChanged(nameof(SensorSettingsValidationText));
            OnPropertyChanged(nameof(HasSensorSettingsValidation));
            return;
        }

        _sensorSettingsValidation = string.Empty;
        var key = _selectedSensor.Key;
        var displayName = _editDisplayName.Trim();
        var existing = FindPerSensor(key);

        if (_editEnabled && _editVisible && displayName.Length == 0 && warn is null && crit is null)
        {
            if (existing is not null)
            {
                _config.Sensors.PerSensor.Remove(existing);
            }
        }
        else
        {
            if (existing is null)
            {
                existing = new PerSensorOptions { Key = key };
                _config.Sensors.PerSensor.Add(existing);
            }

            existing.Enabled = _editEnabled;
            existing.Visible = _editVisible;
            // An empty name is stored as null rather than as an empty string.
            existing.DisplayName = displayName.Length == 0 ? null : displayName;
            existing.WarnC = warn;
            existing.CritC = crit;
        }

        SaveConfig();
        RebuildDisplayFromLastSnapshot();
        StatusText = "Sensor settings saved.";
        OnPropertyChanged(nameof(SensorSettingsValidationText));
        OnPropertyChanged(nameof(HasSensorSettingsValidation));
    }

    /// <summary>
    /// Removes the override for the selected key and saves only if one existed. In both cases the
    /// edit fields are reloaded to defaults and rows redrawn.
    /// </summary>
    private void ResetSensorSettings()
    {
        if (_selectedSensor is null)
        {
            return;
        }

        var existing = FindPerSensor(_selectedSensor.Key);
        if (existing is not null)
        {
            _config.Sensors.PerSensor.Remove(existing);
            SaveConfig();
        }

        LoadSensorSettings();
        RebuildDisplayFromLastSnapshot();
        StatusText = "Sensor overrides reset.";
    }

    /// <summary>
    /// Linear search with ordinal comparison. The first match wins, so a later duplicate key in the
    /// list is never found here.
    /// </summary>
    private PerSensorOptions? FindPerSensor(string key)
    {
        foreach (var options in _config.Sensors.PerSensor)
        {
            if (string.Equals(options.Key, key, StringComparison.Ordinal))
            {
                return options;
            }
        }

        return null;
    }

    /// <summary>
    /// Blank text is valid and means no threshold (null, true). Text is trimmed and a sign is
    /// allowed: " 75 " gives 75 and "-5" gives -5, while "75.5" and "abc" return false.
    /// </summary>
    private static bool TryParseOptionalThreshold(string? text, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Logs at most once per interval, and never more than once a second. With a 5-second interval,
    /// snapshots at 0, 2, 5, 6 and 10 s are logged at 0, 5 and 10. The comparison uses snapshot
    /// timestamps, and _lastLogTime moves only when the check passes.
    /// </summary>
    private bool ShouldLog(DateTime timestamp)
    {
        var interval = TimeSpan.FromSeconds(Math.Max(1, _config.Temperature.LoggingIntervalSeconds));
        if (timestamp - _lastLogTime < interval)
        {
            return false;
        }

        _lastLogTime = timestamp;
        return true;
    }

    /// <summary>
    /// Disabled or hidden sensors are skipped. Values and units are formatted in the current
    /// display unit, so rows written after a unit change use the new unit. Status is the enum name
    /// as text.
    /// </summary>
    private IReadOnlyList<SensorLogEntry> BuildLogEntries(IReadOnlyList<SensorReading> readings)
    {
        var perSensor = PerSensorSettingsResolver.Index(_config.Sensors.PerSensor);
        var alert = _config.Temperature.Alert;
        var entries = new List<SensorLogEntry>(readings.Count);
        foreach (var reading in readings)
        {
            var resolved = PerSensorSettingsResolver.Resolve(reading, perSensor, alert);
            if (!resolved.Enabled || !resolved.Visible)
            {
                continue;
            }

            var status = PerSensorSettingsResolver.Evaluate(reading, resolved);
            entries.Add(new SensorLogEntry(
                reading.Timestamp,
                reading.Source,
                resolved.DisplayName,
                TemperatureUnitFormatter.FormatValue(reading.Celsius, _displayUnit),
                TemperatureUnitFormatter.FormatUnit(reading.Celsius, _displayUnit),
                status.ToString()));
        }

        return entries;
    }

    /// <summary>
    /// Keeps the bound collection no longer than the buffer capacity by dropping its oldest rows
    /// after each add.
    /// </summary>
    private void AppendLog(IReadOnlyList<SensorLogEntry> entries)
    {
        foreach (var entry in entries)
        {
            _logBuffer.Add(entry);
            Log.Add(entry);
            while (Log.Count > _logBuffer.Capacity)
            {
                Log.RemoveAt(0);
            }
        }

        OnPropertyChanged(nameof(LogCountText));
    }

    /// <summary>
    /// A write error is reported as non-danger but logging continues, so the next due snapshot
    /// tries again.
    /// </summary>
    private void WriteFileLog(DateTime timestamp, IReadOnlyList<SensorLogEntry> entries)
    {
        if (_fileLogger is null)
        {
            return;
        }

        try
        {
            _fileLogger.Write(timestamp, entries);
        }
        catch (Exception exception)
        {
            ReportError("The sensor log file could not be written.", exception, danger: false);
        }
    }

    private void ToggleLogging()
    {
        if (_isLogging)
        {
            StopLogging("Logging stopped.");
            return;
        }

        StartLogging();
    }

    /// <summary>
    /// Resets the throttle so the first snapshot after starting is logged. In-memory mode needs
    /// nothing more. In File mode the file name is built from local time to the second, and any
    /// previous logger is disposed first. If creation or Start fails, the logger is discarded while
    /// IsLogging stays true, so rows keep going to the memory buffer.
    /// </summary>
    private void StartLogging()
    {
        SetLoggingNotice(string.Empty);
        IsLogging = true;
        _lastLogTime = DateTime.MinValue;

        if (_config.Temperature.Logging.Mode != TemperatureLogMode.File)
        {
            StatusText = "Logging started (in-memory buffer).";
            return;
        }

        try
        {
            var options = _config.Temperature.Logging;
            var directory = _config.ResolveLoggingDirectory();
            var fileName = "thermal-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv";

            _fileLogger?.Dispose();
            // The logger gets the format, separator, time format and maximum duration from the
            // logging options reloaded on activation.
            _fileLogger = new SensorFileLogger(directory, fileName, options.Format, options.Separator, options.TimeFormat, options.MaxDurationSeconds);
            _fileLogger.Start();
            _fileLogPath = _fileLogger.FilePath;

            OnPropertyChanged(nameof(HasFileLog));
            OnPropertyChanged(nameof(FileLogPathText));
            StatusText = "Logging started. Writing " + _fileLogPath;
        }
        catch (Exception exception)
        {
            _fileLogger?.Dispose();
            _fileLogger = null;
            ReportError("File logging could not be started; the in-memory log still records rows.", exception, danger: false);
        }
    }

    /// <summary>
    /// Turns the flag off first. A failing Stop is ignored so the file is still disposed. An empty
    /// message leaves StatusText to the caller, as the auto-stop path does. _fileLogPath is kept,
    /// so the last file path stays on screen.
    /// </summary>
    private void StopLogging(string message)
    {
        IsLogging = false;

        if (_fileLogger is not null)
        {
            try
            {
                _fileLogger.Stop();
            }
            catch (Exception)
            {
            }

            _fileLogger.Dispose();
            _fileLogger = null;
        }

        if (!string.IsNullOrEmpty(message))
        {
            StatusText = message;
        }
    }

    /// <summary>
    /// Clears both the buffer and the bound rows, then refreshes the row count.
    /// </summary>
    private void ClearLog()
    {
        _logBuffer.Clear();
        Log.Clear();
        OnPropertyChanged(nameof(LogCountText));
        StatusText = "Log cleared.";
    }

    /// <summary>
    /// Checks the buffer, not the bound rows, before opening the dialog; cancelling the dialog
    /// returns without a message. The export runs on a worker thread and resumes on the UI thread.
    /// Errors keep ReportError's default danger flag unless they are structural exceptions.
    /// </summary>
    private async Task ExportLogAsync()
    {
        if (_logBuffer.Count == 0)
        {
            StatusText = "There is nothing to export yet.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export thermal log",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            FileName = "thermal-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var path = dialog.FileName;
        try
        {
            await Task.Run(() => ExportLogTo(path)).ConfigureAwait(true);
            StatusText = "Exported " + _logBuffer.Count.ToString(CultureInfo.InvariantCulture) + " rows to " + path;
        }
        catch (Exception exception)
        {
            ReportError("The thermal log could not be exported.", exception);
        }
    }

    /// <summary>
    /// Only displayed snapshots reach this method, so a change during a pause is judged against the
    /// last displayed status. Each reading is evaluated and its status recorded under its key while
    /// _gate is held. A key seen for the first time compares against the enum's default value.
    /// Statuses are recorded even with sound off, so turning sound on does not replay alerts for
    /// sensors that are already critical.
    /// </summary>
    private void RaiseSoundAlerts(IReadOnlyList<SensorReading> readings)
    {
        var perSensor = PerSensorSettingsResolver.Index(_config.Sensors.PerSensor);
        var alert = _config.Temperature.Alert;
        var newlyCritical = new List<string>();

        lock (_gate)
        {
            foreach (var reading in readings)
            {
                var resolved = PerSensorSettingsResolver.Resolve(reading, perSensor, alert);
                var status = PerSensorSettingsResolver.Evaluate(reading, resolved);
                var key = SensorKey.For(reading);
                _previousStatus.TryGetValue(key, out var previous);
                _previousStatus[key] = status;
                if (reading.IsAvailable && status == SensorStatus.Critical && previous != SensorStatus.Critical)
                {
                    newlyCritical.Add(resolved.DisplayName);
                }
            }
        }

        // With sound off, the method returns here, so the critical status line is also not set.
        if (newlyCritical.Count == 0 || !SoundAlertEnabled)
        {
            return;
        }

        try
        {
            // One chime per snapshot, however many sensors became critical; their display names
            // are listed in the status text.
            System.Media.SystemSounds.Exclamation.Play();
        }
        catch (Exception exception)
        {
            ReportError("The alert sound could not be played.", exception, danger: false);
        }

        StatusText = "Critical: " + string.Join(", ", newlyCritical);
    }

    /// <summary>
    /// Raises the notifications only when the text actually differs.
    /// </summary>
    private void SetLoggingNotice(string message)
    {
        if (string.Equals(_loggingNotice, message, StringComparison.Ordinal))
        {
            return;
        }

        _loggingNotice = message;
        OnPropertyChanged(nameof(LoggingNoticeText));
        OnPropertyChanged(nameof(HasLoggingNotice));
    }

    /// <summary>
    /// Notes accumulate, separated by spaces. The provider factory can call this during
    /// construction, before the hub exists.
    /// </summary>
    private void AppendProviderNote(string message)
    {
        ProviderNote = string.IsNullOrEmpty(ProviderNote) ? message : ProviderNote + " " + message;
    }

    /// <summary>
    /// A save failure becomes a non-danger error; the change stays in the in-memory config.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            AppConfig.Save(_config);
        }
        catch (Exception exception)
        {
            ReportError("The monitor settings could not be saved.", exception, danger: false);
        }
    }

    /// <summary>
    /// Describes one placeholder row: its group, the Source and Label given to the placeholder
    /// reading, and its category.
    /// </summary>
    private sealed record LiveFieldPlaceholder(SensorGroup Group, string Source, string Label, SensorCategory Category);
}
