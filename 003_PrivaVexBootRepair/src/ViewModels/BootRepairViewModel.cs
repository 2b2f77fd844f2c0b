/*
 * Drives a detect-then-repair workflow for a view bound to its properties and commands.
 * RunDetectionAsync fills Findings and the summary from a detection report, and StartRepairAsync
 * reads that stored report. When the report requires destructive repair, it opens a confirmation
 * that ConfirmRepairAsync can pass only once the typed text matches the phrase; otherwise it
 * repairs at once. Every run replaces one shared CancellationTokenSource under a lock, which
 * cancels whatever run was in flight. Each repair ends by running detection again, and all
 * progress is written to a timestamped, size-capped log.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using PrivaVex.BootRepair.Models;
using PrivaVex.BootRepair.Services;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;

namespace PrivaVex.BootRepair.ViewModels;

/// <summary>
/// ViewModel for the Boot Repair tool.
/// Owns the detect/repair workflow, the destructive-repair confirmation gate and the repair log.
/// </summary>
public sealed class BootRepairViewModel : ViewModelBase, IActivatable, IDisposable
{
    private readonly BootDetectionService _detection;
    private readonly BootRepairService _repair;
    private readonly ObservableCollection<BootFinding> _findings = new();
    /// <summary>
    /// Guards _cts, which Dispose, ReplaceCancellationSource and CurrentCancellationSource all
    /// touch.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds at most MaxLogLines stamped lines, oldest first; LogText is rebuilt from it on every
    /// append.
    /// </summary>
    private readonly System.Collections.Generic.Queue<string> _logLines = new();
    /// <summary>
    /// Last applied detection report; repair reads it, so nothing can be repaired until a detection
    /// has completed.
    /// </summary>
    private BootDetectionReport? _report;

    private string _statusText = "Run detection to inspect this machine's boot configuration.";
    private string _summaryText = "Not detected yet.";
    private string _logText = string.Empty;
    private bool _isBusy;
    /// <summary>
    /// Set while RunRepairAsync runs so that Activate does not start a detection, which would
    /// replace the repair's cancellation source and cancel the repair.
    /// </summary>
    private bool _isRepairing;
    private bool _hasDetected;
    private bool _disposed;
    private bool _showConfirmation;
    private string _confirmationText = string.Empty;
    private SectionError? _error;
    private bool _errorIsDanger;

    public BootRepairViewModel()
        : this(new BootDetectionService(null, null), new BootRepairService(null))
    {
    }

    public BootRepairViewModel(BootDetectionService detection, BootRepairService repair)
    {
        _detection = detection ?? throw new ArgumentNullException(nameof(detection));
        _repair = repair ?? throw new ArgumentNullException(nameof(repair));

        // These predicates are re-evaluated only when RaiseCommandStates raises CanExecuteChanged,
        // or for the confirm command when ConfirmationText changes.
        DetectCommand = new AsyncRelayCommand(RunDetectionAsync, () => !IsBusy);
        RepairCommand = new AsyncRelayCommand(StartRepairAsync, () => HasDetected && !IsBusy);
        ConfirmRepairCommand = new AsyncRelayCommand(ConfirmRepairAsync, () => IsConfirmationValid && !IsBusy);
        CancelConfirmationCommand = new RelayCommand(() => ShowConfirmation = false, null);
        DismissErrorCommand = new RelayCommand(DismissError, null);
    }

    public string Title => "Boot Repair";

    public ObservableCollection<BootFinding> Findings => _findings;

    public AsyncRelayCommand DetectCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }
    public AsyncRelayCommand ConfirmRepairCommand { get; }
    public RelayCommand CancelConfirmationCommand { get; }
    public RelayCommand DismissErrorCommand { get; }

    /// <summary>Read-only disclosure shown in the footer.</summary>
    public string Footnote => "Repairs cover Windows installations visible from this Windows only — " +
                              "WinPE/WinRE recovery media is out of scope.";

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string LogText
    {
        get => _logText;
        private set => SetProperty(ref _logText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanRepair is computed from IsBusy and HasDetected, so both setters raise its change
            // notification.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanRepair));
            }
        }
    }

    public bool HasDetected
    {
        get => _hasDetected;
        private set
        {
            if (SetProperty(ref _hasDetected, value))
            {
                OnPropertyChanged(nameof(CanRepair));
            }
        }
    }

    public bool CanRepair => HasDetected && !IsBusy;

    public bool ShowConfirmation
    {
        get => _showConfirmation;
        private set => SetProperty(ref _showConfirmation, value);
    }

    public string ConfirmationText
    {
        get => _confirmationText;
        set
        {
            if (SetProperty(ref _confirmationText, value))
            {
                OnPropertyChanged(nameof(IsConfirmationValid));
                // Every keystroke in the confirmation box can enable or disable the confirm
                // command.
                ConfirmRepairCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Phrase the operator must type before a destructive ESP rebuild is allowed.</summary>
    public string ConfirmationPhrase => "REBUILD ESP";

    /// <summary>
    /// Surrounding whitespace is trimmed, but the match is ordinal and case-sensitive: " REBUILD
    /// ESP " passes, "rebuild esp" does not.
    /// </summary>
    public bool IsConfirmationValid => string.Equals(
        ConfirmationText?.Trim(), ConfirmationPhrase, StringComparison.Ordinal);

    public SectionError? Error => _error;
    /// <summary>
    /// Requires the error object's own HasError flag; a non-null error with that flag false counts
    /// as no error.
    /// </summary>
    public bool HasError => _error is { HasError: true };
    public bool ErrorIsDanger => _errorIsDanger;
    public string ErrorTitle => _error?.Title ?? string.Empty;
    public string ErrorMessage => _error?.Message ?? string.Empty;
    public string ErrorDetail => _error?.Detail ?? string.Empty;
    public bool HasErrorDetail => !string.IsNullOrWhiteSpace(_error?.Detail);
    public string ErrorTimeText => _error is null
        ? string.Empty
        : "Reported " + _error.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    public void Activate()
    {
        // During a repair, activation is ignored; during a detection it starts a new one, which
        // cancels the earlier detection.
        if (_disposed || _isRepairing)
        {
            return;
        }

        // Exceptions are caught inside RunDetectionAsync, so the discarded task does not fault
        // unobserved.
        _ = RunDetectionAsync();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cancelling so runs resuming after an await see it and return before touching
        // state.
        _disposed = true;
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        // The services are disposed only after any in-flight run has been cancelled.
        _detection.Dispose();
        _repair.Dispose();
    }

    private async Task RunDetectionAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Cancels any earlier detection or repair; this run owns the new source.
        var cts = ReplaceCancellationSource();
        IsBusy = true;
        RaiseCommandStates();
        StatusText = "Detecting boot configuration…";
        AppendLog("Detection started.");

        try
        {
            var progress = new Progress<string>(AppendLog);
            // ConfigureAwait(true) resumes on the captured context, where the observable
            // collection and bound properties are updated.
            var report = await _detection.DetectAsync(progress, cts.Token).ConfigureAwait(true);
            // A superseded or disposed run returns without applying its report; the finally block
            // still runs.
            if (cts.IsCancellationRequested || _disposed)
            {
                return;
            }

            _report = report;
            _findings.Clear();
            foreach (var finding in report.Findings)
            {
                _findings.Add(finding);
            }

            HasDetected = true;
            SummaryText = $"{report.ErrorCount.ToString(CultureInfo.InvariantCulture)} error(s), " +
                          $"{report.WarningCount.ToString(CultureInfo.InvariantCulture)} warning(s), " +
                          $"{report.OkCount.ToString(CultureInfo.InvariantCulture)} ok";
            StatusText = "Detection finished at " + report.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture) +
                         " — " + SummaryText + ".";
            ShowConfirmation = false;
            // Clears any pending confirmation so a phrase typed against an older report cannot
            // confirm a repair of the new one.
            ConfirmationText = string.Empty;
        }
        catch (OperationCanceledException)
        {
            // Cancelled deliberately — leave status to the superseding run.
        }
        catch (Exception ex)
        {
            // ReportError sets the error first, so the log line that follows reads the handled
            // message from ErrorMessage.
            ReportError("Detection failed. See the log for details.", ex, danger: true);
            StatusText = "Detection failed. See the log for details.";
            AppendLog("Detection failed: " + ErrorMessage);
        }
        finally
        {
            // Only the run that still owns the current source clears busy: if detection A is
            // superseded by B, A's finally sees B's source and leaves IsBusy true for B.
            if (ReferenceEquals(CurrentCancellationSource(), cts))
            {
                IsBusy = false;
                RaiseCommandStates();
            }
        }
    }

    private async Task StartRepairAsync()
    {
        var report = _report;
        if (report is null)
        {
            return;
        }

        // This path only opens the confirmation; the repair itself waits for ConfirmRepairAsync.
        if (report.RequiresDestructiveRepair)
        {
            // A corrupt ESP discovered during detection: a GPT rewrite is destructive and must be
            // confirmed by typing the phrase before the repair is allowed to proceed.
            ConfirmationText = string.Empty;
            // The confirm command stays disabled until ConfirmationText matches
            // ConfirmationPhrase.
            ShowConfirmation = true;
            StatusText = "Destructive repair required. Type " + ConfirmationPhrase + " to confirm recreating the EFI System Partition.";
            return;
        }

        await RunRepairAsync(allowDestructive: false).ConfigureAwait(true);
    }

    private async Task ConfirmRepairAsync()
    {
        // The confirm command enables only while the phrase matches, so this call carries the
        // destructive permission.
        ShowConfirmation = false;
        await RunRepairAsync(allowDestructive: true).ConfigureAwait(true);
    }

    private async Task RunRepairAsync(bool allowDestructive)
    {
        var report = _report;
        if (report is null || _disposed)
        {
            return;
        }

        var cts = ReplaceCancellationSource();
        // Set before the first await so Activate cannot start a competing detection while this
        // repair runs.
        _isRepairing = true;
        IsBusy = true;
        RaiseCommandStates();
        StatusText = "Repair running…";
        AppendLog("Repair started (destructive GPT rewrite allowed: " + allowDestructive.ToString(CultureInfo.InvariantCulture) + ").");

        try
        {
            var options = new RepairOptions { AllowDestructiveGptRewrite = allowDestructive };
            var repairReport = await _repair.RepairAsync(report, options, AppendLog, cts.Token).ConfigureAwait(true);
            foreach (var step in repairReport.Steps)
            {
                // Skipped is checked first, so a skipped step is logged as "skip" whatever its
                // Success value.
                var outcome = step.Skipped ? "skip" : (step.Success ? "ok" : "fail");
                AppendLog("[" + outcome + "] " + step.Title + " — " + step.Detail);
            }
            // The status mentions detection because a fresh detection run follows this block.
            StatusText = repairReport.AllSucceeded ? "Repair finished. Re-running detection…" : "Repair finished with errors. Re-running detection…";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Repair cancelled.";
            AppendLog("Repair cancelled.");
        }
        catch (Exception ex)
        {
            ReportError("Repair failed. See the log for details.", ex, danger: true);
            StatusText = "Repair failed. See the log for details.";
            AppendLog("Repair failed: " + ErrorMessage);
        }
        finally
        {
            // Unlike detection, the repair clears busy unconditionally; the detection that follows
            // sets it again.
            _isRepairing = false;
            IsBusy = false;
            RaiseCommandStates();
        }

        // Re-run detection after the repair so the operator sees whether the chain now checks out.
        await RunDetectionAsync().ConfigureAwait(true);
    }

    private void ReportError(string userMessage, Exception exception, bool danger = true)
    {
        // The handled result is stored through SetError, which raises every error-bound property.
        var error = ErrorHandler.Handle("BootRepair", exception, userMessage);
        SetError(error, danger);
    }

    /// <summary>
    /// Raises each dependent property so the bound error panel refreshes as a whole.
    /// </summary>
    private void SetError(SectionError? error, bool danger)
    {
        _error = error;
        _errorIsDanger = danger;
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorIsDanger));
        OnPropertyChanged(nameof(ErrorTitle));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(ErrorDetail));
        OnPropertyChanged(nameof(HasErrorDetail));
        OnPropertyChanged(nameof(ErrorTimeText));
    }

    private void ClearError()
    {
        if (_error is null)
        {
            return;
        }

        // The danger flag is left as it was; SetError overwrites it on the next error.
        _error = null;
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorTitle));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(ErrorDetail));
        OnPropertyChanged(nameof(HasErrorDetail));
        OnPropertyChanged(nameof(ErrorTimeText));
    }

    private void DismissError() => ClearError();

    private void AppendLog(string line)
    {
        // Stamps use local time with seconds, e.g. "14:03:27  Detection started.".
        var stamped = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line;
        _logLines.Enqueue(stamped);
        // Drops the oldest lines first: with 2000 lines queued, the 2001st append removes the
        // first one.
        while (_logLines.Count > MaxLogLines)
        {
            _logLines.Dequeue();
        }

        // The whole text is rebuilt on each append, which is why the line count is capped.
        LogText = string.Join(Environment.NewLine, _logLines);
    }

    private void RaiseCommandStates()
    {
        // Called after every IsBusy change, because the command predicates are not re-queried on
        // their own.
        DetectCommand.RaiseCanExecuteChanged();
        RepairCommand.RaiseCanExecuteChanged();
        ConfirmRepairCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanRepair));
    }

    /// <summary>Cancels any superseded run and hands the new source to the next operation.</summary>
    private CancellationTokenSource ReplaceCancellationSource()
    {
        // The old source is cancelled before disposal, so a run still holding it sees
        // IsCancellationRequested as true.
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            return _cts;
        }
    }

    /// <summary>
    /// Read in a detection run's finally block to tell whether that run has been superseded.
    /// </summary>
    private CancellationTokenSource? CurrentCancellationSource()
    {
        lock (_gate)
        {
            return _cts;
        }
    }

    /// <summary>
    /// Upper bound on the lines kept in _logLines and shown in LogText.
    /// </summary>
    private const int MaxLogLines = 2000;
}
