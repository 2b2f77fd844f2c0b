/*
 * Mirrors one AppConfig instance into bindable text and flag properties for a settings page,
 * checks the edited values on save and writes them back. The constructor loads the config, falling
 * back to defaults if that fails, creates the commands and then calls Load. Load re-reads the file
 * and copies every value into the fields through PullFromConfig; Activate repeats it, so
 * re-entering the page drops unsaved edits. Save parses every field, gathers all messages and
 * copies values into _config only when nothing failed, then writes the file. Every command reports
 * through the shared status text, its brush and LastError.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using Microsoft.Win32;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;

namespace PrivaVex.App.ViewModels;

public sealed class SettingsViewModel : ViewModelBase, IActivatable
{
    /// <summary>
    /// Both status brushes are static and frozen, so all instances share them and WPF treats them
    /// as unmodifiable.
    /// </summary>
    private static readonly Brush OkBrush = CreateFrozenBrush(0x3F, 0xBF, 0x6F);
    private static readonly Brush ErrorBrush = CreateFrozenBrush(0xE5, 0x53, 0x4B);

    /// <summary>
    /// Created once in the constructor and never replaced: Load reloads it in place, Save writes
    /// into it, and the LoggingDirectory setter changes it as the user types.
    /// </summary>
    private readonly AppConfig _config;

    /// <summary>
    /// Trimmed millisecond text as last loaded or saved. Save compares the current text against it
    /// to tell which of the two poll fields the user edited.
    /// </summary>
    private string _loadedPollIntervalMs = string.Empty;

    /// <summary>
    /// Trimmed seconds text as last loaded or saved; the partner baseline to _loadedPollIntervalMs.
    /// </summary>
    private string _loadedPollIntervalSeconds = string.Empty;

    /// <summary>
    /// Fixed choice lists for the selector controls; the array order is the order offered.
    /// </summary>
    public IReadOnlyList<TemperatureUnit> TemperatureUnits { get; } =
        new[] { TemperatureUnit.Celsius, TemperatureUnit.Fahrenheit };

    public IReadOnlyList<TemperatureLogMode> LoggingModes { get; } =
        new[] { TemperatureLogMode.KeepAllRecorded, TemperatureLogMode.StopWhenTempNormalises, TemperatureLogMode.File };

    public IReadOnlyList<TemperatureLogFormat> LoggingFormats { get; } =
        new[] { TemperatureLogFormat.Standard, TemperatureLogFormat.Ascii, TemperatureLogFormat.Long, TemperatureLogFormat.Wide };

    public IReadOnlyList<CloneVerifyMode> VerifyModes { get; } =
        new[] { CloneVerifyMode.None, CloneVerifyMode.SizeCheck, CloneVerifyMode.Full };

    public SettingsViewModel()
    {
        DismissErrorCommand = new RelayCommand(DismissError);
        // LoadConfig does not throw: on failure it sets LastError and returns a default AppConfig,
        // so the rest of the constructor still runs.
        _config = LoadConfig();

        SaveCommand = new RelayCommand(Save);
        ReloadCommand = new RelayCommand(Load);
        OpenConfigFolderCommand = new RelayCommand(OpenConfigFolder);
        BrowseLoggingFolderCommand = new RelayCommand(BrowseLoggingFolder);
        EnableCpuTemperatureSensorsCommand = new RelayCommand(EnableCpuTemperatureSensors);

        // If the Reload inside Load fails, PullFromConfig is skipped and the text fields stay
        // empty, so Save rejects them until a reload succeeds.
        Load();
    }

    /// <summary>
    /// Catches every exception from AppConfig.Load so a broken file cannot stop the page being
    /// built.
    /// </summary>
    private AppConfig LoadConfig()
    {
        try
        {
            return AppConfig.Load();
        }
        catch (Exception ex)
        {
            LastError = ErrorHandler.Handle("Settings", ex,
                "The configuration file could not be loaded.");
            return new AppConfig();
        }
    }

    // ---- commands --------------------------------------------------

    public RelayCommand SaveCommand { get; }

    public RelayCommand ReloadCommand { get; }

    public RelayCommand OpenConfigFolderCommand { get; }

    public RelayCommand EnableCpuTemperatureSensorsCommand { get; }

    public RelayCommand DismissErrorCommand { get; }

    public RelayCommand BrowseLoggingFolderCommand { get; }

    /// <summary>
    /// Read from the static AppConfig.ConfigPath, whereas the success message in Save names
    /// _config.FilePath.
    /// </summary>
    public string ConfigPath => AppConfig.ConfigPath;

    /// <summary>
    /// Empty when the path has no directory part; OpenConfigFolder treats that the same as a
    /// missing folder.
    /// </summary>
    public string ConfigDirectory => Path.GetDirectoryName(ConfigPath) ?? string.Empty;

    private string _statusMessage = string.Empty;

    /// <summary>
    /// Set only through SetStatus, which also keeps HasStatus and StatusBrush in step with it.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    private bool _hasStatus;

    public bool HasStatus
    {
        get => _hasStatus;
        private set => SetProperty(ref _hasStatus, value);
    }

    /// <summary>
    /// Starts green, so a status shown before any error uses the success colour.
    /// </summary>
    private Brush _statusBrush = OkBrush;

    /// <summary>
    /// The colour used for <see cref="StatusMessage"/>: green for a successful
    /// save, red for a validation or save failure.
    /// </summary>
    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => SetProperty(ref _statusBrush, value);
    }

    private SectionError? _lastError;

    /// <summary>
    /// Holds the user-facing error the last save or reload raised, in full, so
    /// the user can read every line of it. Null when there is nothing to show.
    /// </summary>
    public SectionError? LastError
    {
        get => _lastError;
        private set
        {
            // SetProperty reports whether the value changed. Assigning the same error again
            // returns here and raises none of the dependent notifications.
            if (!SetProperty(ref _lastError, value))
            {
                return;
            }

            // The five properties below have no fields of their own and derive from _lastError, so
            // each needs its own change notification.
            OnPropertyChanged(nameof(HasLastError));
            OnPropertyChanged(nameof(LastErrorTitle));
            OnPropertyChanged(nameof(LastErrorMessage));
            OnPropertyChanged(nameof(LastErrorDetail));
            OnPropertyChanged(nameof(HasLastErrorDetail));
        }
    }

    /// <summary>
    /// Depends on SectionError.HasError, so a non-null error object can still show as no error.
    /// </summary>
    public bool HasLastError => _lastError?.HasError == true;

    public string LastErrorTitle => _lastError?.Title ?? string.Empty;

    public string LastErrorMessage => _lastError?.Message ?? string.Empty;

    public string LastErrorDetail => _lastError?.Detail ?? string.Empty;

    /// <summary>
    /// Detail that is only whitespace counts as absent.
    /// </summary>
    public bool HasLastErrorDetail => !string.IsNullOrWhiteSpace(_lastError?.Detail);

    // ---- IActivatable ------------------------------------------------

    public void Activate() => Load();

    // ---- editable fields (bound) --------------------------------------

    private string _pollIntervalSeconds = string.Empty;

    /// <summary>
    /// Poll seconds and poll milliseconds are two views of one setting. Save keeps the millisecond
    /// value and derives the seconds from it.
    /// </summary>
    public string PollIntervalSeconds
    {
        get => _pollIntervalSeconds;
        set => SetProperty(ref _pollIntervalSeconds, value);
    }

    private string _pollIntervalMs = string.Empty;

    public string PollIntervalMs
    {
        get => _pollIntervalMs;
        set => SetProperty(ref _pollIntervalMs, value);
    }

    private bool _statisticsEnabled;

    public bool StatisticsEnabled
    {
        get => _statisticsEnabled;
        set => SetProperty(ref _statisticsEnabled, value);
    }

    private string _statisticsAveragingWindowSeconds = string.Empty;

    public string StatisticsAveragingWindowSeconds
    {
        get => _statisticsAveragingWindowSeconds;
        set => SetProperty(ref _statisticsAveragingWindowSeconds, value);
    }

    private bool _highlightChanges;

    public bool HighlightChanges
    {
        get => _highlightChanges;
        set => SetProperty(ref _highlightChanges, value);
    }

    private TemperatureUnit _defaultUnit;

    public TemperatureUnit DefaultUnit
    {
        get => _defaultUnit;
        set => SetProperty(ref _defaultUnit, value);
    }

    private TemperatureLogMode _loggingMode;

    public TemperatureLogMode LoggingMode
    {
        get => _loggingMode;
        set => SetProperty(ref _loggingMode, value);
    }

    private TemperatureLogFormat _loggingFormat;

    public TemperatureLogFormat LoggingFormat
    {
        get => _loggingFormat;
        set => SetProperty(ref _loggingFormat, value);
    }

    private string _loggingSeparator = string.Empty;

    public string LoggingSeparator
    {
        get => _loggingSeparator;
        set => SetProperty(ref _loggingSeparator, value);
    }

    private string _loggingTimeFormat = string.Empty;

    public string LoggingTimeFormat
    {
        get => _loggingTimeFormat;
        set => SetProperty(ref _loggingTimeFormat, value);
    }

    private string _loggingDirectory = string.Empty;

    /// <summary>
    /// The folder sensor logs are written to. Empty means the default folder.
    /// </summary>
    public string LoggingDirectory
    {
        get => _loggingDirectory;
        set
        {
            // Only an actual change writes through. _config is updated at once so
            // ResolvedLoggingDirectory, computed from _config, follows the text before any save.
            if (SetProperty(ref _loggingDirectory, value))
            {
                // Null from the binding is stored as empty, which the summary above defines as the
                // default folder.
                _config.Temperature.Logging.Directory = value ?? string.Empty;
                OnPropertyChanged(nameof(ResolvedLoggingDirectory));
            }
        }
    }

    /// <summary>
    /// The folder sensor logs currently go to. Shows where the effective folder is when
    /// the box is left empty.
    /// </summary>
    public string ResolvedLoggingDirectory => _config.ResolveLoggingDirectory();

    private string _loggingMaxDurationSeconds = string.Empty;

    public string LoggingMaxDurationSeconds
    {
        get => _loggingMaxDurationSeconds;
        set => SetProperty(ref _loggingMaxDurationSeconds, value);
    }

    /// <summary>
    /// Warning and critical texts for each device are whole numbers that Save limits to -40 through
    /// 150. It also requires critical to be at least warning.
    /// </summary>
    private string _cpuWarnC = string.Empty;

    public string CpuWarnC
    {
        get => _cpuWarnC;
        set => SetProperty(ref _cpuWarnC, value);
    }

    private string _cpuCritC = string.Empty;

    public string CpuCritC
    {
        get => _cpuCritC;
        set => SetProperty(ref _cpuCritC, value);
    }

    private string _gpuWarnC = string.Empty;

    public string GpuWarnC
    {
        get => _gpuWarnC;
        set => SetProperty(ref _gpuWarnC, value);
    }

    private string _gpuCritC = string.Empty;

    public string GpuCritC
    {
        get => _gpuCritC;
        set => SetProperty(ref _gpuCritC, value);
    }

    private string _diskWarnC = string.Empty;

    public string DiskWarnC
    {
        get => _diskWarnC;
        set => SetProperty(ref _diskWarnC, value);
    }

    private string _diskCritC = string.Empty;

    public string DiskCritC
    {
        get => _diskCritC;
        set => SetProperty(ref _diskCritC, value);
    }

    private string _loggingIntervalSeconds = string.Empty;

    public string LoggingIntervalSeconds
    {
        get => _loggingIntervalSeconds;
        set => SetProperty(ref _loggingIntervalSeconds, value);
    }

    private bool _soundAlert;

    public bool SoundAlert
    {
        get => _soundAlert;
        set => SetProperty(ref _soundAlert, value);
    }

    /// <summary>
    /// Also set to true by EnableCpuTemperatureSensors just before it saves.
    /// </summary>
    private bool _useLibreHardwareMonitor;

    public bool UseLibreHardwareMonitor
    {
        get => _useLibreHardwareMonitor;
        set => SetProperty(ref _useLibreHardwareMonitor, value);
    }

    private string _ramDefaultSizeMb = string.Empty;

    public string RamDefaultSizeMb
    {
        get => _ramDefaultSizeMb;
        set => SetProperty(ref _ramDefaultSizeMb, value);
    }

    private string _ramDefaultPasses = string.Empty;

    public string RamDefaultPasses
    {
        get => _ramDefaultPasses;
        set => SetProperty(ref _ramDefaultPasses, value);
    }

    private bool _ramLowPriority;

    public bool RamLowPriority
    {
        get => _ramLowPriority;
        set => SetProperty(ref _ramLowPriority, value);
    }

    /// <summary>
    /// The four pattern flags map to names in Ram.Patterns. Save refuses to store the settings
    /// unless at least one is ticked.
    /// </summary>
    private bool _ramPatternOwnAddress;

    public bool RamPatternOwnAddress
    {
        get => _ramPatternOwnAddress;
        set => SetProperty(ref _ramPatternOwnAddress, value);
    }

    private bool _ramPatternWalkingOnesZeros;

    public bool RamPatternWalkingOnesZeros
    {
        get => _ramPatternWalkingOnesZeros;
        set => SetProperty(ref _ramPatternWalkingOnesZeros, value);
    }

    private bool _ramPatternMovingInversions;

    public bool RamPatternMovingInversions
    {
        get => _ramPatternMovingInversions;
        set => SetProperty(ref _ramPatternMovingInversions, value);
    }

    private bool _ramPatternRandomBlock;

    public bool RamPatternRandomBlock
    {
        get => _ramPatternRandomBlock;
        set => SetProperty(ref _ramPatternRandomBlock, value);
    }

    private CloneVerifyMode _verifyMode;

    public CloneVerifyMode VerifyMode
    {
        get => _verifyMode;
        set => SetProperty(ref _verifyMode, value);
    }

    private bool _cloneRunChkdsk;

    public bool CloneRunChkdsk
    {
        get => _cloneRunChkdsk;
        set => SetProperty(ref _cloneRunChkdsk, value);
    }

    private string _logRetentionDays = string.Empty;

    public string LogRetentionDays
    {
        get => _logRetentionDays;
        set => SetProperty(ref _logRetentionDays, value);
    }

    private string _weightUtil = string.Empty;

    public string WeightUtil
    {
        get => _weightUtil;
        set => SetProperty(ref _weightUtil, value);
    }

    private string _weightCapacity = string.Empty;

    public string WeightCapacity
    {
        get => _weightCapacity;
        set => SetProperty(ref _weightCapacity, value);
    }

    private string _weightSlots = string.Empty;

    public string WeightSlots
    {
        get => _weightSlots;
        set => SetProperty(ref _weightSlots, value);
    }

    /// <summary>
    /// Save needs both band texts between 0 and 100, with Strong strictly greater than Moderate.
    /// </summary>
    private string _bandStrong = string.Empty;

    public string BandStrong
    {
        get => _bandStrong;
        set => SetProperty(ref _bandStrong, value);
    }

    private string _bandModerate = string.Empty;

    public string BandModerate
    {
        get => _bandModerate;
        set => SetProperty(ref _bandModerate, value);
    }

    private string _healthReallocated = string.Empty;

    public string HealthReallocated
    {
        get => _healthReallocated;
        set => SetProperty(ref _healthReallocated, value);
    }

    private string _healthCurrentPending = string.Empty;

    public string HealthCurrentPending
    {
        get => _healthCurrentPending;
        set => SetProperty(ref _healthCurrentPending, value);
    }

    private string _healthUncorrectable = string.Empty;

    public string HealthUncorrectable
    {
        get => _healthUncorrectable;
        set => SetProperty(ref _healthUncorrectable, value);
    }

    /// <summary>
    /// Whole number from 0 to 100, range-checked in Save.
    /// </summary>
    private string _healthSsdLifeCaution = string.Empty;

    public string HealthSsdLifeCaution
    {
        get => _healthSsdLifeCaution;
        set => SetProperty(ref _healthSsdLifeCaution, value);
    }

    // ---- load / save (direct config -> editable fields) -------------------

    private void Load()
    {
        try
        {
            // Reloading before the pull lets edits made to the file outside the app appear in the
            // fields.
            _config.Reload();
            PullFromConfig();
            // Clears the status line but not LastError, so a shown error stays until it is
            // dismissed or replaced.
            SetStatus(string.Empty, error: false);
        }
        catch (Exception ex)
        {
            // On failure the fields keep whatever they showed before and the status line is left
            // as it was.
            LastError = ErrorHandler.Handle("Settings", ex,
                "The configuration file could not be reloaded.");
        }
    }

    /// <summary>
    /// Copies every config value into the bound properties, writing integers as invariant text.
    /// Each assignment goes through its setter and raises change notification when the value
    /// differs.
    /// </summary>
    private void PullFromConfig()
    {
        TemperatureOptions temperature = _config.Temperature;
        PollIntervalSeconds = Text(temperature.PollIntervalSeconds);
        PollIntervalMs = Text(temperature.PollIntervalMs);
        // The baselines are taken from the freshly formatted text, so a poll field counts as
        // edited only once the user changes it.
        _loadedPollIntervalSeconds = PollIntervalSeconds.Trim();
        _loadedPollIntervalMs = PollIntervalMs.Trim();
        StatisticsEnabled = temperature.Statistics.Enabled;
        StatisticsAveragingWindowSeconds = Text(temperature.Statistics.AveragingWindowSeconds);
        HighlightChanges = temperature.HighlightChanges;
        DefaultUnit = temperature.DefaultUnit;
        LoggingMode = temperature.Logging.Mode;
        LoggingFormat = temperature.Logging.Format;
        LoggingSeparator = temperature.Logging.Separator;
        LoggingTimeFormat = temperature.Logging.TimeFormat;
        // Assigning through the setter also refreshes ResolvedLoggingDirectory when the folder
        // differs from the one shown.
        LoggingDirectory = temperature.Logging.Directory;
        LoggingMaxDurationSeconds = Text(temperature.Logging.MaxDurationSeconds);
        CpuWarnC = Text(temperature.Alert.Cpu.WarnC);
        CpuCritC = Text(temperature.Alert.Cpu.CritC);
        GpuWarnC = Text(temperature.Alert.Gpu.WarnC);
        GpuCritC = Text(temperature.Alert.Gpu.CritC);
        DiskWarnC = Text(temperature.Alert.Disk.WarnC);
        DiskCritC = Text(temperature.Alert.Disk.CritC);
        LoggingIntervalSeconds = Text(temperature.LoggingIntervalSeconds);
        SoundAlert = temperature.SoundAlert;
        UseLibreHardwareMonitor = _config.Sensors.UseLibreHardwareMonitor;
        RamDefaultSizeMb = Text(_config.Ram.DefaultSizeMb);
        RamDefaultPasses = Text(_config.Ram.DefaultPasses);
        RamLowPriority = _config.Ram.LowPriority;
        // A missing pattern list leaves all four boxes unticked, and Save then asks for at least
        // one.
        var patterns = _config.Ram.Patterns ?? Array.Empty<string>();
        // Names match without regard to case, and names other than these four are ignored.
        // BuildPatterns writes back only the four known names, so unknown entries are dropped on
        // the next save.
        RamPatternOwnAddress = patterns.Contains("OwnAddress", StringComparer.OrdinalIgnoreCase);
        RamPatternWalkingOnesZeros = patterns.Contains("WalkingOnesZeros", StringComparer.OrdinalIgnoreCase);
        RamPatternMovingInversions = patterns.Contains("MovingInversions", StringComparer.OrdinalIgnoreCase);
        RamPatternRandomBlock = patterns.Contains("RandomBlock", StringComparer.OrdinalIgnoreCase);
        VerifyMode = _config.Clone.VerifyMode;
        CloneRunChkdsk = _config.Clone.RunChkdsk;
        LogRetentionDays = Text(_config.Log.RetentionDays);

        UpgradeWeights weights = _config.UpgradeAnalysis.Weights;
        WeightUtil = Text(weights.Util);
        WeightCapacity = Text(weights.Capacity);
        WeightSlots = Text(weights.Slots);
        UpgradeBands bands = _config.UpgradeAnalysis.Bands;
        BandStrong = Text(bands.Strong);
        BandModerate = Text(bands.Moderate);

        HealthThresholdOptions t = _config.Health.Thresholds;
        HealthReallocated = Text(t.Reallocated);
        HealthCurrentPending = Text(t.CurrentPending);
        HealthUncorrectable = Text(t.Uncorrectable);
        HealthSsdLifeCaution = Text(t.SsdLifeCaution);

        // These two properties have no backing fields, so they are announced by hand after a
        // reload.
        OnPropertyChanged(nameof(ConfigPath));
        OnPropertyChanged(nameof(ConfigDirectory));
    }

    private void Save()
    {
        // Using &= rather than && evaluates every check even after one fails, so the user sees
        // every problem in one message.
        bool valid = true;
        List<string> errors = new();

        // Poll seconds run from 1 to 3600; the millisecond field is read separately, without an
        // upper limit.
        valid &= TryReadInt(PollIntervalSeconds, 1, 3600, "Poll interval", errors, out int pollSeconds);
        valid &= TryReadPollIntervalMs(PollIntervalMs, errors, out int pollMilliseconds);
        valid &= TryReadInt(StatisticsAveragingWindowSeconds, 0, 86_400,
            "Statistics averaging window", errors, out int averagingWindow);
        valid &= TryReadInt(LoggingMaxDurationSeconds, 0, 604_800,
            "Logging max duration", errors, out int maxDuration);
        // Only validates. The trimmed format itself is stored further down.
        valid &= TryReadTimeFormat(LoggingTimeFormat, errors);
        valid &= TryReadInt(CpuWarnC, -40, 150, "CPU warning temperature", errors, out int cpuWarn);
        valid &= TryReadInt(CpuCritC, -40, 150, "CPU critical temperature", errors, out int cpuCrit);
        valid &= TryReadInt(GpuWarnC, -40, 150, "GPU warning temperature", errors, out int gpuWarn);
        valid &= TryReadInt(GpuCritC, -40, 150, "GPU critical temperature", errors, out int gpuCrit);
        valid &= TryReadInt(DiskWarnC, -40, 150, "Disk warning temperature", errors, out int diskWarn);
        valid &= TryReadInt(DiskCritC, -40, 150, "Disk critical temperature", errors, out int diskCrit);
        valid &= TryReadInt(LoggingIntervalSeconds, 1, 3600, "Logging interval", errors, out int logInterval);
        valid &= TryReadInt(RamDefaultSizeMb, 0, 1_048_576, "RAM buffer size", errors, out int ramSize);
        valid &= TryReadInt(RamDefaultPasses, 1, 1000, "RAM pass count", errors, out int ramPasses);
        valid &= TryReadInt(LogRetentionDays, 0, 3650, "Log retention", errors, out int retention);
        valid &= TryReadInt(WeightUtil, 0, 1000, "Upgrade weight (util)", errors, out int weightUtil);
        valid &= TryReadInt(WeightCapacity, 0, 1000, "Upgrade weight (capacity)", errors, out int weightCapacity);
        valid &= TryReadInt(WeightSlots, 0, 1000, "Upgrade weight (slots)", errors, out int weightSlots);
        valid &= TryReadInt(BandStrong, 0, 100, "Strong band", errors, out int bandStrong);
        valid &= TryReadInt(BandModerate, 0, 100, "Moderate band", errors, out int bandModerate);
        valid &= TryReadInt(HealthReallocated, 0, 1_000_000,
            "Reallocated-sector threshold", errors, out int tReallocated);
        valid &= TryReadInt(HealthCurrentPending, 0, 1_000_000,
            "Current-pending threshold", errors, out int tPending);
        valid &= TryReadInt(HealthUncorrectable, 0, 1_000_000,
            "Offline-uncorrectable threshold", errors, out int tUncorrectable);
        valid &= TryReadInt(HealthSsdLifeCaution, 0, 100,
            "SSD life caution", errors, out int tSsdLife);

        // Cross-field checks run only when every parse succeeded, because a failed TryParse leaves
        // its out value at 0 or at an out-of-range number.
        if (errors.Count == 0)
        {
            if (cpuCrit < cpuWarn)
            {
                errors.Add("CPU critical temperature must be at least the warning temperature.");
            }

            if (gpuCrit < gpuWarn)
            {
                errors.Add("GPU critical temperature must be at least the warning temperature.");
            }

            if (diskCrit < diskWarn)
            {
                errors.Add("Disk critical temperature must be at least the warning temperature.");
            }

            // Strict comparison: equal bands such as Strong 60 and Moderate 60 are rejected.
            if (bandStrong <= bandModerate)
            {
                errors.Add("The strong upgrade band must be greater than the moderate band.");
            }

            if (!RamPatternOwnAddress && !RamPatternWalkingOnesZeros
                                      && !RamPatternMovingInversions && !RamPatternRandomBlock)
            {
                errors.Add("Select at least one RAM test pattern.");
            }

            // When only the seconds text changed, milliseconds are derived from it. For example,
            // seconds edited from 2 to 5 with the millisecond text untouched gives 5 × 1000 =
            // 5000. If both fields changed, the typed milliseconds win.
            bool millisecondsEdited = !string.Equals(
                PollIntervalMs.Trim(), _loadedPollIntervalMs, StringComparison.Ordinal);
            if (!string.Equals(PollIntervalSeconds.Trim(), _loadedPollIntervalSeconds, StringComparison.Ordinal)
                && !millisecondsEdited)
            {
                // The product is computed in long and clamped to the int range, with 500 as the
                // floor used for typed milliseconds.
                pollMilliseconds = (int)Math.Min(int.MaxValue, Math.Max(500L, pollSeconds * 1000L));
            }

            // The separator is not trimmed, so a space or tab is allowed; only an empty value or
            // one with CR or LF is refused. These checks run only when every numeric field parsed.
            string separator = LoggingSeparator ?? string.Empty;
            if (separator.Length == 0)
            {
                errors.Add("Log separator must not be empty.");
            }
            else if (separator.Contains('\r') || separator.Contains('\n'))
            {
                errors.Add("Log separator must not contain a line break.");
            }
        }

        // Both tests are needed: the cross-field checks add to errors without touching valid.
        if (!valid || errors.Count > 0)
        {
            // All messages are joined with spaces, for example "Not saved. Poll interval must be
            // between 1 and 3600."
            string summary = "Not saved. " + string.Join(" ", errors);
            SetStatus(summary, error: true);
            // LastError holds the same summary so the full text stays visible in the error panel.
            LastError = ErrorHandler.Handle("Settings", summary);
            return;
        }

        // Milliseconds are the stored value and seconds follow from them, rounded half away from
        // zero and at least 1. For example, 1500 ms gives 2 s, 1400 ms gives 1 s and 500 ms gives
        // 1 s.
        _config.Temperature.PollIntervalMs = pollMilliseconds;
        int derivedPollSeconds = Math.Max(
            1, (int)Math.Round(pollMilliseconds / 1000.0, MidpointRounding.AwayFromZero));
        _config.Temperature.PollIntervalSeconds = derivedPollSeconds;
        _config.Temperature.Statistics.Enabled = StatisticsEnabled;
        _config.Temperature.Statistics.AveragingWindowSeconds = averagingWindow;
        _config.Temperature.HighlightChanges = HighlightChanges;
        _config.Temperature.DefaultUnit = DefaultUnit;
        _config.Temperature.Logging.Mode = LoggingMode;
        _config.Temperature.Logging.Format = LoggingFormat;
        // The separator is saved exactly as typed, while the time format and folder are trimmed.
        _config.Temperature.Logging.Separator = LoggingSeparator ?? string.Empty;
        _config.Temperature.Logging.TimeFormat = LoggingTimeFormat.Trim();
        // Replaces the untrimmed value that the LoggingDirectory setter already wrote into
        // _config.
        _config.Temperature.Logging.Directory = LoggingDirectory.Trim();
        _config.Temperature.Logging.MaxDurationSeconds = maxDuration;
        _config.Temperature.Alert.Cpu.WarnC = cpuWarn;
        _config.Temperature.Alert.Cpu.CritC = cpuCrit;
        _config.Temperature.Alert.Gpu.WarnC = gpuWarn;
        _config.Temperature.Alert.Gpu.CritC = gpuCrit;
        _config.Temperature.Alert.Disk.WarnC = diskWarn;
        _config.Temperature.Alert.Disk.CritC = diskCrit;
        _config.Temperature.LoggingIntervalSeconds = logInterval;
        _config.Temperature.SoundAlert = SoundAlert;
        _config.Sensors.UseLibreHardwareMonitor = UseLibreHardwareMonitor;
        _config.Ram.DefaultSizeMb = ramSize;
        _config.Ram.DefaultPasses = ramPasses;
        _config.Ram.LowPriority = RamLowPriority;
        // BuildPatterns emits names in a fixed order, whatever order the file had.
        _config.Ram.Patterns = BuildPatterns();
        _config.Clone.VerifyMode = VerifyMode;
        _config.Clone.RunChkdsk = CloneRunChkdsk;
        _config.Log.RetentionDays = retention;
        _config.UpgradeAnalysis.Weights.Util = weightUtil;
        _config.UpgradeAnalysis.Weights.Capacity = weightCapacity;
        _config.UpgradeAnalysis.Weights.Slots = weightSlots;
        _config.UpgradeAnalysis.Bands.Strong = bandStrong;
        _config.UpgradeAnalysis.Bands.Moderate = bandModerate;
        _config.Health.Thresholds.Reallocated = tReallocated;
        _config.Health.Thresholds.CurrentPending = tPending;
        _config.Health.Thresholds.Uncorrectable = tUncorrectable;
        _config.Health.Thresholds.SsdLifeCaution = tSsdLife;

        // The fields are rewritten in canonical form. For example, " 1500 " becomes "1500" with
        // seconds "2". The baselines are reset so the next save measures edits from here. This
        // happens before the disk write, so the fields keep the new values even if writing fails.
        PollIntervalMs = Text(pollMilliseconds);
        PollIntervalSeconds = Text(derivedPollSeconds);
        _loadedPollIntervalMs = PollIntervalMs;
        _loadedPollIntervalSeconds = PollIntervalSeconds;

        try
        {
            // Only I/O, access and not-supported failures are caught here; any other exception
            // goes on to the caller.
            AppConfig.Save(_config);
            // The time uses a 24-hour invariant format, so it reads the same in every culture.
            SetStatus($"Saved to {_config.FilePath} at "
                      + $"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}.",
                error: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            string summary = "Could not save the config file.";
            SetStatus(summary, error: true);
            LastError = ErrorHandler.Handle("Settings", ex, summary);
        }
    }

    /// <summary>
    /// Returns the names of the ticked pattern boxes; the array is empty if none are ticked, which
    /// Save rejects before calling this.
    /// </summary>
    private string[] BuildPatterns()
    {
        List<string> patterns = new();
        if (RamPatternOwnAddress)
        {
            patterns.Add("OwnAddress");
        }

        if (RamPatternWalkingOnesZeros)
        {
            patterns.Add("WalkingOnesZeros");
        }

        if (RamPatternMovingInversions)
        {
            patterns.Add("MovingInversions");
        }

        if (RamPatternRandomBlock)
        {
            patterns.Add("RandomBlock");
        }

        return patterns.ToArray();
    }

    // ---- commands ---------------------------------------------------

    /// <summary>
    /// Turns on LibreHardwareMonitor sensor collection and saves it to the configuration.
    /// </summary>
    private void EnableCpuTemperatureSensors()
    {
        // The flag is set and then a full Save runs, so it is written only if every other field
        // also passes. A validation failure is reported by Save without throwing, and the box
        // stays ticked but unsaved.
        try
        {
            UseLibreHardwareMonitor = true;
            Save();
        }
        catch (Exception ex)
        {
            string summary = "Could not enable CPU temperature sensors.";
            SetStatus(summary, error: true);
            LastError = ErrorHandler.Handle("Settings", ex, summary);
        }
    }

    private void OpenConfigFolder()
    {
        string directory = ConfigDirectory;
        // Checked first so a folder not yet created produces a plain status message and does not
        // set LastError.
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            SetStatus("The config folder does not exist yet.", error: true);
            return;
        }

        try
        {
            // UseShellExecute is needed for a folder path to open through the shell rather than be
            // run as a program.
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                      or InvalidOperationException
                                      or FileNotFoundException)
        {
            // The folder simply cannot be shown; report it without failing the app.
            string summary = "Could not open the config folder.";
            SetStatus(summary, error: true);
            LastError = ErrorHandler.Handle("Settings", ex, summary);
        }
    }

    private void BrowseLoggingFolder()
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Select the sensor log folder"
        };

        // The dialog starts at the resolved folder only if it exists on disk; otherwise it uses
        // the dialog's own default.
        string current = ResolvedLoggingDirectory;
        if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
        {
            dialog.FolderName = current;
        }

        // ShowDialog returns a nullable bool; cancelling and null both leave the folder unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Picking a folder is an edit like any other; the user still saves it.
        LoggingDirectory = dialog.FolderName;
    }

    /// <summary>
    /// Clears only the error panel; the status line stays as it is.
    /// </summary>
    private void DismissError() => LastError = null;

    /// <summary>
    /// An empty message hides the status line, yet the brush is still set to match the flag.
    /// </summary>
    private void SetStatus(string message, bool error)
    {
        StatusMessage = message;
        HasStatus = !string.IsNullOrEmpty(message);
        StatusBrush = error ? ErrorBrush : OkBrush;
    }

    /// <summary>
    /// Accepts any whole number and raises values below 500 to 500 instead of rejecting them, so
    /// "100" and "-5" both read as 500.
    /// </summary>
    private static bool TryReadPollIntervalMs(
        string? text, List<string> errors, out int value)
    {
        bool parsed = int.TryParse(
            text?.Trim(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out value);
        if (!parsed)
        {
            errors.Add("Poll interval (ms) must be a whole number.");
            return false;
        }

        value = Math.Max(500, value);
        return true;
    }

    private static bool TryReadTimeFormat(string? text, List<string> errors)
    {
        // Null and blank both count as empty after trimming.
        string format = text?.Trim() ?? string.Empty;
        if (format.Length == 0)
        {
            errors.Add("Log time format must not be empty.");
            return false;
        }

        try
        {
            // Formats the current time as a trial run: a FormatException marks the string as
            // invalid. A single character that is not a standard specifier also throws.
            DateTime.Now.ToString(format, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            errors.Add("Log time format is not a valid .NET date/time format string.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Parses with the invariant culture and checks an inclusive range. NumberStyles.Integer allows
    /// surrounding whitespace and a leading sign but not thousands separators, so "1,000" fails.
    /// For example, "-41" as a CPU temperature gives "must be between -40 and 150".
    /// </summary>
    private static bool TryReadInt(
        string? text, int min, int max, string label, List<string> errors, out int value)
    {
        bool parsed = int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        if (!parsed)
        {
            errors.Add($"{label} must be a whole number.");
            return false;
        }

        if (value < min || value > max)
        {
            errors.Add($"{label} must be between {min} and {max}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the invariant culture so the text matches what TryReadInt parses back.
    /// </summary>
    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Freezing makes the brush unmodifiable, so the shared static instances can be used from any
    /// thread.
    /// </summary>
    private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
    {
        SolidColorBrush brush = new(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
