/*
 * Backs a RAM test view. It turns the user's settings and checked pattern options into engine
 * options, awaits the engine, and maps its progress reports and final result onto bindable text, a
 * coloured banner and a list of mismatches. Activate loads the saved defaults and starts ECC
 * detection. Start builds the options, swaps in a new cancellation source, resets the display and
 * awaits the run, while Stop, Deactivate and Dispose cancel through that same source under a lock.
 * RunState is changed only through SetRunState, which also sets the banner and its flags, and
 * RaiseCommandStates re-queries Start, Stop and Export after state changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Microsoft.Win32;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Converters;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;
using PrivaVex.MemoryTest.Models;
using PrivaVex.MemoryTest.Services;

namespace PrivaVex.MemoryTest.ViewModels
{
    /// <summary>
    /// The state of a test run, which drives the banner.
    /// </summary>
    public enum MemoryTestRunState
    {
        NotStarted,
        /// <summary>
        /// Set by ResetForRun for the whole time the engine is being awaited.
        /// </summary>
        Running,
        /// <summary>
        /// Used for a cancelled result with no mismatches, or when the engine throws
        /// OperationCanceledException.
        /// </summary>
        Stopped,
        /// <summary>
        /// Used only when the result is not aborted, not cancelled, has zero mismatches and reports
        /// Passed.
        /// </summary>
        Passed,
        /// <summary>
        /// Used for any result with mismatches, including a run the user stopped part way.
        /// </summary>
        Failed,
        /// <summary>
        /// Used for an aborted result, for an exception from running or starting, and for a result
        /// that fits none of the other outcomes.
        /// </summary>
        Aborted
    }

    public sealed class MemoryTestViewModel : ViewModelBase, IActivatable, IDisposable
    {
        /// <summary>
        /// These static brushes are shared by every instance, which works because each one is
        /// frozen and therefore immutable.
        /// </summary>
        private static readonly Brush ReadyBrush = CreateFrozenBrush(46, 49, 56);
        private static readonly Brush RunningBrush = CreateFrozenBrush(77, 163, 255);
        private static readonly Brush TextForegroundBrush = CreateFrozenBrush(230, 232, 236);
        private static readonly Brush OnAccentForegroundBrush = CreateFrozenBrush(14, 17, 22);

        private readonly MemoryTestEngine _engine;
        private readonly IEccDetector _eccDetector;
        /// <summary>
        /// Every read and write of _cts takes this lock, so the cancel, dispose and replace steps
        /// cannot interleave.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Holds the cancellation source for the current run; it is replaced at each start and set
        /// to null by Dispose.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Null before the first result and while a new run is under way; HasResult, Export and
        /// RefreshEccAsync all test it.
        /// </summary>
        private MemoryTestResult _result;
        private bool _isRunning;
        private bool _disposed;
        /// <summary>
        /// Set once a run's outcome is shown. Progress&lt;T&gt; posts its reports asynchronously,
        /// so a late report must not overwrite the final figures.
        /// </summary>
        private bool _progressFinalized;

        // --- Settings ---
        private int _bufferSizeMb;
        /// <summary>
        /// These defaults hold until Activate applies the saved settings.
        /// </summary>
        private int _passes = 1;
        private bool _lowPriority = true;

        // --- Result / status ---
        private double _progressPercent;
        private string _progressText = "0.0 %";
        private string _currentPassText = "Pass 1 of 1";
        private string _currentPatternText = string.Empty;
        private string _speedText = "0.0 MB/s";
        private string _elapsedText = "00:00:00";
        private string _errorCountText = "0";
        private string _statusText = "Configure the test and press Start.";
        private string _bannerText = "READY";
        private Brush _bannerBrush = ReadyBrush;
        private Brush _bannerForeground = TextForegroundBrush;
        private string _errorNote = string.Empty;
        private string _eccText = "Checking ECC status...";
        private string _emptyStateText = "Not run yet - configure the test and press Start.";
        private bool _hasConfigPatternsNote;
        private string _configPatternsNote = string.Empty;
        private MemoryTestRunState _runState = MemoryTestRunState.NotStarted;
        private SectionError _lastError;

        /// <summary>
        /// Creates its own engine, passing null for all three engine arguments, and its own ECC
        /// detector.
        /// </summary>
        public MemoryTestViewModel()
            : this(new MemoryTestEngine(null, null, null), new EccDetector())
        {
        }

        /// <summary>
        /// Pattern options are seeded here and rebuilt from configuration on each Activate. The
        /// commands are created after the options, and their can-execute checks read the live
        /// CanStart, IsRunning, HasResult and Errors values.
        /// </summary>
        public MemoryTestViewModel(MemoryTestEngine engine, IEccDetector eccDetector)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _eccDetector = eccDetector ?? throw new ArgumentNullException(nameof(eccDetector));

            // Every selectable pattern gets an option, which starts checked when PatternNames.All
            // contains that pattern.
            foreach (MemoryTestPattern pattern in PatternNames.Selectable)
            {
                AddPatternOption(pattern, isSelected: PatternNames.All.Contains(pattern));
            }

            StartCommand = new AsyncRelayCommand(StartAsync, () => CanStart);
            StopCommand = new RelayCommand(() => Stop(), () => IsRunning);
            ExportCommand = new RelayCommand(() => Export(), () => HasResult && Errors.Count > 0);
            // OnStartException records the error and shows the run as ABORTED when the command
            // passes an exception through this hook.
            StartCommand.OnException = OnStartException;
        }

        /// <summary>
        /// Maps each pattern to its display name and description; any other value falls back to the
        /// enum name with an empty description.
        /// </summary>
        private static PatternOption CreatePatternOption(MemoryTestPattern pattern)
        {
            switch (pattern)
            {
                case MemoryTestPattern.OwnAddress:
                    return new PatternOption(pattern, "Own address", "Writes the address of each word, then its complement, to catch address-line faults.");
                case MemoryTestPattern.WalkingOnesZeros:
                    return new PatternOption(pattern, "Walking ones / zeros", "Walks a single set bit, then a single clear bit, through every bit position.");
                case MemoryTestPattern.MovingInversions:
                    return new PatternOption(pattern, "Moving inversions", "Moves an inverted mask through each word to catch stuck and coupled bits.");
                case MemoryTestPattern.RandomBlock:
                    return new PatternOption(pattern, "Random block", "Fills with pseudo-random words derived from the offset, pass and seed.");
                case MemoryTestPattern.Sequential:
                    return new PatternOption(pattern, "Sequential", "Writes a solid value, then a walking increment, to catch address-decode faults.");
                case MemoryTestPattern.ModuloN:
                    return new PatternOption(pattern, "Modulo-N (Modulo-X)", "Varies the data by address block modulo 20, then inverts it, to catch row coupling faults.");
                default:
                    return new PatternOption(pattern, pattern.ToString(), string.Empty);
            }
        }

        /// <summary>
        /// IsSelected is set before the handler is attached, so the initial value triggers no
        /// validation. In the constructor this matters, because validation calls
        /// RaiseCommandStates, and the commands do not exist yet at that point.
        /// </summary>
        private void AddPatternOption(MemoryTestPattern pattern, bool isSelected)
        {
            var option = CreatePatternOption(pattern);
            option.IsSelected = isSelected;
            option.PropertyChanged += OnPatternSelectionChanged;
            Patterns.Add(option);
        }

        /// <summary>
        /// Only IsSelected changes re-evaluate CanStart and the validation message; other option
        /// property changes are ignored.
        /// </summary>
        private void OnPatternSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PatternOption.IsSelected))
            {
                UpdatePatternValidation();
            }
        }

        // --- Header content ---

        public string Title => "RAM Test";

        public string Subtitle => "Runs address, walking-bits, inversion and random patterns over the buffers this test allocates.";

        public string Footnote => "Only the buffers allocated by this test are covered — this is not a full memory diagnostic.";

        // --- Bound members (ViewModel contract) ---

        /// <summary>Binding: the coarse lifecycle state that drives the banner.</summary>
        public MemoryTestRunState RunState
        {
            get { return _runState; }
            private set { SetProperty(ref _runState, value); }
        }

        /// <summary>Binding: Start is enabled whenever no run is in progress and at least one pattern is chosen.</summary>
        public bool CanStart
        {
            // Computed on every read. Its change notice comes from UpdatePatternValidation and
            // from the IsRunning setter, since there is no backing field.
            get { return !IsRunning && Patterns.Any(option => option.IsSelected); }
        }

        public bool HasPatternValidation
        {
            // The message stays hidden during a run even with nothing selected. It appears only
            // when the view is idle and every option is cleared.
            get { return !IsRunning && !Patterns.Any(option => option.IsSelected); }
        }

        public string PatternValidationText => "Select at least one pattern to run.";

        public bool HasConfigPatternsNote
        {
            get { return _hasConfigPatternsNote; }
            private set { SetProperty(ref _hasConfigPatternsNote, value); }
        }

        public string ConfigPatternsNote
        {
            get { return _configPatternsNote; }
            private set { SetProperty(ref _configPatternsNote, value); }
        }

        public string EmptyStateText
        {
            get { return _emptyStateText; }
            private set { SetProperty(ref _emptyStateText, value); }
        }

        /// <summary>
        /// These five flags derive from RunState and are raised together by SetRunState.
        /// </summary>
        public bool IsNotStarted
        {
            get { return RunState == MemoryTestRunState.NotStarted; }
        }

        public bool IsStopped
        {
            get { return RunState == MemoryTestRunState.Stopped; }
        }

        public bool IsPassed
        {
            get { return RunState == MemoryTestRunState.Passed; }
        }

        public bool IsFailed
        {
            get { return RunState == MemoryTestRunState.Failed; }
        }

        public bool IsAborted
        {
            get { return RunState == MemoryTestRunState.Aborted; }
        }

        /// <summary>Binding: foreground for the banner TextBlock (contrast-adjusted per bg).</summary>
        public Brush BannerForeground
        {
            get { return _bannerForeground; }
            private set { SetProperty(ref _bannerForeground, value); }
        }

        // --- SectionError providers ---

        public SectionError LastError
        {
            get { return _lastError; }
            private set
            {
                // The derived error properties are raised only when SetProperty reports a change
                // of reference.
                if (SetProperty(ref _lastError, value))
                {
                    OnPropertyChanged(nameof(HasLastError));
                    OnPropertyChanged(nameof(LastErrorTitle));
                    OnPropertyChanged(nameof(LastErrorMessage));
                    OnPropertyChanged(nameof(LastErrorDetail));
                    OnPropertyChanged(nameof(HasLastErrorDetail));
                }
            }
        }

        /// <summary>
        /// An error object may exist and still report no error, so both conditions are needed.
        /// </summary>
        public bool HasLastError => _lastError != null && _lastError.HasError;

        public string LastErrorTitle => _lastError?.Title ?? string.Empty;

        public string LastErrorMessage => _lastError?.Message ?? string.Empty;

        public string LastErrorDetail => _lastError?.Detail ?? string.Empty;

        /// <summary>
        /// Detail that is only whitespace counts as no detail.
        /// </summary>
        public bool HasLastErrorDetail => !string.IsNullOrWhiteSpace(_lastError?.Detail);

        /// <summary>
        ///  Binding: buffer size in MB. 0 leaves the size to the engine.
        /// </summary>
        public int BufferSizeMb
        {
            get { return _bufferSizeMb; }
            // Negative input is stored as 0.
            set { SetProperty(ref _bufferSizeMb, Math.Max(0, value)); }
        }

        /// <summary>Binding: number of full passes over the buffers (>= 1).</summary>
        public int Passes
        {
            get { return _passes; }
            // Zero or negative input is stored as 1, for example 0 becomes 1.
            set { SetProperty(ref _passes, Math.Max(1, value)); }
        }

        /// <summary>Binding: run the workers below normal priority so the UI stays responsive.</summary>
        public bool LowPriority
        {
            get { return _lowPriority; }
            set { SetProperty(ref _lowPriority, value); }
        }

        /// <summary>Binding: 0-100, drives the determinate progress bar.</summary>
        public double ProgressPercent
        {
            get { return _progressPercent; }
            private set { SetProperty(ref _progressPercent, value); }
        }

        /// <summary>Binding: formatted percentage, e.g. "42.5 %".</summary>
        public string ProgressText
        {
            get { return _progressText; }
            private set { SetProperty(ref _progressText, value); }
        }

        public string CurrentPassText
        {
            get { return _currentPassText; }
            private set { SetProperty(ref _currentPassText, value); }
        }

        /// <summary>Binding: the pattern the engine is currently applying, empty when idle.</summary>
        public string CurrentPatternText
        {
            get { return _currentPatternText; }
            private set { SetProperty(ref _currentPatternText, value); }
        }

        public string SpeedText
        {
            get { return _speedText; }
            private set { SetProperty(ref _speedText, value); }
        }

        public string ElapsedText
        {
            get { return _elapsedText; }
            private set { SetProperty(ref _elapsedText, value); }
        }

        /// <summary>Binding: the running mismatch count, formatted for the read-only field.</summary>
        public string ErrorCountText
        {
            get { return _errorCountText; }
            private set { SetProperty(ref _errorCountText, value); }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value); }
        }

        /// <summary>Binding: READY / RUNNING / STOPPED / PASS / FAIL / ABORTED.</summary>
        public string BannerText
        {
            get { return _bannerText; }
            private set { SetProperty(ref _bannerText, value); }
        }

        /// <summary>Binding: Ready = neutral grey, Running = blue, Stopped = warning, Pass = success, Fail and Aborted = danger.</summary>
        public Brush BannerBrush
        {
            get { return _bannerBrush; }
            private set { SetProperty(ref _bannerBrush, value); }
        }

        /// <summary>Binding: note shown when only the first of the mismatches are retained.</summary>
        public string ErrorNote
        {
            get { return _errorNote; }
            private set
            {
                if (SetProperty(ref _errorNote, value))
                {
                    OnPropertyChanged(nameof(HasErrorNote));
                }
            }
        }

        public string EccText
        {
            get { return _eccText; }
            private set { SetProperty(ref _eccText, value); }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
            private set
            {
                // A change to IsRunning flips IsIdle, CanStart and the validation flag, so those
                // and the command states are refreshed here.
                if (SetProperty(ref _isRunning, value))
                {
                    OnPropertyChanged(nameof(IsIdle));
                    OnPropertyChanged(nameof(CanStart));
                    OnPropertyChanged(nameof(HasPatternValidation));
                    RaiseCommandStates();
                }
            }
        }

        public bool IsIdle
        {
            get { return !IsRunning; }
        }

        /// <summary>
        /// The Errors collection's own events do not raise this property; ResetForRun and
        /// ApplyResult raise it after they change the list.
        /// </summary>
        public bool HasErrors
        {
            get { return Errors.Count > 0; }
        }

        public bool HasErrorNote
        {
            get { return ErrorNote.Length > 0; }
        }

        public bool HasResult
        {
            get { return _result != null; }
        }

        /// <summary>
        /// The banner is the headline answer to "did my memory pass?" — it is never hidden.
        /// Its text and colour carry which state is current.
        /// </summary>
        public bool IsBannerVisible
        {
            get { return true; }
        }

        // --- Collections (ViewModel contract: names are fixed) ---

        public ObservableCollection<PatternOption> Patterns { get; } = new ObservableCollection<PatternOption>();

        /// <summary>Binding: the mismatches retained by the engine, refreshed whenever a run ends.</summary>
        public ObservableCollection<MemoryTestError> Errors { get; } = new ObservableCollection<MemoryTestError>();

        // --- Commands (ViewModel contract: names are fixed) ---

        public AsyncRelayCommand StartCommand { get; }

        public RelayCommand StopCommand { get; }

        public RelayCommand ExportCommand { get; }

        // --- Lifecycle ---

        public void Activate()
        {
            // After Dispose, activation does nothing.
            if (_disposed)
            {
                return;
            }

            // Each activation reloads the saved settings, which replaces the pattern options and
            // any current selections. It then starts ECC detection without awaiting it;
            // RefreshEccAsync reports its own failures through LastError.
            ApplyConfigDefaults();
            RefreshEccAsync();
        }

        /// <summary>
        /// The user switched tabs while the test runs. NOT Dispose — switching tabs must not
        /// destroy the tab or its ViewModel. Cancel the run so no engine work continues invisibly
        /// in the background; the ViewModel and its completed results survive.
        /// </summary>
        public void Deactivate()
        {
            // This only cancels. _cts stays in place, so StartAsync can still match it in its
            // finally block and clear IsRunning.
            lock (_gate)
            {
                _cts?.Cancel();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set first, so when cancellation ends the run, the continuation's
            // _disposed checks skip any further display updates.
            _disposed = true;
            lock (_gate)
            {
                _cts?.Cancel();
                // Because _cts is cleared, StartAsync's finally no longer matches its own source,
                // and IsRunning is not reset after disposal.
                _cts?.Dispose();
                _cts = null;
            }
        }

        // --- Internals ---

        private void ApplyConfigDefaults()
        {
            RamOptions options;
            // If loading fails, the error is recorded in LastError and a fresh RamOptions supplies
            // the defaults.
            try
            {
                options = AppConfig.Load().Ram;
            }
            catch (Exception ex)
            {
                SetLastError(ErrorHandler.Handle("MemoryTest", ex, "The saved RAM test settings could not be loaded; the built-in defaults are being used."));
                options = new RamOptions();
            }

            // These clamps mirror the property setters: a negative size becomes 0, and a pass
            // count below 1 becomes 1.
            BufferSizeMb = Math.Max(0, options.DefaultSizeMb);
            Passes = Math.Max(1, options.DefaultPasses);
            LowPriority = options.LowPriority;

            string[] names = options.Patterns;
            // True when at least one configured name parses. A null array, an empty array or only
            // unknown names give false, for example ["foo"] gives false.
            bool anyRecognised = names != null && Array.Exists(names, name =>
            {
                MemoryTestPattern ignored;
                return PatternNames.TryParse(name, out ignored);
            });
            IReadOnlyList<MemoryTestPattern> chosen = PatternNames.Parse(names);

            // The old options are discarded and new ones built, each subscribed through
            // AddPatternOption, so selections made before this activation are not kept.
            Patterns.Clear();
            foreach (MemoryTestPattern pattern in PatternNames.Selectable)
            {
                AddPatternOption(pattern, chosen.Contains(pattern));
            }

            // config.json is hand-editable, so a bad value must not fail silently.
            HasConfigPatternsNote = !anyRecognised;
            ConfigPatternsNote = HasConfigPatternsNote ? "config.json ram.patterns was empty or unrecognised - all four patterns are enabled." : string.Empty;
            // Raised explicitly, because adding options whose IsSelected is already set fires no
            // selection handler.
            UpdatePatternValidation();
        }

        private async System.Threading.Tasks.Task RefreshEccAsync()
        {
            try
            {
                // Detection runs on a thread-pool thread. ConfigureAwait(true) resumes on the
                // captured context, so EccText is set there.
                EccInfo info = await System.Threading.Tasks.Task.Run(() => _eccDetector.Detect()).ConfigureAwait(true);
                // If the view was disposed or a run has already produced a result, the ECC text is
                // left as it is.
                if (_disposed || _result != null)
                {
                    return;
                }

                // A null note falls back to a fixed message.
                EccText = info.Note ?? "ECC status is unavailable.";
            }
            catch (Exception ex)
            {
                SetLastError(ErrorHandler.Handle("MemoryTest", ex, "The ECC status could not be read."));
            }
        }

        private async System.Threading.Tasks.Task StartAsync()
        {
            // Checks the same conditions as CanStart plus disposal, so a call made when they do
            // not hold returns with no side effects.
            if (_disposed || IsRunning || !Patterns.Any(option => option.IsSelected))
            {
                return;
            }

            // The options are built before the reset, and later edits to the settings do not reach
            // this run.
            MemoryTestOptions options = BuildOptions();
            // Any previous source is cancelled and disposed. This run keeps a local reference to
            // compare against in finally.
            CancellationTokenSource cts = ReplaceCancellationSource();

            // The display is cleared and the banner set to RUNNING before IsRunning flips, which
            // disables Start.
            ResetForRun(options.Passes);
            IsRunning = true;

            // Progress<T> captures the current synchronization context here, so OnProgress runs on
            // that context. Its reports arrive queued, possibly after the run has ended.
            var progress = new Progress<MemoryTestProgress>(OnProgress);

            try
            {
                // The returned result can itself be marked cancelled or aborted; ApplyResult reads
                // those flags.
                MemoryTestResult result = await _engine.RunAsync(options, progress, cts.Token).ConfigureAwait(true);
                if (_disposed)
                {
                    return;
                }

                ApplyResult(result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation surfaced as an exception is shown as STOPPED without result
                // figures. _result stays null, so Export stays disabled.
                if (!_disposed)
                {
                    ShowStopped("The test was stopped before it finished.");
                }
            }
            catch (Exception ex)
            {
                if (!_disposed)
                {
                    // The message recorded in LastError becomes the status text, and the banner
                    // shows ABORTED.
                    SetLastError(ErrorHandler.Handle("MemoryTest", ex, "The test failed before it could complete."));
                    ShowFailure(LastErrorMessage);
                }
            }
            finally
            {
                // A newer run may already own _cts; only stand down if this run is still the current one.
                if (ReferenceEquals(CurrentCancellationSource(), cts))
                {
                    IsRunning = false;
                }
            }
        }

        /// <summary>
        /// StartAsync catches nothing thrown before its try block, for example from BuildOptions or
        /// ResetForRun. An exception passed here is recorded and shown as ABORTED.
        /// </summary>
        private void OnStartException(Exception ex)
        {
            if (_disposed)
            {
                return;
            }

            SetLastError(ErrorHandler.Handle("MemoryTest", ex, "The test could not be started."));
            ShowFailure(LastErrorMessage);
        }

        private void Stop()
        {
            // Stop only requests cancellation. The banner changes when StartAsync sees the result
            // or the cancellation exception, and the status set below is replaced at that point.
            lock (_gate)
            {
                _cts?.Cancel();
            }

            StatusText = "Stopping...";
        }

        private void ResetForRun(int passes)
        {
            // Clearing _result makes HasResult false and disables Export until the new result
            // arrives. Clearing _progressFinalized lets this run's reports show.
            _result = null;
            _progressFinalized = false;
            LastError = null;

            ProgressPercent = 0d;
            ProgressText = "0.0 %";
            // A pass count below 1 is shown as 1. For example, 3 passes gives "Pass 1 of 3".
            CurrentPassText = "Pass 1 of " + Math.Max(1, passes).ToString(CultureInfo.InvariantCulture);
            CurrentPatternText = string.Empty;
            SpeedText = "0.0 MB/s";
            ElapsedText = "00:00:00";
            ErrorCountText = "0";
            ErrorNote = string.Empty;
            Errors.Clear();

            SetRunState(MemoryTestRunState.Running);
            StatusText = "Allocating buffers and running the selected patterns...";

            OnPropertyChanged(nameof(HasErrors));
            OnPropertyChanged(nameof(HasResult));
            RaiseCommandStates();
        }

        private void OnProgress(MemoryTestProgress progress)
        {
            // Reports posted before the outcome was shown can still arrive after it, and are
            // dropped here.
            if (_disposed || _progressFinalized)
            {
                return;
            }

            ProgressPercent = progress.PercentComplete;
            // One decimal place in the invariant culture, for example 42.46 gives "42.5 %".
            ProgressText = progress.PercentComplete.ToString("0.0", CultureInfo.InvariantCulture) + " %";
            CurrentPassText = "Pass " + progress.CurrentPass.ToString(CultureInfo.InvariantCulture)
                + " of " + progress.TotalPasses.ToString(CultureInfo.InvariantCulture);
            CurrentPatternText = "Pattern: " + progress.CurrentPattern.ToString();
            SpeedText = FormatSpeed(progress.MegabytesPerSecond);
            ElapsedText = FormatElapsed(progress.Elapsed);
            ErrorCountText = progress.ErrorCount.ToString(CultureInfo.InvariantCulture);
        }

        private void ApplyResult(MemoryTestResult result)
        {
            // Marked final first, so queued progress reports cannot replace the figures set below.
            _result = result;
            _progressFinalized = true;

            Errors.Clear();
            foreach (MemoryTestError error in result.Errors)
            {
                Errors.Add(error);
            }

            // A completed run shows 100 %, while a cancelled or aborted run keeps the last
            // reported percentage.
            if (!result.Cancelled && !result.Aborted)
            {
                ProgressPercent = 100d;
            }
            ProgressText = ProgressPercent.ToString("0.0", CultureInfo.InvariantCulture) + " %";
            CurrentPassText = "Pass " + result.CompletedPasses.ToString(CultureInfo.InvariantCulture)
                + " of " + result.Passes.ToString(CultureInfo.InvariantCulture);
            CurrentPatternText = string.Empty;
            SpeedText = FormatSpeed(result.MegabytesPerSecond);
            ElapsedText = FormatElapsed(result.Elapsed);
            ErrorCountText = result.TotalErrorCount.ToString(CultureInfo.InvariantCulture);
            // For example, 250 mismatches with 100 retained gives "Showing the first 100 of 250
            // mismatches - the rest are not retained."; when the counts are equal, the note is
            // cleared.
            ErrorNote = result.TotalErrorCount > result.Errors.Count
                ? "Showing the first " + result.Errors.Count.ToString(CultureInfo.InvariantCulture)
                    + " of " + result.TotalErrorCount.ToString(CultureInfo.InvariantCulture)
                    + " mismatches - the rest are not retained."
                : string.Empty;

            // An empty ECC note keeps the text from detection.
            string ecc = result.EccNote;
            if (!string.IsNullOrEmpty(ecc))
            {
                EccText = ecc;
            }

            // Precedence is aborted, then mismatches, then cancelled, then passed. A result that
            // is not cancelled, has no mismatches and has Passed false falls to the last branch
            // and is shown as ABORTED.
            if (result.Aborted)
            {
                SetRunState(MemoryTestRunState.Aborted);
                StatusText = BuildStatus(result);
            }
            else if (result.TotalErrorCount > 0)
            {
                // A stopped run that already mismatched is still a FAIL: the user must see it.
                SetRunState(MemoryTestRunState.Failed);
                StatusText = BuildStatus(result);
            }
            else if (result.Cancelled)
            {
                SetRunState(MemoryTestRunState.Stopped);
                StatusText = BuildStatus(result);
            }
            else if (result.Passed)
            {
                SetRunState(MemoryTestRunState.Passed);
                StatusText = BuildStatus(result);
            }
            else
            {
                SetRunState(MemoryTestRunState.Aborted);
                StatusText = "The test did not complete.";
            }
            // HasErrors and HasResult are computed, so they are raised by hand after Errors and
            // _result change.
            OnPropertyChanged(nameof(HasErrors));
            OnPropertyChanged(nameof(HasResult));
            RaiseCommandStates();
        }

        private void SetRunState(MemoryTestRunState state)
        {
            // The RunState setter notifies only RunState; the banner properties and flags below
            // follow from it.
            RunState = state;
            switch (state)
            {
                case MemoryTestRunState.NotStarted:
                    BannerText = "READY";
                    BannerBrush = ReadyBrush;
                    BannerForeground = TextForegroundBrush;
                    break;
                case MemoryTestRunState.Running:
                    BannerText = "RUNNING";
                    BannerBrush = RunningBrush;
                    BannerForeground = OnAccentForegroundBrush;
                    break;
                case MemoryTestRunState.Stopped:
                    BannerText = "STOPPED";
                    BannerBrush = HealthStatusToBrushConverter.WarnBrush;
                    BannerForeground = OnAccentForegroundBrush;
                    break;
                case MemoryTestRunState.Passed:
                    BannerText = "PASS";
                    BannerBrush = HealthStatusToBrushConverter.SuccessBrush;
                    BannerForeground = OnAccentForegroundBrush;
                    break;
                case MemoryTestRunState.Failed:
                    BannerText = "FAIL";
                    BannerBrush = HealthStatusToBrushConverter.DangerBrush;
                    BannerForeground = OnAccentForegroundBrush;
                    break;
                case MemoryTestRunState.Aborted:
                    BannerText = "ABORTED";
                    BannerBrush = HealthStatusToBrushConverter.DangerBrush;
                    BannerForeground = OnAccentForegroundBrush;
                    break;
            }

            // All five flags are raised on every transition, since any of them may have flipped.
            OnPropertyChanged(nameof(IsNotStarted));
            OnPropertyChanged(nameof(IsStopped));
            OnPropertyChanged(nameof(IsPassed));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(IsAborted));
            UpdateEmptyStateText();
            RaiseCommandStates();
        }

        private void UpdateEmptyStateText()
        {
            // Failed has no case and falls to the default, so its empty-state text is empty.
            switch (RunState)
            {
                case MemoryTestRunState.NotStarted:
                    EmptyStateText = "Not run yet - configure the test and press Start.";
                    break;
                case MemoryTestRunState.Running:
                    EmptyStateText = "Testing... mismatches will be listed when the test finishes.";
                    break;
                case MemoryTestRunState.Stopped:
                    EmptyStateText = "No mismatches were recorded before the test stopped.";
                    break;
                case MemoryTestRunState.Passed:
                    EmptyStateText = "No mismatches found.";
                    break;
                case MemoryTestRunState.Aborted:
                    EmptyStateText = "No mismatches were recorded before the test aborted.";
                    break;
                default:
                    EmptyStateText = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// CanStart and HasPatternValidation have no backing fields, so each selection change must
        /// raise them and re-query the commands.
        /// </summary>
        private void UpdatePatternValidation()
        {
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(HasPatternValidation));
            RaiseCommandStates();
        }

        private void SetLastError(SectionError error)
        {
            LastError = error;
        }

        private MemoryTestOptions BuildOptions()
        {
            // Selected patterns keep the order of the Patterns collection, which follows
            // PatternNames.Selectable.
            var selected = new System.Collections.Generic.List<MemoryTestPattern>();
            foreach (PatternOption option in Patterns)
            {
                if (option.IsSelected)
                {
                    selected.Add(option.Pattern);
                }
            }

            // The size is converted in long arithmetic so large values do not overflow int; for
            // example, 4096 MB gives 4,294,967,296 bytes. The thread count equals
            // Environment.ProcessorCount.
            return new MemoryTestOptions
            {
                BufferSizeBytes = BufferSizeMb > 0 ? (long)BufferSizeMb * 1024L * 1024L : 0L,
                Passes = Math.Max(1, Passes),
                Patterns = selected,
                ThreadCount = Environment.ProcessorCount,
                LowPriority = LowPriority
            };
        }

        /// <summary>
        /// Builds the status line from three parts joined by spaces: an outcome sentence chosen
        /// with the same precedence as ApplyResult, a summary of size, threads and completed
        /// passes, and the allocation note when there is one.
        /// </summary>
        private static string BuildStatus(MemoryTestResult result)
        {
            var parts = new System.Collections.Generic.List<string>();

            if (result.Aborted)
            {
                parts.Add(result.AbortReason ?? "The test was aborted.");
            }
            else if (result.TotalErrorCount > 0)
            {
                parts.Add(result.Cancelled
                    ? "The test was stopped before it finished, but mismatches were detected - the memory may be faulty."
                    : "Mismatches were detected - the memory may be faulty.");
            }
            else if (result.Cancelled)
            {
                parts.Add("The test was stopped before it finished.");
            }
            else
            {
                parts.Add("Completed with no mismatches.");
            }

            // For example, 536870912 bytes, 8 threads and 2 passes gives "512 MB allocated, 8
            // thread(s), 2 pass(es) completed."
            parts.Add(FormatMegabytes(result.AllocatedBytes) + " MB allocated, "
                + result.ThreadCount.ToString(CultureInfo.InvariantCulture) + " thread(s), "
                + result.CompletedPasses.ToString(CultureInfo.InvariantCulture) + " pass(es) completed.");

            string allocation = result.AllocationNote;
            if (!string.IsNullOrEmpty(allocation))
            {
                parts.Add(allocation);
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Used when cancellation surfaces as an exception. No result figures are applied, so the
        /// last reported progress stays on screen.
        /// </summary>
        private void ShowStopped(string message)
        {
            _progressFinalized = true;
            SetRunState(MemoryTestRunState.Stopped);
            StatusText = message;
        }

        /// <summary>
        /// A failure to start or to run is shown as ABORTED; FAIL is kept for results with
        /// mismatches.
        /// </summary>
        private void ShowFailure(string message)
        {
            _progressFinalized = true;
            SetRunState(MemoryTestRunState.Aborted);
            StatusText = message;
        }

        private void Export()
        {
            // Exports through the stored result. This check mirrors the command's can-execute
            // condition.
            MemoryTestResult result = _result;
            if (result == null || Errors.Count == 0)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export RAM test errors",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                FileName = "ramtest-errors-" + result.CompletedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv"
            };

            // ShowDialog returns a nullable bool, and both false and null stop here.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                result.ExportErrorsCsv(dialog.FileName);
                // A successful export clears any earlier error.
                LastError = null;
                StatusText = "Exported " + result.Errors.Count.ToString(CultureInfo.InvariantCulture)
                    + " error row(s) to " + dialog.FileName + ".";
            }
            catch (Exception ex)
            {
                // A failed export is recorded, and the banner and status text are left as they
                // were.
                SetLastError(ErrorHandler.Handle("MemoryTest", ex, "The error list could not be exported."));
            }
        }

        private void RaiseCommandStates()
        {
            StartCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            ExportCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The previous source is cancelled before it is disposed, so any work still holding its
        /// token is told to stop.
        /// </summary>
        private CancellationTokenSource ReplaceCancellationSource()
        {
            lock (_gate)
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                return _cts;
            }
        }

        /// <summary>
        /// Read under the lock, so StartAsync's finally sees the value that
        /// ReplaceCancellationSource and Dispose write.
        /// </summary>
        private CancellationTokenSource CurrentCancellationSource()
        {
            lock (_gate)
            {
                return _cts;
            }
        }

        private static string FormatSpeed(double megabytesPerSecond)
        {
            // For example, 1234.56 gives "1234.6 MB/s", with no thousands separator.
            return megabytesPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s";
        }

        /// <summary>
        /// Once the seconds are floored, the "c" format prints no fraction, for example 3725.8 s
        /// gives "01:02:05". A span of a day or more gains a day prefix, such as "1.00:00:05".
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            // Whole seconds, rounded down, shown as HH:MM:SS.
            return TimeSpan.FromSeconds(Math.Floor(elapsed.TotalSeconds)).ToString("c", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For example, 1572864 bytes gives "1.5", and 1048576 bytes gives "1".
        /// </summary>
        private static string FormatMegabytes(long bytes)
        {
            // At most one decimal place.
            return (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns an opaque RGB brush that is frozen before it is returned, so the static fields
        /// can share it.
        /// </summary>
        private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }
    }
}
