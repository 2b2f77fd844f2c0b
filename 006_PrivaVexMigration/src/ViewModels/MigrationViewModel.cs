/*
 * Runs a five-step disk migration wizard (source, target, plan, execute, result) as a bindable
 * view model. SetStep moves between steps, and RaiseCommandStates recomputes each step's gate and
 * pushes it to the commands. Disk enumeration, target-rule evaluation and media detection run on
 * the thread pool and resume on the captured context before the observable collections are
 * touched. Picking a source or target, or changing clone mode, discards the plan and preflight
 * through ClearPlan. BuildPlanAsync then rebuilds both. StartAsync passes everything to the
 * executor with a fresh lock-guarded cancellation source and ends on the result step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;
using PrivaVex.Migration.Models;
using PrivaVex.Migration.Services;
using IoPath = System.IO.Path;

namespace PrivaVex.Migration.ViewModels;

/// <summary>
/// Drives the "Migrate to a larger disk" wizard. Owns the disk enumeration, source/target selection,
/// plan building, preflight, confirmation and execution steps. Marshals every long-running call off the dispatcher.
/// </summary>
public sealed class MigrationViewModel : ViewModelBase, IActivatable, IDisposable
{
    /// <summary>
    /// Typed token the operator must enter. IsEraseConfirmed trims the input and compares it
    /// ordinally, so case matters. StartAsync passes the untrimmed typed text, not this constant,
    /// to the executor.
    /// </summary>
    private const string EraseToken = "ERASE";
    /// <summary>
    /// Denominator of StepCounterText. The numerator is the current step's numeric enum value plus
    /// one, so the two must stay in step if wizard steps are added or removed.
    /// </summary>
    private const int StepCount = 5;
    /// <summary>
    /// Upper bound on lines kept in LiveLog. AppendLiveLog drops the oldest lines beyond this count
    /// after every append.
    /// </summary>
    private const int MaxLiveLogLines = 2000;

    /// <summary>
    /// Injected services are never null after construction. The parameterless constructor supplies
    /// default instances, and the other constructor throws ArgumentNullException for any null
    /// argument.
    /// </summary>
    private readonly DiskLayoutReader _reader;
    private readonly MigrationExecutor _executor;
    private readonly PreflightValidator _preflightValidator;
    /// <summary>
    /// Lock object that serialises access to _cts between Cancel, Dispose and
    /// ReplaceCancellationSource, so a cancel request cannot hit a source that is being swapped or
    /// disposed.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Cancellation source for the current or most recent run. It is replaced at each start and
    /// nulled only by Dispose, so Cancel checks both null and IsCancellationRequested.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private bool _disksLoading;
    private bool _running;
    private bool _preflightRunning;
    /// <summary>
    /// Set before the resolution call in ToolkitInstallDiskNumber, so the lookup happens at most
    /// once per instance even when it throws.
    /// </summary>
    private bool _toolkitInstallDiskResolved;
    /// <summary>
    /// Cached result of the install-disk lookup. Null means either no disk was reported or the
    /// lookup failed; the two cases are not distinguished.
    /// </summary>
    private int? _toolkitInstallDiskNumber;

    private MigrationWizardStep _step = MigrationWizardStep.Source;
    private DiskListItem? _selectedSourceDisk;
    private TargetDiskItem? _selectedTargetDisk;
    private string _eraseConfirmation = string.Empty;
    private MigrationCloneMode _cloneMode = MigrationCloneMode.GrowWindowsToFill;
    private MigrationCopyMode _copyMode = MigrationCopyMode.UsedSpaceOnly;
    /// <summary>
    /// Media kind per candidate disk, keyed by disk number. BuildTargetDisksAsync fills it,
    /// RestoreSelection clears it, and AlignmentWordingApplies reads it to decide whether the SSD
    /// alignment note applies.
    /// </summary>
    private readonly Dictionary<int, DiskMediaKind> _targetMediaKinds = new();

    private string _statusText = "Select the disk that currently holds Windows, then continue.";
    private string _diskErrorText = string.Empty;

    private string _planRefusalText = string.Empty;
    private string _planSummaryText = string.Empty;
    private string _diskpartScript = string.Empty;
    /// <summary>
    /// Last plan built for the current selection. It can hold a refused plan (IsSuccess false), so
    /// callers that need a usable plan go through HasPlan rather than a null check.
    /// </summary>
    private MigrationPlan? _plan;

    private string _preflightSummaryText = string.Empty;
    /// <summary>
    /// Latest preflight result. ClearPlan resets it to null, and so does a preflight that throws.
    /// PreflightCanProceed and the Next and Start gates read it.
    /// </summary>
    private PreflightResult? _preflight;

    private double _overallPercent;
    private double _currentPartPercent;
    private string _phaseText = string.Empty;
    private string _throughputText = "-";
    private string _etaText = "-";
    private string _bytesText = string.Empty;
    private string _partitionText = string.Empty;
    private string _liveLog = string.Empty;
    private string _lastLoggedMessage = string.Empty;

    private string _resultStatusText = string.Empty;
    private string _resultTargetStateText = string.Empty;
    private string _resultVerificationText = string.Empty;
    private string _resultBootText = string.Empty;
    private string _resultLogPathText = string.Empty;
    private string _resultFailureText = string.Empty;
    private bool _hasRebootNowGuidance;
    private string _resultDataCopiedText = string.Empty;
    private string _resultElapsedText = string.Empty;
    /// <summary>
    /// Local start time of the current run. ResetProgress sets it to null; ApplyRunSummary then
    /// reports zero elapsed time.
    /// </summary>
    private DateTime? _runStartedAt;
    /// <summary>
    /// Byte figures from the most recent progress report with a non-zero total. They survive later
    /// phases that report zero bytes, so the result tile shows what the copy phase reached.
    /// </summary>
    private long _bytesCopied;
    private long _totalBytes;

    private SectionError? _error;
    /// <summary>
    /// Whether the current error panel uses danger styling. Plan-script and target-evaluation
    /// failures pass false; most other reports default to true.
    /// </summary>
    private bool _errorIsDanger;

    /// <summary>Creates the view model wired with the default reader, executor and preflight validator.</summary>
    public MigrationViewModel()
        : this(new DiskLayoutReader(), new MigrationExecutor(), new PreflightValidator())
    {
    }

    /// <summary>Creates the view model with explicit services (for testing and reuse).</summary>
    public MigrationViewModel(DiskLayoutReader reader, MigrationExecutor executor, PreflightValidator preflightValidator)
    {
        // Each service is checked separately, so the exception's parameter name identifies which
        // argument was null.
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _preflightValidator = preflightValidator ?? throw new ArgumentNullException(nameof(preflightValidator));

        // Predicates are evaluated only when the commands raise CanExecuteChanged. Every state
        // change that affects them must end in RaiseCommandStates, or the buttons stay stale.
        RefreshDisksCommand = new AsyncRelayCommand(LoadDisksAsync);
        BackCommand = new RelayCommand(GoBack, () => CanGoBack);
        NextCommand = new AsyncRelayCommand(GoNextAsync, () => CanGoNext);
        StartCommand = new AsyncRelayCommand(StartAsync, () => CanStart);
        CancelCommand = new RelayCommand(Cancel, () => _running);
        StartOverCommand = new RelayCommand(StartOver);
        // Retry is blocked while a run or another preflight is active, and requires a usable plan.
        // A refused plan leaves the button disabled.
        RetryPreflightCommand = new AsyncRelayCommand(RunPreflightAsync, () => !_running && !_preflightRunning && HasPlan);
        DismissErrorCommand = new RelayCommand(DismissError);
        RebootNowCommand = new RelayCommand(ShowRebootNowGuidance);
    }

    #region Header

    /// <inheritdoc/>
    public string Title => "Migration";

    /// <inheritdoc/>
    public string Subtitle => "Clone Windows onto an equal or larger disk. Everything is read-only until you press Start.";

    /// <inheritdoc/>
    public string Footnote => "Only the target disk is written to. Keep the machine powered on while a migration runs.";

    #endregion

    #region Commands

    /// <summary>Refreshes the physical-disk list.</summary>
    public AsyncRelayCommand RefreshDisksCommand { get; }

    /// <summary>Moves to the previous wizard step.</summary>
    public RelayCommand BackCommand { get; }

    /// <summary>Moves to the next wizard step (also builds the plan and runs preflight when applicable).</summary>
    public AsyncRelayCommand NextCommand { get; }

    /// <summary>Starts the migration (only the final confirmation arms it).</summary>
    public AsyncRelayCommand StartCommand { get; }

    /// <summary>Requests cancellation of a running migration.</summary>
    public RelayCommand CancelCommand { get; }

    /// <summary>Resets the wizard back to the first step.</summary>
    public RelayCommand StartOverCommand { get; }

    /// <summary>Re-runs the preflight checks on the current target.</summary>
    public AsyncRelayCommand RetryPreflightCommand { get; }

    /// <summary>Dismisses the current structured diagnostics error panel.</summary>
    public RelayCommand DismissErrorCommand { get; }

    /// <summary>Surfaces guidance for restarting explicitly from the Start menu.</summary>
    public RelayCommand RebootNowCommand { get; }

    #endregion

    #region Wizard state

    /// <summary>Gets the current wizard step.</summary>
    public MigrationWizardStep CurrentStep => _step;

    /// <summary>Gets a value indicating whether the Source step is showing.</summary>
    public bool IsSourceStep => _step == MigrationWizardStep.Source;

    /// <summary>Gets a value indicating whether the Target step is showing.</summary>
    public bool IsTargetStep => _step == MigrationWizardStep.Target;

    /// <summary>Gets a value indicating whether the Plan (review + preflight) step is showing.</summary>
    public bool IsPlanStep => _step == MigrationWizardStep.Plan;

    /// <summary>Gets a value indicating whether the Execute (apply + run) step is showing.</summary>
    public bool IsExecuteStep => _step == MigrationWizardStep.Execute;

    /// <summary>Gets a value indicating whether the Result step is showing.</summary>
    public bool IsDoneStep => _step == MigrationWizardStep.Done;

    /// <summary>Gets the wizard-header step counter text (e.g. "Step 1 of 5").</summary>
    public string StepCounterText =>
        $"Step {((int)_step) + 1} of {StepCount}";

    /// <summary>Gets the wizard-header step title (describes the current step, not the last result).</summary>
    public string StepTitle => _step switch
    {
        MigrationWizardStep.Source => "Source: the Windows disk",
        MigrationWizardStep.Target => "Choose the target disk",
        MigrationWizardStep.Plan => "Layout & plan",
        MigrationWizardStep.Execute => "Apply & run",
        _ => "Result",
    };

    /// <summary>Gets the error or hint message for the current step.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    #endregion

    #region Step 1 — Source

    /// <summary>Gets the enumerated physical disks.</summary>
    public ObservableCollection<DiskListItem> Disks { get; } = new();

    /// <summary>Gets a value indicating whether the read-only disk enumeration is running.</summary>
    public bool IsLoadingDisks
    {
        get => _disksLoading;
        private set => SetProperty(ref _disksLoading, value);
    }

    /// <summary>Gets the disk-enumeration error text (empty when there is none).</summary>
    public string DiskErrorText
    {
        get => _diskErrorText;
        private set
        {
            // HasDiskError is derived from the same field, so it is raised only when the text
            // actually changed.
            if (SetProperty(ref _diskErrorText, value))
                OnPropertyChanged(nameof(HasDiskError));
        }
    }

    /// <summary>Gets a value indicating whether <see cref="DiskErrorText"/> has content.</summary>
    public bool HasDiskError => !string.IsNullOrEmpty(_diskErrorText);

    /// <summary>Gets a value indicating whether any disk was enumerated.</summary>
    public bool HasDisks => Disks.Count > 0;

    /// <summary>Gets or sets the selected source disk.</summary>
    public DiskListItem? SelectedSourceDisk
    {
        get => _selectedSourceDisk;
        set
        {
            // Changing the source invalidates everything downstream. The target is cleared through
            // the field, not the setter, so the target setter's own ClearPlan does not run a
            // second time; the candidate list is emptied until GoNextAsync rebuilds it from the
            // Source step.
            if (!SetProperty(ref _selectedSourceDisk, value))
                return;

            // The candidate list excludes the source disk and its refusals are evaluated against
            // it, so a target picked for the old source cannot be kept.
            _selectedTargetDisk = null;
            OnPropertyChanged(nameof(SelectedTargetDisk));
            OnPropertyChanged(nameof(HasSourceRefusal));
            OnPropertyChanged(nameof(SourceRefusalText));
            OnPropertyChanged(nameof(SourceBootLine));
            OnPropertyChanged(nameof(HasTargetRefusal));
            OnPropertyChanged(nameof(TargetRefusalText));
            TargetDisks.Clear();
            ClearPlan();
            RaiseCommandStates();
        }
    }

    /// <summary>Gets a value indicating whether the selected disk is refused as a migration source (no Windows installation).</summary>
    public bool HasSourceRefusal => SelectedSourceDisk is { Layout.HasWindowsInstallation: false };

    /// <summary>Gets the refusal text for an unusable source.</summary>
    public string SourceRefusalText =>
        !HasSourceRefusal ? string.Empty :
        "The selected disk does not contain a Windows installation. Migration copies the Windows disk only; select the disk that holds Windows.";

    /// <summary>Gets a one-line summary of the selected source's system and boot partitions.</summary>
    public string SourceBootLine
    {
        get
        {
            // Returns empty when no source is selected or the source has no partitions. Otherwise
            // there is always a system partition to describe, because of the fallback to the first
            // partition.
            var layout = _selectedSourceDisk?.Layout;
            if (layout is null || layout.Partitions.Count == 0)
                return string.Empty;

            // The system partition is the first ESP. When there is none, such as a disk with no
            // ESP, it falls back to the first listed partition, whatever its kind.
            var system = layout.Partitions.FirstOrDefault(p => p.Kind == PartitionKind.Esp) ?? layout.Partitions[0];
            var systemText = "System partition: P" + system.PartitionNumber.ToString(CultureInfo.InvariantCulture) + " " + system.Kind + " (" + DiskLayout.FormatBytes(system.SizeBytes) + ")";

            // The boot partition is the first one flagged bootable. Failing that, it is the first
            // Windows-kind partition. If neither exists, the line says the boot partition was not
            // detected.
            var boot = layout.Partitions.FirstOrDefault(p => p.IsBootable) ?? layout.Partitions.FirstOrDefault(p => p.Kind == PartitionKind.Windows);
            if (boot is not null)
                return systemText + "  -  Boot partition: P" + boot.PartitionNumber.ToString(CultureInfo.InvariantCulture) + " " + boot.Kind + " (" + DiskLayout.FormatBytes(boot.SizeBytes) + ").";

            return systemText + "  -  Boot partition: not detected.";
        }
    }

    #endregion

    #region Step 2 — Target

    /// <summary>Gets the candidate target disks (every disk except the selected source).</summary>
    public ObservableCollection<TargetDiskItem> TargetDisks { get; } = new();

    /// <summary>Gets or sets the selected target disk.</summary>
    public TargetDiskItem? SelectedTargetDisk
    {
        get => _selectedTargetDisk;
        set
        {
            // A different target makes any existing plan and preflight meaningless, so both are
            // discarded. Nothing is rebuilt until the wizard moves to the Plan step or the clone
            // mode changes.
            if (!SetProperty(ref _selectedTargetDisk, value))
                return;

            OnPropertyChanged(nameof(HasTargetRefusal));
            OnPropertyChanged(nameof(TargetRefusalText));
            ClearPlan();
            RaiseCommandStates();
        }
    }

    /// <summary>Gets a value indicating whether the selected target is refused by a safety rule.</summary>
    public bool HasTargetRefusal
    {
        get
        {
            var target = _selectedTargetDisk;
            // A null target is not reported as refused. The Next gate instead relies on
            // IsAcceptable, which also rejects a missing target.
            return target is not null && target.IsRefused;
        }
    }

    /// <summary>Gets the combined refusal message for the selected target.</summary>
    public string TargetRefusalText
    {
        get
        {
            var target = _selectedTargetDisk;
            // All refusal messages from the target rules are shown together, one per line, in the
            // order the rules produced them.
            return target is null || !target.IsRefused
                ? string.Empty
                : string.Join(Environment.NewLine, target.RefusalMessages);
        }
    }

    /// <summary>Gets or sets the typed confirmation token (must equal "ERASE" to proceed).</summary>
    public string EraseConfirmation
    {
        get => _eraseConfirmation;
        set
        {
            // Each keystroke re-evaluates the gates, because the Target, Plan and Execute steps
            // all require a confirmed token.
            if (!SetProperty(ref _eraseConfirmation, value))
                return;

            OnPropertyChanged(nameof(IsEraseConfirmed));
            RaiseCommandStates();
        }
    }

    /// <summary>Gets a value indicating whether the operator typed the required erase token.</summary>
    public bool IsEraseConfirmed => string.Equals(_eraseConfirmation?.Trim(), EraseToken, StringComparison.Ordinal);

    /// <summary>Gets the erase token the operator must type (for the prompt text).</summary>
    public string EraseTokenText => EraseToken;

    #endregion

    #region Step 3 — Plan

    /// <summary>Gets the layout mode.</summary>
    public MigrationCloneMode CloneMode => _cloneMode;

    /// <summary>Gets or sets a value indicating whether Grow-Windows-to-Fill mode is selected.</summary>
    public bool GrowWindowsToFillSelected
    {
        // Radio-button binding pattern: only a true value acts. A false write, from the other
        // option being chosen, is ignored, because that option's own setter already switched the
        // mode.
        get => _cloneMode == MigrationCloneMode.GrowWindowsToFill;
        set
        {
            if (value)
                SetCloneMode(MigrationCloneMode.GrowWindowsToFill);
        }
    }

    /// <summary>Gets or sets a value indicating whether Match-Source-Layout mode is selected.</summary>
    public bool MatchSourceLayoutSelected
    {
        get => _cloneMode == MigrationCloneMode.MatchSourceLayout;
        set
        {
            if (value)
                SetCloneMode(MigrationCloneMode.MatchSourceLayout);
        }
    }

    /// <summary>Gets the explanation of the current layout mode.</summary>
    public string CloneModeSummaryText => _cloneMode switch
    {
        MigrationCloneMode.GrowWindowsToFill =>
            "Grow Windows to fill the target: the Windows partition absorbs the leftover space after the copy (a single extend).",
        _ =>
            "Match the source layout: every partition keeps its source size and the leftover space is left unallocated.",
    };

    /// <summary>Gets the copy mode.</summary>
    public MigrationCopyMode CopyMode => _copyMode;

    /// <summary>Gets or sets a value indicating whether the used-space copy method is selected.</summary>
    public bool UsedSpaceOnlySelected
    {
        // Same radio pattern as the clone-mode pair. SetCopyMode may still reject a
        // sector-by-sector request when the current plan does not support it.
        get => _copyMode == MigrationCopyMode.UsedSpaceOnly;
        set
        {
            if (value)
                SetCopyMode(MigrationCopyMode.UsedSpaceOnly);
        }
    }

    /// <summary>Gets or sets a value indicating whether the sector-by-sector copy method is selected.</summary>
    public bool SectorBySectorSelected
    {
        get => _copyMode == MigrationCopyMode.SectorBySector;
        set
        {
            if (value)
                SetCopyMode(MigrationCopyMode.SectorBySector);
        }
    }

    /// <summary>Gets a value indicating whether sector-by-sector copy is supported by the current plan.</summary>
    public bool IsSectorBySectorSupported => _plan is null || _plan.SupportsSectorBySector;

    /// <summary>Gets the explanation of the current copy method.</summary>
    public string CopyModeNoteText => _copyMode == MigrationCopyMode.SectorBySector
        ? "Every sector of each partition extent is copied, used or not. Slower and exact."
        : "Only the used data of each partition is copied (with VSS). Faster; the target's free space is not written.";

    /// <summary>Gets a value indicating whether the alignment note applies: a usable plan whose chosen target is 4Kn native or an SSD.</summary>
    public bool HasAlignmentNote => HasPlan && AlignmentWordingApplies;

    /// <summary>Gets the 1 MB alignment note (recommended for SSDs and 512e/4Kn drives), with 4Kn called out. Empty when the note does not apply.</summary>
    public string AlignmentNoteText
    {
        get
        {
            // Empty unless the selected target has a layout and the alignment wording applies. Two
            // messages follow: one for 4Kn native targets and one for SSDs.
            var layout = _selectedTargetDisk?.Disk.Layout;
            if (layout is null || !AlignmentWordingApplies)
                return string.Empty;

            // 4Kn takes precedence over the SSD text. A 4Kn SSD gets only this message, which also
            // reports the logical sector size.
            if (layout.Is4KNative)
                return
                    "Alignment: the target reports "
                    + layout.SectorSize.ToString(CultureInfo.InvariantCulture)
                    + "-byte native (4Kn) logical sectors. A raw clone requires a 512-byte or 512e target, so this target is refused. Every partition is aligned to 1 MB.";

            return
                "Alignment: every partition is aligned to 1 MB, the recommended alignment for SSDs and for 512e/4Kn drives. "
                + "The target is an SSD (media type detected). Alignment matters because an SSD writes in whole flash pages (4 KB or larger): "
                + "an unaligned partition forces every write to span two pages, so the drive must read-modify-write each one, which slows writes and adds avoidable wear.";
        }
    }

    #endregion

    /// <summary>
    /// Decides whether an alignment note is relevant to the chosen target. A 4Kn target always
    /// qualifies. Otherwise the media kind recorded during candidate evaluation must be Ssd, so a
    /// disk whose media could not be resolved, or that fell back to Unknown after an evaluation
    /// error, never shows the SSD note.
    /// </summary>
    private bool AlignmentWordingApplies
    {
        get
        {
            var target = _selectedTargetDisk;
            if (target is null)
                return false;

            if (target.Disk.Layout.Is4KNative)
                return true;

            return _targetMediaKinds.TryGetValue(target.Disk.Layout.Number, out var media) && media == DiskMediaKind.Ssd;
        }
    }

    /// <summary>Gets a value indicating whether a usable plan was built.</summary>
    public bool HasPlan
    {
        // True only for a plan that was built and accepted by the planner. A refused plan or a
        // cleared one both yield false.
        get => _plan is not null && _plan.IsSuccess;
    }

    /// <summary>Gets the plan refusal reason (empty when fine).</summary>
    public string PlanRefusalText
    {
        get => _planRefusalText;
        private set
        {
            if (SetProperty(ref _planRefusalText, value))
                OnPropertyChanged(nameof(HasPlanRefusal));
        }
    }

    /// <summary>Gets a value indicating whether <see cref="PlanRefusalText"/> has content.</summary>
    public bool HasPlanRefusal => !string.IsNullOrEmpty(_planRefusalText);

    /// <summary>Gets the plan summary line.</summary>
    public string PlanSummaryText
    {
        get => _planSummaryText;
        private set => SetProperty(ref _planSummaryText, value);
    }

    /// <summary>Gets the diskpart layout-script preview.</summary>
    public string DiskpartScript
    {
        get => _diskpartScript;
        private set => SetProperty(ref _diskpartScript, value);
    }

    /// <summary>Gets a value indicating whether preflight is running.</summary>
    public bool IsPreflightRunning
    {
        get => _preflightRunning;
        private set
        {
            // RetryPreflightCommand depends on this flag, so the command states are re-raised
            // whenever it flips.
            if (SetProperty(ref _preflightRunning, value))
                RaiseCommandStates();
        }
    }

    /// <summary>Gets the preflight summary line.</summary>
    public string PreflightSummaryText
    {
        get => _preflightSummaryText;
        private set => SetProperty(ref _preflightSummaryText, value);
    }

    /// <summary>Gets a value indicating whether preflight allows the migration to proceed.</summary>
    public bool PreflightCanProceed => _preflight is { CanProceed: true };

    /// <summary>Gets a value indicating whether a preflight result is available.</summary>
    public bool HasPreflightResult => _preflight is not null;

    /// <summary>Gets the read-only source partition map rows.</summary>
    public ObservableCollection<PartitionMapRow> SourceMap { get; } = new();

    /// <summary>Gets the planned target partition map rows.</summary>
    public ObservableCollection<PartitionMapRow> TargetMap { get; } = new();

    /// <summary>Gets the plan warnings.</summary>
    public ObservableCollection<string> PlanWarnings { get; } = new();

    /// <summary>Gets the preflight check lines.</summary>
    public ObservableCollection<string> PreflightChecks { get; } = new();

    /// <summary>Gets the preflight warnings.</summary>
    public ObservableCollection<string> PreflightWarnings { get; } = new();

    /// <summary>Gets the preflight lock findings.</summary>
    public ObservableCollection<string> PreflightLocks { get; } = new();

    #region Step 4 — Execute

    /// <summary>Gets a value indicating whether a migration is in progress.</summary>
    public bool IsRunning
    {
        get => _running;
        private set
        {
            // Starting or ending a run switches the execute step between its idle and running
            // views and changes nearly every gate, so all of them are re-raised.
            if (SetProperty(ref _running, value))
            {
                OnPropertyChanged(nameof(ShowExecuteIdle));
                OnPropertyChanged(nameof(ShowExecuteRunning));
                RaiseCommandStates();
            }
        }
    }

    /// <summary>Gets a value indicating whether the execute step shows the idle (pre-run) view.</summary>
    public bool ShowExecuteIdle => IsExecuteStep && !_running;

    /// <summary>Gets a value indicating whether the execute step shows the running (progress) view.</summary>
    public bool ShowExecuteRunning => IsExecuteStep && _running;

    /// <summary>Gets the inline reboot note shown on the execute step.</summary>
    public string ExecuteRebootNote =>
        "A reboot may be required before the firmware can boot from the new disk. Until then the current disk keeps working, and the source disk is never modified.";

    /// <summary>Gets a value indicating whether the wizard can move back a step.</summary>
    public bool CanGoBack =>
        !_running && (_step is MigrationWizardStep.Target or MigrationWizardStep.Plan or MigrationWizardStep.Execute);

    /// <summary>Gets a value indicating whether the wizard can move to the next step.</summary>
    public bool CanGoNext => _step switch
    {
        MigrationWizardStep.Source => _selectedSourceDisk is { Layout.HasWindowsInstallation: true },
        MigrationWizardStep.Target => _selectedTargetDisk is { IsAcceptable: true } && IsEraseConfirmed,
        MigrationWizardStep.Plan => HasPlan && PreflightCanProceed && IsEraseConfirmed,
        _ => false,
    };

    /// <summary>Gets a value indicating whether the migration can be started.</summary>
    public bool CanStart =>
        _step == MigrationWizardStep.Execute && !_running && HasPlan && PreflightCanProceed && IsEraseConfirmed
        && (_copyMode != MigrationCopyMode.SectorBySector || IsSectorBySectorSupported);

    /// <summary>Gets the combined progress percentage.</summary>
    public double OverallPercent
    {
        get => _overallPercent;
        private set => SetProperty(ref _overallPercent, value);
    }

    /// <summary>Gets the current partition progress percentage.</summary>
    public double CurrentPartPercent
    {
        get => _currentPartPercent;
        private set => SetProperty(ref _currentPartPercent, value);
    }

    /// <summary>Gets the current phase display name.</summary>
    public string PhaseText
    {
        get => _phaseText;
        private set => SetProperty(ref _phaseText, value);
    }

    /// <summary>Gets the throughput display text.</summary>
    public string ThroughputText
    {
        get => _throughputText;
        private set => SetProperty(ref _throughputText, value);
    }

    /// <summary>Gets the ETA display text.</summary>
    public string EtaText
    {
        get => _etaText;
        private set => SetProperty(ref _etaText, value);
    }

    /// <summary>Gets the bytes copied display text.</summary>
    public string BytesText
    {
        get => _bytesText;
        private set => SetProperty(ref _bytesText, value);
    }

    /// <summary>Gets the current partition display text.</summary>
    public string PartitionText
    {
        get => _partitionText;
        private set => SetProperty(ref _partitionText, value);
    }

    /// <summary>Gets the live log text (newest lines appended; capped at <see cref="MaxLiveLogLines"/>).</summary>
    public string LiveLog
    {
        get => _liveLog;
        private set => SetProperty(ref _liveLog, value);
    }

    #endregion

    #region Step 5 — Result

    /// <summary>Gets the result status line ("Completed" / "Cancelled" / "Failed").</summary>
    public string ResultStatusText
    {
        get => _resultStatusText;
        private set => SetProperty(ref _resultStatusText, value);
    }

    /// <summary>Gets the target-state description (bootable / partial).</summary>
    public string ResultTargetStateText
    {
        get => _resultTargetStateText;
        private set => SetProperty(ref _resultTargetStateText, value);
    }

    /// <summary>
    /// Gets the data-copied tile text, e.g. "Data copied: 11.4 GB of 58.0 GB" (placeholder until execution reports bytes).
    /// </summary>
    public string ResultDataCopiedText
    {
        get => _resultDataCopiedText;
        private set => SetProperty(ref _resultDataCopiedText, value);
    }

    /// <summary>
    /// Gets the time-elapsed tile text, e.g. "Time elapsed: 00:19:16" (placeholder until execution reports timings).
    /// </summary>
    public string ResultElapsedText
    {
        get => _resultElapsedText;
        private set => SetProperty(ref _resultElapsedText, value);
    }

    /// <summary>
    /// Gets the source-unchanged tile text. The source disk is never modified by this tool (a locked invariant), so this is a constant result tile.
    /// </summary>
    public string ResultSourceUnchangedText => "The source disk was not modified and remains bootable.";

    /// <summary>
    /// Gets the firmware boot-order guidance text: this tool never writes to firmware, so boot order is a manual step.
    /// </summary>
    public string BootOrderGuidanceText =>
        "Set the new disk first in the firmware boot order: restart the machine, enter firmware setup (usually F2, F10 or Del), open the boot order, and move the new disk to the top. This tool never changes the firmware boot order for you.";

    /// <summary>Gets a value indicating whether the optional Restart now guidance card should be shown.</summary>
    public bool HasRebootNowGuidance => _hasRebootNowGuidance;

    /// <summary>Gets the manual restart guidance shown after the user chooses to use Windows restart.</summary>
    public string RebootNowGuidanceText =>
        "Manual step: save any open work, then restart Windows from the Start menu. This tool does not restart the machine and does not change the firmware boot order. During the restart, enter firmware setup (usually F2, F10 or Del) and set the new disk first in the boot order.";

    /// <summary>Gets the verification summary line.</summary>
    public string ResultVerificationText
    {
        get => _resultVerificationText;
        private set => SetProperty(ref _resultVerificationText, value);
    }

    /// <summary>Gets the boot findings summary line.</summary>
    public string ResultBootText
    {
        get => _resultBootText;
        private set => SetProperty(ref _resultBootText, value);
    }

    /// <summary>Gets the run-log path line.</summary>
    public string ResultLogPathText
    {
        get => _resultLogPathText;
        private set => SetProperty(ref _resultLogPathText, value);
    }

    /// <summary>Gets the failure or refusal reason (empty on success).</summary>
    public string ResultFailureText
    {
        get => _resultFailureText;
        private set
        {
            if (SetProperty(ref _resultFailureText, value))
                OnPropertyChanged(nameof(HasResultFailure));
        }
    }

    /// <summary>Gets a value indicating whether <see cref="ResultFailureText"/> has content.</summary>
    public bool HasResultFailure => !string.IsNullOrEmpty(_resultFailureText);

    /// <summary>Gets the result warnings.</summary>
    public ObservableCollection<string> ResultWarnings { get; } = new();

    #endregion

    #region Structured diagnostics

    /// <summary>Gets the current structured error, if any.</summary>
    public SectionError? Error => _error;

    /// <summary>Gets a value indicating whether a structured error is currently displayed.</summary>
    public bool HasError => _error is { HasError: true };

    /// <summary>Gets a value indicating whether the current error has danger styling.</summary>
    public bool ErrorIsDanger => _errorIsDanger;

    /// <summary>Gets the current error's user-facing title.</summary>
    public string ErrorTitle => _error?.Title ?? string.Empty;

    /// <summary>Gets the current error's user-facing message.</summary>
    public string ErrorMessage => _error?.Message ?? string.Empty;

    /// <summary>Gets the current error's technical detail (empty when none is available).</summary>
    public string ErrorDetail => _error?.Detail ?? string.Empty;

    /// <summary>Gets a value indicating whether technical diagnostics are available to display.</summary>
    public bool HasErrorDetail => !string.IsNullOrWhiteSpace(_error?.Detail);

    /// <summary>Gets the current error's timestamp display text.</summary>
    public string ErrorTimeText => _error is { } error
        ? "Reported " + error.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
        : string.Empty;

    #endregion

    /// <inheritdoc/>
    public void Activate()
    {
        // A disposed instance or an active run skips enumeration. Reloading during a run would
        // replace the disk list and reset the selection that the run depends on.
        if (_disposed || _running)
            return;

        // Disk enumeration is the cheap read-only part; it runs every time the page is selected.
        _ = LoadDisksAsync();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before cancelling, so continuations awaiting the executor or enumeration
        // see _disposed on resume and return early.
        _disposed = true;
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Enumerates physical disks and rebuilds Disks. Afterwards it restores a source selection or
    /// reports an error. Only the listed IO, access, invalid-operation and not-supported exceptions
    /// are caught and shown; the loading flag and command states are reset in every case.
    /// </summary>
    private async Task LoadDisksAsync()
    {
        if (_disposed || _running)
            return;

        IsLoadingDisks = true;
        DiskErrorText = string.Empty;

        try
        {
            // Captured before the list is rebuilt so the same physical disk can be reselected by
            // number after the refresh.
            var previousSource = _selectedSourceDisk?.Layout.Number;
            // Enumeration runs on the thread pool. ConfigureAwait(true) returns to the captured
            // context, which is needed because Disks is a bound ObservableCollection mutated right
            // after.
            var layouts = await Task.Run(() => _reader.EnumerateDisks()).ConfigureAwait(true);
            // The instance may have been disposed while enumeration ran. Returning here leaves the
            // old list untouched; the finally block still clears the loading flag.
            if (_disposed)
                return;

            Disks.Clear();
            foreach (var layout in layouts)
                Disks.Add(new DiskListItem(layout));
            OnPropertyChanged(nameof(HasDisks));

            // An empty result is treated as an error, not an empty state. The earlier selection
            // and plan are left as they were, while Disks is now empty.
            if (Disks.Count == 0)
            {
                DiskErrorText = "No physical disks could be read. The migration requires a readable source disk.";
                SetError(ErrorHandler.Handle("Migration", DiskErrorText), true);
                StatusText = DiskErrorText;
                RaiseCommandStates();
                return;
            }

            // Runs only when at least one disk exists, which RestoreSelection's last-resort
            // indexing into Disks relies on.
            RestoreSelection(previousSource);
            StatusText = Disks.Count.ToString(CultureInfo.InvariantCulture) + " physical disk(s) found.";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            ReportError("The disk list could not be read.", ex);
            // Reads ErrorMessage after ReportError has stored the new error, so the inline disk
            // error shows the handler's user-facing message rather than the raw exception text.
            DiskErrorText = ErrorMessage;
            StatusText = DiskErrorText;
        }
        finally
        {
            IsLoadingDisks = false;
            RaiseCommandStates();
        }
    }

    private void RestoreSelection(int? previousSource)
    {
        // Fallback chain: the previous source if it still holds Windows, then the first disk with
        // Windows, then the system disk, then the first disk. For example, if the previous source
        // 1 no longer shows Windows but disk 0 does, disk 0 is selected.
        var source = (previousSource.HasValue
                ? Disks.FirstOrDefault(d => d.Layout.Number == previousSource.Value && d.Layout.HasWindowsInstallation)
                : null)
            ?? Disks.FirstOrDefault(d => d.Layout.HasWindowsInstallation)
            ?? Disks.FirstOrDefault(d => d.IsSystemDisk)
            ?? Disks[0];

        // Assigns the fields directly to skip the setters' side effects and raise the
        // notifications once here. Target candidates and media kinds are dropped because they were
        // derived from the old list.
        _selectedSourceDisk = source;
        _selectedTargetDisk = null;
        TargetDisks.Clear();
        _targetMediaKinds.Clear();

        OnPropertyChanged(nameof(SelectedSourceDisk));
        OnPropertyChanged(nameof(SelectedTargetDisk));
        OnPropertyChanged(nameof(HasSourceRefusal));
        OnPropertyChanged(nameof(SourceRefusalText));
        OnPropertyChanged(nameof(SourceBootLine));
        OnPropertyChanged(nameof(HasTargetRefusal));
        OnPropertyChanged(nameof(TargetRefusalText));
        ClearPlan();
    }

    /// <summary>
    /// Rebuilds the target candidate list for the current source: every other disk, each with its
    /// rule refusals and media kind. The alignment properties are raised before and after, because
    /// clearing the media map can change them.
    /// </summary>
    private async Task BuildTargetDisksAsync()
    {
        TargetDisks.Clear();
        _targetMediaKinds.Clear();
        OnPropertyChanged(nameof(HasAlignmentNote));
        OnPropertyChanged(nameof(AlignmentNoteText));
        if (_selectedSourceDisk is null)
            return;

        // Read on the calling thread before Task.Run, so the lazy one-time lookup never runs on a
        // pool thread.
        var installDisk = ToolkitInstallDiskNumber;
        var source = _selectedSourceDisk.Layout;
        // Materialised into a list so the background work does not enumerate the bound Disks
        // collection while the UI might change it.
        var candidates = Disks.Where(disk => disk.Layout.Number != source.Number).ToList();

        // Scanning each candidate for virtual disk files and resolving its media type
        // is synchronous disk and IO work, so it runs off the dispatcher.
        List<(DiskListItem Disk, IReadOnlyList<TargetRuleRefusal> Refusals, DiskMediaKind Media)> evaluated;
        try
        {
            evaluated = await Task.Run(() =>
            {
                var results = new List<(DiskListItem Disk, IReadOnlyList<TargetRuleRefusal> Refusals, DiskMediaKind Media)>(candidates.Count);
                foreach (var disk in candidates)
                {
                    var virtualDiskFiles = VirtualDiskFileScanner.FindVirtualDiskFiles(disk.Layout);
                    var refusals = TargetDiskRules.Evaluate(source, disk.Layout, installDisk, virtualDiskFiles);
                    var media = DiskMediaTypeResolver.Resolve(disk.Layout.Number);
                    results.Add((disk, refusals, media));
                }

                return results;
            }).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            // On failure, every candidate is still listed. Refusals are evaluated with no
            // virtual-disk-file data and the media kind is set to Unknown, so the error is shown
            // without danger styling and the SSD alignment note cannot appear for these disks.
            ReportError("Candidate target disks could not be fully evaluated.", ex, danger: false);
            StatusText = ErrorMessage;
            evaluated = candidates.Select(disk => (disk, TargetDiskRules.Evaluate(source, disk.Layout, installDisk, null), DiskMediaKind.Unknown)).ToList();
        }

        // Results are applied back on the captured context. The media map is keyed by disk number,
        // so a repeated number would overwrite the earlier entry.
        foreach (var (disk, refusals, media) in evaluated)
        {
            _targetMediaKinds[disk.Layout.Number] = media;
            TargetDisks.Add(new TargetDiskItem(disk, refusals));
        }

        OnPropertyChanged(nameof(HasAlignmentNote));
        OnPropertyChanged(nameof(AlignmentNoteText));
    }

    /// <summary>
    /// Lazily resolves the disk the toolkit is installed on, for the target rules. Only the listed
    /// exception types are swallowed; they leave null cached, and because the flag is already set
    /// the lookup is not retried.
    /// </summary>
    private int? ToolkitInstallDiskNumber
    {
        get
        {
            if (!_toolkitInstallDiskResolved)
            {
                _toolkitInstallDiskResolved = true;
                try
                {
                    _toolkitInstallDiskNumber = TargetDiskRules.ResolveToolkitInstallDiskNumber();
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
                {
                    _toolkitInstallDiskNumber = null;
                }
            }

            return _toolkitInstallDiskNumber;
        }
    }

    /// <summary>
    /// Changing the clone mode changes target sizes, so the plan is rebuilt immediately when a
    /// source and an acceptable target exist and no run is active. Otherwise the stale plan is
    /// discarded.
    /// </summary>
    private void SetCloneMode(MigrationCloneMode mode)
    {
        if (_cloneMode == mode)
            return;

        _cloneMode = mode;
        OnPropertyChanged(nameof(CloneMode));
        OnPropertyChanged(nameof(GrowWindowsToFillSelected));
        OnPropertyChanged(nameof(MatchSourceLayoutSelected));
        OnPropertyChanged(nameof(CloneModeSummaryText));

        if (!_running && _selectedSourceDisk is not null && _selectedTargetDisk is { IsAcceptable: true })
            _ = BuildPlanAsync();
        else
            ClearPlan();
    }

    /// <summary>
    /// Copy mode does not affect the layout, so no rebuild is needed, only a gate refresh. A
    /// sector-by-sector request is silently ignored when the current plan reports no support, and
    /// the radio binding then snaps back on the next notification.
    /// </summary>
    private void SetCopyMode(MigrationCopyMode mode)
    {
        if (_copyMode == mode)
            return;

        if (mode == MigrationCopyMode.SectorBySector && !IsSectorBySectorSupported)
            return;

        _copyMode = mode;
        OnPropertyChanged(nameof(CopyMode));
        OnPropertyChanged(nameof(UsedSpaceOnlySelected));
        OnPropertyChanged(nameof(SectorBySectorSelected));
        OnPropertyChanged(nameof(CopyModeNoteText));

        RaiseCommandStates();
    }

    /// <summary>
    /// Steps back one step without clearing anything. A plan built earlier stays until a selection
    /// change clears it, or until the forward move from Target rebuilds it.
    /// </summary>
    private void GoBack()
    {
        if (_running)
            return;

        var previous = _step switch
        {
            MigrationWizardStep.Target => MigrationWizardStep.Source,
            MigrationWizardStep.Plan => MigrationWizardStep.Target,
            MigrationWizardStep.Execute => MigrationWizardStep.Plan,
            _ => _step,
        };
        SetStep(previous);
    }

    /// <summary>
    /// Advances one step and does that step's preparation. The guard repeats CanGoNext because the
    /// async command can be invoked after the state has changed.
    /// </summary>
    private async Task GoNextAsync()
    {
        if (_running || !CanGoNext)
            return;

        switch (_step)
        {
            case MigrationWizardStep.Source:
                StatusText = "Evaluating candidate target disks (checking for virtual disk files and the media type)...";
                // Candidate evaluation finishes before the step changes, so the Target step never
                // appears with a half-filled list. A disposal during the wait stops the move.
                await BuildTargetDisksAsync().ConfigureAwait(true);
                if (_disposed)
                    return;

                StatusText = "Choose a target disk of equal or larger size, then type ERASE to confirm it will be erased.";
                SetStep(MigrationWizardStep.Target);
                break;
            case MigrationWizardStep.Target:
                StatusText = "Building the layout plan and running read-only preflight checks.";
                // The step changes first so the Plan step is visible while the plan and preflight
                // build. BuildPlanAsync is not awaited, so Next returns at once and the Plan gate
                // opens only when preflight completes.
                SetStep(MigrationWizardStep.Plan);
                _ = BuildPlanAsync();
                break;
            case MigrationWizardStep.Plan:
                StatusText = "Review the plan, then press Start migration. Nothing has been written yet.";
                SetStep(MigrationWizardStep.Execute);
                break;
        }
    }

    /// <summary>
    /// Every step-derived property is raised together, because all of them are computed from the
    /// single step field.
    /// </summary>
    private void SetStep(MigrationWizardStep step)
    {
        if (_step == step)
            return;

        _step = step;
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(IsSourceStep));
        OnPropertyChanged(nameof(IsTargetStep));
        OnPropertyChanged(nameof(IsPlanStep));
        OnPropertyChanged(nameof(IsExecuteStep));
        OnPropertyChanged(nameof(IsDoneStep));
        OnPropertyChanged(nameof(StepCounterText));
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(ShowExecuteIdle));
        OnPropertyChanged(nameof(ShowExecuteRunning));
        RaiseCommandStates();
    }

    /// <summary>
    /// Returns to Source but keeps the disk list and the selected source. The target, typed token,
    /// plan, results and progress are cleared. TargetDisks is left as is, because moving forward
    /// from Source rebuilds it.
    /// </summary>
    private void StartOver()
    {
        if (_running)
            return;

        _eraseConfirmation = string.Empty;
        OnPropertyChanged(nameof(EraseConfirmation));
        OnPropertyChanged(nameof(IsEraseConfirmed));
        _selectedTargetDisk = null;
        OnPropertyChanged(nameof(SelectedTargetDisk));
        OnPropertyChanged(nameof(HasTargetRefusal));
        OnPropertyChanged(nameof(TargetRefusalText));

        ClearPlan();
        ClearResult();
        ResetProgress();
        StatusText = "Select the disk that currently holds Windows, then continue.";
        SetStep(MigrationWizardStep.Source);
    }

    /// <summary>
    /// Only displays guidance. Nothing here restarts the machine; the flag stays set until
    /// ClearResult.
    /// </summary>
    private void ShowRebootNowGuidance()
    {
        _hasRebootNowGuidance = true;
        OnPropertyChanged(nameof(HasRebootNowGuidance));
        StatusText =
            "Save your work, then restart Windows from the Start menu. This tool does not reboot the machine or change the firmware boot order.";
    }

    /// <summary>
    /// Builds the layout plan for the current pair and, when the planner accepts it, fills the
    /// maps, warnings, summary and diskpart preview, then runs preflight. A planner exception or a
    /// refused plan stops before preflight, leaving PreflightCanProceed false.
    /// </summary>
    private async Task BuildPlanAsync()
    {
        if (_selectedSourceDisk is null || _selectedTargetDisk is null || _running)
            return;

        // Clears the previous plan first, so a failure below never leaves the old maps or
        // preflight visible next to the new selection.
        ClearPlan();
        var source = _selectedSourceDisk.Layout;
        var target = _selectedTargetDisk.Disk.Layout;
        MigrationPlan plan;
        try
        {
            // The planner call is synchronous and runs on the calling thread; only
            // invalid-operation and argument exceptions are turned into a refusal message.
            plan = LayoutPlanner.Plan(source, target, LayoutPlanner.DefaultAlignmentBytes, _cloneMode);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            ReportError("The layout plan could not be built.", ex);
            PlanRefusalText = ErrorMessage;
            StatusText = PlanRefusalText;
            return;
        }

        // Stored even when refused, so IsSectorBySectorSupported and the gates reflect this plan
        // rather than the missing one.
        _plan = plan;
        if (!plan.IsSuccess)
        {
            PlanRefusalText = plan.RefusalReason ?? "The layout plan is not usable.";
            StatusText = PlanRefusalText;
            OnPropertyChanged(nameof(HasPlan));
            OnPropertyChanged(nameof(IsSectorBySectorSupported));
            OnPropertyChanged(nameof(HasAlignmentNote));
            OnPropertyChanged(nameof(AlignmentNoteText));
            RaiseCommandStates();
            return;
        }

        // A plan without sector-by-sector support forces the used-space mode. Otherwise CanStart
        // would stay false with no visible reason. The field is set directly because SetCopyMode
        // would reject nothing here and would only re-raise the gates.
        if (_copyMode == MigrationCopyMode.SectorBySector && !plan.SupportsSectorBySector)
        {
            _copyMode = MigrationCopyMode.UsedSpaceOnly;
            OnPropertyChanged(nameof(CopyMode));
            OnPropertyChanged(nameof(UsedSpaceOnlySelected));
            OnPropertyChanged(nameof(SectorBySectorSelected));
            OnPropertyChanged(nameof(CopyModeNoteText));
        }

        PopulateMaps(plan);
        foreach (var warning in plan.Warnings)
            PlanWarnings.Add(warning);

        // In grow mode the summary names the grown partition by its source index plus one. For
        // example, index 2 is shown as "P3", which may differ from that partition's actual number.
        var growthApplies = plan.CloneMode == MigrationCloneMode.GrowWindowsToFill;
        var leftoverSummary = growthApplies
            ? (plan.WillGrowWindows
                ? "Growing partition P" + (plan.GrowPartitionSourceIndex + 1).ToString(CultureInfo.InvariantCulture) + " by " + plan.LeftoverText + "."
                : "No leftover space to grow into.")
            : "Every partition keeps its source size; the leftover " + plan.LeftoverText + " stays unallocated.";
        PlanSummaryText =
            "Disk " + source.Number.ToString(CultureInfo.InvariantCulture) + " (" + source.TotalSizeText + ") -> Disk " + target.Number.ToString(CultureInfo.InvariantCulture) + " (" + target.TotalSizeText + "). "
            + "Mode: " + (growthApplies ? "grow Windows to fill the target" : "match the source layout") + ". " + leftoverSummary;

        // A preview failure does not invalidate the plan. The error is shown without danger
        // styling and its message replaces the script text.
        try
        {
            DiskpartScript = DiskpartScriptBuilder.BuildLayoutScript(plan);
        }
        catch (InvalidOperationException ex)
        {
            ReportError("The diskpart script preview could not be built.", ex, danger: false);
            DiskpartScript = ErrorMessage;
        }

        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(IsSectorBySectorSupported));
        OnPropertyChanged(nameof(HasAlignmentNote));
        OnPropertyChanged(nameof(AlignmentNoteText));

        // Preflight follows only a successfully built plan, using the same source and target
        // selections read at the start of this method.
        await RunPreflightAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds both partition maps from the plan. Source rows mark the grow candidate, target rows
    /// follow the planned order, and a trailing row describes any leftover space. Grow highlighting
    /// appears only when the plan will actually grow Windows.
    /// </summary>
    private void PopulateMaps(MigrationPlan plan)
    {
        SourceMap.Clear();
        TargetMap.Clear();

        var growthApplies = plan.WillGrowWindows;

        foreach (var partition in plan.Source.Partitions)
        {
            // The grow candidate is matched by source index. In match-layout mode, or when there
            // is no leftover, it is noted as kept at source size instead of highlighted.
            var isGrow = partition.Index == plan.GrowPartitionSourceIndex;
            SourceMap.Add(new PartitionMapRow
            {
                Label = "P" + partition.PartitionNumber.ToString(CultureInfo.InvariantCulture) + " " + partition.Kind,
                SizeText = DiskLayout.FormatBytes(partition.SizeBytes),
                OffsetText = "@ " + DiskLayout.FormatBytes(partition.OffsetBytes),
                IsGrow = isGrow && growthApplies,
                Note = isGrow ? (growthApplies ? "grows into the added space" : "kept at source size") : string.Empty,
            });
        }

        // Target rows are sorted by the plan's Order value, which may differ from the order of
        // plan.Partitions.
        foreach (var partition in plan.Partitions.OrderBy(p => p.Order))
        {
            TargetMap.Add(new PartitionMapRow
            {
                Label = "P" + partition.PartitionNumber.ToString(CultureInfo.InvariantCulture) + " " + partition.Kind,
                SizeText = DiskLayout.FormatBytes(partition.TargetSizeBytes),
                OffsetText = "@ " + DiskLayout.FormatBytes(partition.TargetOffsetBytes),
                IsGrow = partition.IsGrowPartition && growthApplies,
                Note = partition.IsGrowPartition
                    ? (growthApplies ? "enlarged (grow partition P)" : "Windows partition (not grown)")
                    : string.Empty,
            });
        }

        // The leftover row starts at the grow partition's planned end, or at offset 0 when the
        // plan has no grow partition.
        if (plan.LeftoverBytes > 0)
        {
            var leftoverOffset = plan.GrowPartition?.TargetEndBytes ?? 0L;
            TargetMap.Add(new PartitionMapRow
            {
                Label = growthApplies ? "Unallocated (added space)" : "Unallocated (leftover)",
                SizeText = plan.LeftoverText,
                OffsetText = "@ " + DiskLayout.FormatBytes(leftoverOffset),
                IsLeftover = true,
                Note = growthApplies
                    ? "absorbed by P via diskpart extend"
                    : "left unallocated (match source layout)",
            });
        }
    }

    /// <summary>
    /// Runs the read-only preflight for the current pair and lists checks, warnings and lock
    /// findings. It passes CancellationToken.None, so the Cancel command does not stop it; the
    /// running flag and the gates are reset in every outcome.
    /// </summary>
    private async Task RunPreflightAsync()
    {
        if (_selectedSourceDisk is null || _selectedTargetDisk is null || _running)
            return;

        PreflightChecks.Clear();
        PreflightWarnings.Clear();
        PreflightLocks.Clear();
        PreflightSummaryText = "Running read-only preflight checks...";
        IsPreflightRunning = true;

        try
        {
            var result = await _preflightValidator.ValidateAsync(
                    _selectedSourceDisk.Layout,
                    _selectedTargetDisk.Disk.Layout,
                    CancellationToken.None)
                .ConfigureAwait(true);
            // The result is stored before the lists are filled. PreflightCanProceed is raised only
            // in the finally block, after the lists and summary are complete.
            _preflight = result;

            foreach (var check in result.Checks)
                PreflightChecks.Add(check);
            foreach (var warning in result.Warnings)
                PreflightWarnings.Add(warning);
            foreach (var lockFinding in result.Locks)
                PreflightLocks.Add((lockFinding.Blocking ? "[blocking] " : "[warning] ") + lockFinding.Description);

            PreflightSummaryText = result.CanProceed
                ? "Preflight passed - the target is ready."
                : "Preflight did not pass: " + (result.RefusalReason ?? "resolve the listed blockers first.");

            // Only a failing preflight overwrites the status line. On success the step's existing
            // hint stays in place.
            if (!result.CanProceed)
                StatusText = PreflightSummaryText;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A thrown preflight clears any earlier result, so a retry that fails cannot leave an
            // old pass enabling the Next step.
            _preflight = null;
            ReportError("Preflight could not run.", ex);
            PreflightSummaryText = ErrorMessage;
            StatusText = PreflightSummaryText;
        }
        finally
        {
            IsPreflightRunning = false;
            OnPropertyChanged(nameof(PreflightCanProceed));
            OnPropertyChanged(nameof(HasPreflightResult));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Runs the migration with the selected pair, plan, copy mode and typed token. Cancellation and
    /// any other exception become a result, not a crash, and the run summary is always filled. The
    /// wizard moves to Done unless the instance was disposed mid-run.
    /// </summary>
    private async Task StartAsync()
    {
        if (!CanStart || _selectedSourceDisk is null || _selectedTargetDisk is null || _plan is null)
            return;

        // Each run gets its own cancellation source, so a cancel request from an earlier run
        // cannot affect this one.
        var cts = ReplaceCancellationSource();
        ResetProgress();
        LiveLog = string.Empty;
        _lastLoggedMessage = string.Empty;
        // Local wall-clock time. ApplyRunSummary clamps a negative difference, such as one caused
        // by a clock change, to zero.
        _runStartedAt = DateTime.Now;
        IsRunning = true;
        StatusText = "Migration running. The target disk is being written to.";

        // Clone settings are loaded from configuration at each start, so changes made since the
        // page opened are picked up.
        var options = new MigrationExecutionOptions
        {
            Source = _selectedSourceDisk.Layout,
            Target = _selectedTargetDisk.Disk.Layout,
            Plan = _plan,
            Clone = PrivaVex.Core.Configuration.AppConfig.Load().Clone,
            CopyMode = _copyMode,
            EraseConfirmation = _eraseConfirmation,
        };

        try
        {
            // Progress<T> captures the current synchronization context when it is created here, so
            // ApplyProgress runs on that context and can set bound properties directly.
            var progress = new Progress<MigrationProgress>(ApplyProgress);
            var result = await _executor.ExecuteAsync(options, progress, cts.Token).ConfigureAwait(true);
            // A disposal during the run skips the result and the Done step, but the finally block
            // still runs and clears the running flag.
            if (_disposed)
                return;

            ApplyResult(result);
        }
        catch (OperationCanceledException)
        {
            // A cancellation exception means the executor threw instead of returning a Cancelled
            // result. The same result fields are set by hand, and the target is reported as
            // holding partial data.
            ResultStatusText = "Cancelled";
            ResultTargetStateText = "partial — re-run re-cleans";
            ResultFailureText = "The migration was cancelled.";
            AppendLiveLog("Cancelled by the operator.");
            StatusText = "Migration cancelled - the target holds partial data.";
        }
        catch (Exception ex)
        {
            // Catches every other exception, so the view always reaches Done. The error panel and
            // live log get the handler's message, while the result text points to the run log.
            ResultStatusText = "Failed";
            ResultTargetStateText = "partial — re-run re-cleans";
            ResultFailureText = "The migration failed unexpectedly. See the run log for details.";
            ReportError("The migration failed.", ex);
            AppendLiveLog("Run failed: " + ErrorMessage);
            StatusText = "Migration failed - see the run log for details.";
        }
        finally
        {
            // Runs in every path: the running flag is cleared first so the gates reopen, then the
            // elapsed-time and data-copied tiles are filled from the last recorded figures.
            IsRunning = false;
            ApplyRunSummary();
            RaiseCommandStates();
        }

        SetStep(MigrationWizardStep.Done);
    }

    /// <summary>
    /// Only signals the token; the run itself decides when to stop. A second press, or one with no
    /// run, does nothing because of the null and IsCancellationRequested check under the lock.
    /// </summary>
    private void Cancel()
    {
        lock (_gate)
        {
            if (_cts is null || _cts.IsCancellationRequested)
                return;

            _cts.Cancel();
        }

        AppendLiveLog("Cancellation requested; finishing the current chunk...");
        StatusText = "Cancelling...";
    }

    /// <summary>
    /// Maps one progress report onto the display properties. It runs on the dispatcher via
    /// Progress&lt;T&gt;. Zero or negative throughput shows "-", a missing remaining time shows
    /// "-", and a report without a partition count blanks the partition line.
    /// </summary>
    private void ApplyProgress(MigrationProgress progress)
    {
        OverallPercent = progress.OverallPercent;
        CurrentPartPercent = progress.CurrentPartPercent;
        PhaseText = PhaseDisplay(progress.Phase);
        ThroughputText = progress.MegabytesPerSecond > 0
            ? progress.MegabytesPerSecond.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s"
            : "-";
        EtaText = progress.Remaining is { } remaining ? FormatDuration(remaining) : "-";
        BytesText = DiskLayout.FormatBytes(progress.BytesCopied) + " / " + DiskLayout.FormatBytes(progress.TotalBytes) + (progress.IsUsedSpace ? " used space" : string.Empty);
        PartitionText = progress.PartitionCount > 0
            ? "Partition " + progress.PartitionOrder.ToString(CultureInfo.InvariantCulture) + " of " + progress.PartitionCount.ToString(CultureInfo.InvariantCulture)
            : string.Empty;

        // Only copy reports carry the byte figures; the later phases report 0, which must not
        // overwrite what the result tile shows.
        if (progress.TotalBytes > 0)
        {
            _bytesCopied = progress.BytesCopied;
            _totalBytes = progress.TotalBytes;
        }

        // Only reports with a message reach the live log. AppendLiveLog drops a message identical
        // to the previous logged line.
        if (!string.IsNullOrWhiteSpace(progress.Message))
            AppendLiveLog(PhaseDisplay(progress.Phase) + ": " + progress.Message);
    }

    /// <summary>
    /// Fills the result step from the executor's returned result. Any status other than Succeeded
    /// or Cancelled is shown as Failed, and each step is echoed to the live log with its outcome.
    /// </summary>
    private void ApplyResult(MigrationExecutionResult result)
    {
        ResultWarnings.Clear();
        foreach (var warning in result.Warnings)
            ResultWarnings.Add(warning);

        ResultStatusText = result.Status switch
        {
            MigrationRunStatus.Succeeded => "Completed",
            MigrationRunStatus.Cancelled => "Cancelled",
            _ => "Failed",
        };
        ResultTargetStateText = result.TargetState;
        ResultFailureText = result.FailureReason ?? string.Empty;
        ResultLogPathText = !string.IsNullOrEmpty(result.LogPath) ? "Run log: " + result.LogPath : string.Empty;

        // The last Verify step is used, so if verification ran more than once, the final attempt
        // decides the line. No Verify step at all means the run stopped before reaching it.
        var verification = result.Steps.LastOrDefault(s => s.Phase == MigrationPhase.Verify);
        ResultVerificationText = verification is null
            ? "Verification: not reached."
            : verification.Success
                ? "Verification: passed (" + verification.Message + ")"
                : "Verification: failed (" + verification.Message + ")";

        var boot = result.Steps.LastOrDefault(s => s.Phase == MigrationPhase.Boot);
        ResultBootText = boot is null
            ? "Boot verification: not reached."
            : boot.Success
                ? "Boot verification: " + boot.Message
                : "Boot verification: failed (" + boot.Message + ")";

        // Each step line is logged in result order. Because AppendLiveLog drops only consecutive
        // duplicates, a step message that matches the line just logged is skipped.
        foreach (var step in result.Steps)
            AppendLiveLog((step.Success ? "[ok] " : "[fail] ") + PhaseDisplay(step.Phase) + ": " + step.Message);

        StatusText = result.Succeeded
            ? "Migration complete. Verify the target disk boots, then remove the source disk."
            : result.Cancelled
                ? "Migration cancelled - the target holds partial data (re-run re-cleans)."
                : "Migration failed - " + (result.FailureReason ?? "see the run log.");
    }

    /// <summary>
    /// Formats the elapsed run time and copied bytes for the result tiles. Hours are taken from
    /// TotalHours, so they do not wrap at a day: 26 h 5 min 3 s gives "26:05:03", and 1 h 5 min 3 s
    /// gives "01:05:03".
    /// </summary>
    private void ApplyRunSummary()
    {
        var elapsed = _runStartedAt.HasValue ? DateTime.Now - _runStartedAt.Value : TimeSpan.Zero;
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        ResultElapsedText = "Time elapsed: " + ((int)elapsed.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + elapsed.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + elapsed.Seconds.ToString("00", CultureInfo.InvariantCulture);
        // With no copy report carrying a total, only the copied amount is shown, which after
        // ResetProgress is zero bytes.
        ResultDataCopiedText = _totalBytes > 0
            ? "Data copied: " + DiskLayout.FormatBytes(_bytesCopied) + " of " + DiskLayout.FormatBytes(_totalBytes)
            : "Data copied: " + DiskLayout.FormatBytes(_bytesCopied);
    }

    /// <summary>
    /// Returns every progress display to its idle value and forgets the byte figures and start
    /// time. Without this, a new run would start showing the previous run's totals.
    /// </summary>
    private void ResetProgress()
    {
        OverallPercent = 0d;
        CurrentPartPercent = 0d;
        PhaseText = "Idle";
        ThroughputText = "-";
        EtaText = "-";
        BytesText = string.Empty;
        PartitionText = string.Empty;
        _bytesCopied = 0L;
        _totalBytes = 0L;
        _runStartedAt = null;
    }

    /// <summary>
    /// Discards the plan and preflight together, because a preflight result only makes sense for
    /// the plan it followed. Every derived property and gate is re-raised, so the Next and Start
    /// gates close at once.
    /// </summary>
    private void ClearPlan()
    {
        _plan = null;
        _preflight = null;
        PlanRefusalText = string.Empty;
        PlanSummaryText = string.Empty;
        DiskpartScript = string.Empty;
        PreflightSummaryText = string.Empty;
        SourceMap.Clear();
        TargetMap.Clear();
        PlanWarnings.Clear();
        PreflightChecks.Clear();
        PreflightWarnings.Clear();
        PreflightLocks.Clear();
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(IsSectorBySectorSupported));
        OnPropertyChanged(nameof(HasAlignmentNote));
        OnPropertyChanged(nameof(AlignmentNoteText));
        OnPropertyChanged(nameof(PreflightCanProceed));
        OnPropertyChanged(nameof(HasPreflightResult));
        RaiseCommandStates();
    }

    /// <summary>
    /// Clears everything the result step shows, including the live log and its duplicate tracker,
    /// so the next run's first line is never suppressed as a repeat.
    /// </summary>
    private void ClearResult()
    {
        ResultWarnings.Clear();
        ResultStatusText = string.Empty;
        ResultTargetStateText = string.Empty;
        ResultDataCopiedText = string.Empty;
        ResultElapsedText = string.Empty;
        ResultVerificationText = string.Empty;
        ResultBootText = string.Empty;
        ResultLogPathText = string.Empty;
        ResultFailureText = string.Empty;
        LiveLog = string.Empty;
        _lastLoggedMessage = string.Empty;
        _hasRebootNowGuidance = false;
        OnPropertyChanged(nameof(HasRebootNowGuidance));
    }

    /// <summary>
    /// Routes the exception through the shared handler under the "Migration" section with the given
    /// user message. The resulting error panel defaults to danger styling.
    /// </summary>
    private void ReportError(string userMessage, Exception exception, bool danger = true)
    {
        var error = ErrorHandler.Handle("Migration", exception, userMessage);
        SetError(error, danger);
    }

    /// <summary>
    /// Replaces the current error outright; only the most recent error is kept. Every error-derived
    /// property is raised, because all of them read the single stored error.
    /// </summary>
    private void SetError(SectionError error, bool danger)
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

    /// <summary>
    /// Does nothing when no error is stored. The danger flag is left as it was; SetError overwrites
    /// it with the next error.
    /// </summary>
    private void ClearError()
    {
        if (_error is null)
            return;

        _error = null;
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

    private void AppendLiveLog(string line)
    {
        if (string.IsNullOrWhiteSpace(line) || string.Equals(line, _lastLoggedMessage, StringComparison.Ordinal))
            return;

        _lastLoggedMessage = line;
        var stamped = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line;
        LiveLog = string.IsNullOrEmpty(LiveLog) ? stamped : LiveLog + Environment.NewLine + stamped;

        // Cap the live log so a long run does not grow the bound text without bound.
        var lines = LiveLog.Split(Environment.NewLine);
        if (lines.Length > MaxLiveLogLines)
            LiveLog = string.Join(Environment.NewLine, lines, lines.Length - MaxLiveLogLines, MaxLiveLogLines);
    }

    /// <summary>
    /// Single place that refreshes every gate property and command, so bindings and button
    /// enablement stay consistent after any state change.
    /// </summary>
    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(ShowExecuteIdle));
        OnPropertyChanged(nameof(ShowExecuteRunning));

        BackCommand.RaiseCanExecuteChanged();
        NextCommand.RaiseCanExecuteChanged();
        StartCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        RetryPreflightCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Under the lock, cancels and disposes any previous source before installing a new one. A
    /// caller that still holds the old token observes cancellation rather than a fresh source.
    /// </summary>
    private CancellationTokenSource ReplaceCancellationSource()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            var cts = new CancellationTokenSource();
            _cts = cts;
            return cts;
        }
    }

    /// <summary>
    /// Maps each phase to its display text. Any value not listed, including a default value, shows
    /// as "Idle".
    /// </summary>
    private static string PhaseDisplay(MigrationPhase phase) => phase switch
    {
        MigrationPhase.Preflight => "Preflight",
        MigrationPhase.Layout => "Creating target partition table",
        MigrationPhase.Shadow => "Creating shadow copies",
        MigrationPhase.Copy => "Copying data",
        MigrationPhase.Extend => "Growing the Windows partition",
        MigrationPhase.Boot => "Finalizing boot files",
        MigrationPhase.Verify => "Verifying",
        MigrationPhase.Cleanup => "Cleaning up",
        MigrationPhase.Done => "Finished",
        _ => "Idle",
    };

    /// <summary>
    /// Negative remaining time is clamped to zero. Durations of an hour or more show hours, so 1 h
    /// 5 min 3 s gives "1:05:03", while 4 min 7 s gives "4:07".
    /// </summary>
    private static string FormatDuration(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;

        return remaining.TotalHours >= 1
            ? remaining.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : remaining.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }
}
