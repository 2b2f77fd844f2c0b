/*
 * Drives a tabbed repair screen whose view binds to four observable item lists and to commands
 * that call the installer, license, residue, runtime and backup services. Each async operation
 * sets IsBusy, creates a fresh cancellation source and loops over items, checking that source
 * between steps. It reports failures through Error and StatusText and clears IsBusy in finally.
 * Service callbacks and the model's own messages all go through AppendLog, which keeps a rolling
 * log under a lock and posts the rebuilt text to the UI dispatcher. License repairs and runtime
 * installs re-run their audits afterwards.
 */
using PrivaVex.Core.Diagnostics;
using PrivaVex.Core.Mvvm;
using PrivaVex.SoftwareRepair.Models;
using PrivaVex.SoftwareRepair.Services;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;

namespace PrivaVex.SoftwareRepair.ViewModels;

/// <summary>
/// Activate is the hook for showing the screen, and Dispose cancels only the token source created
/// by the most recent operation.
/// </summary>
public sealed class SoftwareFixerViewModel : ViewModelBase, IActivatable, IDisposable
{
    /// <summary>
    /// Caps the kept log entries: when the 2501st entry is queued, AppendLog drops the oldest, so
    /// the text never holds more than 2500 lines.
    /// </summary>
    private const int MaxLogLines = 2500;

    private readonly InstallerFixService _installerService;
    private readonly LicenseRepairService _licenseService;
    private readonly ResidueCleanerService _residueService;
    private readonly RuntimeManagerService _runtimeService;
    private readonly SafetyBackupService _safetyService;

    /// <summary>
    /// Serializes access to _logLines between AppendLog, which services also receive as a callback,
    /// and ClearLog.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<string> _logLines = new();
    /// <summary>
    /// This is replaced at the start of each operation and cancelled only by Dispose. The loops
    /// check it between items, so a cancelled run stops before the next item unless a service
    /// honors the token itself.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Used when no services are supplied: it builds each service directly and passes null to the
    /// runtime and backup services.
    /// </summary>
    public SoftwareFixerViewModel()
        : this(new InstallerFixService(), new LicenseRepairService(), new ResidueCleanerService(), new RuntimeManagerService(null), new SafetyBackupService(null))
    {
    }

    public SoftwareFixerViewModel(
        InstallerFixService installerService,
        LicenseRepairService licenseService,
        ResidueCleanerService residueService,
        RuntimeManagerService runtimeService,
        SafetyBackupService safetyService)
    {
        _installerService = installerService;
        _licenseService = licenseService;
        _residueService = residueService;
        _runtimeService = runtimeService;
        _safetyService = safetyService;

        // Task lists are seeded once from the services' defaults, while ResidueFindings stays
        // empty until ScanResidueAsync fills it.
        InstallerTasks = new ObservableCollection<InstallerFixItem>(_installerService.GetDefaultTasks());
        LicenseTasks = new ObservableCollection<LicenseFixItem>(_licenseService.GetDefaultTasks());
        ResidueFindings = new ObservableCollection<ResidueFinding>();
        RuntimePackages = new ObservableCollection<RuntimePackageInfo>(_runtimeService.GetMonitoredPackages());

        // Long-running commands are disabled while IsBusy, and the IsBusy setter re-queries the
        // seven async commands so their buttons re-enable when an operation ends.
        RunInstallerFixesCommand = new AsyncRelayCommand(RunInstallerFixesAsync, () => !IsBusy);
        AuditLicensesCommand = new AsyncRelayCommand(AuditLicensesAsync, () => !IsBusy);
        RepairSelectedLicenseCommand = new AsyncRelayCommand(RepairSelectedLicenseAsync, () => !IsBusy);
        ScanResidueCommand = new AsyncRelayCommand(ScanResidueAsync, () => !IsBusy);
        // Cleaning also needs at least one selected finding. This predicate is re-queried when
        // SelectAllResidue changes, after a scan, and whenever IsBusy flips.
        CleanSelectedResidueCommand = new AsyncRelayCommand(CleanSelectedResidueAsync, () => !IsBusy && ResidueFindings.Any(r => r.IsSelected));
        UnlockSelectedResidueCommand = new RelayCommand(UnlockSelectedResidue, () => !IsBusy);
        AuditRuntimesCommand = new AsyncRelayCommand(AuditRuntimesAsync, () => !IsBusy);
        InstallRuntimesCommand = new AsyncRelayCommand(InstallRuntimesAsync, () => !IsBusy);
        // These three commands have no CanExecute predicate, so they stay enabled during
        // operations.
        AnalyzeWithAiCommand = new RelayCommand(AnalyzeWithAi);
        ClearLogCommand = new RelayCommand(ClearLog);
        DismissErrorCommand = new RelayCommand(() => Error = null);
    }

    public ObservableCollection<InstallerFixItem> InstallerTasks { get; }
    public ObservableCollection<LicenseFixItem> LicenseTasks { get; }
    public ObservableCollection<ResidueFinding> ResidueFindings { get; }
    public ObservableCollection<RuntimePackageInfo> RuntimePackages { get; }

    public AsyncRelayCommand RunInstallerFixesCommand { get; }
    public AsyncRelayCommand AuditLicensesCommand { get; }
    public AsyncRelayCommand RepairSelectedLicenseCommand { get; }
    public AsyncRelayCommand ScanResidueCommand { get; }
    public AsyncRelayCommand CleanSelectedResidueCommand { get; }
    public RelayCommand UnlockSelectedResidueCommand { get; }
    public AsyncRelayCommand AuditRuntimesCommand { get; }
    public AsyncRelayCommand InstallRuntimesCommand { get; }
    public RelayCommand AnalyzeWithAiCommand { get; }
    public RelayCommand ClearLogCommand { get; }
    public RelayCommand DismissErrorCommand { get; }

    private int _selectedTabIndex;
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetProperty(ref _selectedTabIndex, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty reports a change only when the value differs, so commands are re-queried
            // only on a real transition.
            if (SetProperty(ref _isBusy, value))
            {
                RunInstallerFixesCommand.RaiseCanExecuteChanged();
                AuditLicensesCommand.RaiseCanExecuteChanged();
                RepairSelectedLicenseCommand.RaiseCanExecuteChanged();
                ScanResidueCommand.RaiseCanExecuteChanged();
                CleanSelectedResidueCommand.RaiseCanExecuteChanged();
                AuditRuntimesCommand.RaiseCanExecuteChanged();
                InstallRuntimesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _statusText = "Ready. Select a tab and action to begin diagnostic repair.";
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    private string _logText = string.Empty;
    public string LogText
    {
        get => _logText;
        private set => SetProperty(ref _logText, value);
    }

    private string _offlineRuntimeDirectory = string.Empty;
    public string OfflineRuntimeDirectory
    {
        get => _offlineRuntimeDirectory;
        set => SetProperty(ref _offlineRuntimeDirectory, value);
    }

    /// <summary>
    /// Starts true but reaches the findings only when the value changes, so freshly scanned
    /// findings keep whatever IsSelected the service gave them.
    /// </summary>
    private bool _selectAllResidue = true;
    public bool SelectAllResidue
    {
        get => _selectAllResidue;
        set
        {
            if (SetProperty(ref _selectAllResidue, value))
            {
                foreach (var item in ResidueFindings)
                    item.IsSelected = value;
                CleanSelectedResidueCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private SectionError? _error;
    public SectionError? Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    /// <summary>
    /// Both audits run only while every license task still reads "Unknown", which is also the case
    /// for an empty list. The calls are not awaited, and each method catches its own exceptions.
    /// The license audit sets IsBusy before its first await, and the runtime audit still starts, so
    /// the two run side by side.
    /// </summary>
    public void Activate()
    {
        if (LicenseTasks.All(t => t.CurrentStatus == "Unknown") && !IsBusy)
        {
            _ = AuditLicensesAsync();
            _ = AuditRuntimesAsync();
        }
    }

    private async Task RunInstallerFixesAsync()
    {
        // Only checked tasks run. An empty selection only updates StatusText and never sets
        // IsBusy.
        var tasksToRun = InstallerTasks.Where(t => t.IsSelected).ToList();
        if (tasksToRun.Count == 0)
        {
            StatusText = "No installer repair tasks selected.";
            return;
        }

        IsBusy = true;
        StatusText = "Running installer repairs...";
        _cts = new CancellationTokenSource();

        try
        {
            AppendLog("=== STARTING INSTALLER FIXES ===");
            foreach (var task in tasksToRun)
            {
                if (_cts.IsCancellationRequested) break;
                task.Status = RepairStatus.Running;
                AppendLog($"[TASK] Executing: {task.Title}...");

                // The service gets AppendLog so its step-by-step output lands in the same log. A
                // false result marks the task Error, but the loop continues with the next task.
                var (success, message) = await _installerService.ExecuteTaskAsync(task.Id, AppendLog, _cts.Token);
                task.Status = success ? RepairStatus.Success : RepairStatus.Error;
                task.StatusMessage = message;
                AppendLog($"[RESULT] {task.Title} -> {message}");
            }
            StatusText = "Installer repairs finished.";
            AppendLog("=== INSTALLER FIXES COMPLETED ===");
        }
        catch (Exception ex)
        {
            // An exception aborts the remaining tasks: the task in progress stays Running, and
            // tasks not yet reached keep their earlier status.
            Error = ErrorHandler.Handle("SoftwareFixer", ex, "An error occurred while applying installer fixes.");
            StatusText = "Installer repair encountered an error.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Audits every license task regardless of selection and stores the returned string in
    /// CurrentStatus, which Activate reads to decide whether an audit has run.
    /// </summary>
    private async Task AuditLicensesAsync()
    {
        IsBusy = true;
        StatusText = "Auditing license & activation status...";
        _cts = new CancellationTokenSource();

        try
        {
            AppendLog("=== AUDITING LICENSING STATUS ===");
            foreach (var task in LicenseTasks)
            {
                if (_cts.IsCancellationRequested) break;
                AppendLog($"Checking {task.TargetSoftware}...");
                var status = await _licenseService.AuditStatusAsync(task.Id, _cts.Token);
                task.CurrentStatus = status;
                AppendLog($"[STATUS] {task.TargetSoftware} : {status}");
            }
            StatusText = "Licensing audit complete.";
            AppendLog("=== LICENSING AUDIT COMPLETED ===");
        }
        catch (Exception ex)
        {
            Error = ErrorHandler.Handle("SoftwareFixer", ex, "Licensing audit failed.");
            StatusText = "Licensing audit failed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RepairSelectedLicenseAsync()
    {
        var tasksToRun = LicenseTasks.Where(t => t.IsSelected).ToList();
        if (tasksToRun.Count == 0)
        {
            StatusText = "No license repair items selected.";
            return;
        }

        IsBusy = true;
        StatusText = "Repairing licensing configurations...";
        _cts = new CancellationTokenSource();

        try
        {
            AppendLog("=== EXECUTING LICENSE REPAIRS ===");
            foreach (var item in tasksToRun)
            {
                if (_cts.IsCancellationRequested) break;
                item.Status = RepairStatus.Running;
                AppendLog($"Repairing {item.TargetSoftware}...");

                // As with installer tasks, a failed repair is recorded on the item and does not
                // stop the loop.
                var (success, message) = await _licenseService.RepairAsync(item.Id, AppendLog, _cts.Token);
                item.Status = success ? RepairStatus.Success : RepairStatus.Error;
                item.StatusMessage = message;
                AppendLog($"[RESULT] {item.TargetSoftware} -> {message}");
            }

            // Automatically re-audit after fixing
            await AuditLicensesAsync();
            // The re-audit above catches its own errors, replaces _cts and clears IsBusy in its
            // finally, so this catch only sees failures thrown by the repairs themselves.
            StatusText = "License repairs finished.";
        }
        catch (Exception ex)
        {
            Error = ErrorHandler.Handle("SoftwareFixer", ex, "License repair operation failed.");
            StatusText = "License repair failed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ScanResidueAsync()
    {
        IsBusy = true;
        StatusText = "Scanning for uninstallation residue and orphaned entries...";
        _cts = new CancellationTokenSource();

        try
        {
            // Clearing first means a failed scan leaves the list empty rather than showing stale
            // findings.
            ResidueFindings.Clear();
            AppendLog("=== SCANNING FOR SOFTWARE RESIDUE ===");
            var findings = await _residueService.ScanAsync(AppendLog, _cts.Token);
            foreach (var f in findings)
                ResidueFindings.Add(f);

            StatusText = $"Residue scan finished. Found {ResidueFindings.Count} items.";
            CleanSelectedResidueCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Error = ErrorHandler.Handle("SoftwareFixer", ex, "Residue scan failed.");
            StatusText = "Residue scan failed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CleanSelectedResidueAsync()
    {
        var selected = ResidueFindings.Where(r => r.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusText = "No residue items selected for removal.";
            return;
        }

        IsBusy = true;
        StatusText = "Backing up and cleaning selected residues...";
        _cts = new CancellationTokenSource();

        try
        {
            AppendLog("=== SAFETY ROLLBACK CHECKPOINT ===");
            AppendLog("Creating System Restore Point...");
            // The success flag is discarded: cleaning goes ahead whether or not a restore point
            // was created, and only the message is logged.
            var (_, restoreMsg) = await _safetyService.CreateRestorePointAsync("PrivaVex Software Fixer Backup", _cts.Token);
            AppendLog($"Restore Point: {restoreMsg}");

            // Only registry key and value findings are exported, so file and directory findings
            // rely on the restore point alone.
            var registryKeys = selected.Where(r => r.TargetType is TargetType.RegistryKey or TargetType.RegistryValue).Select(r => r.PathOrKey);
            AppendLog("Exporting registry keys before deletion...");
            var backupFile = await _safetyService.BackupRegistryKeysAsync(registryKeys, _cts.Token);
            // A null or empty result only skips this log line, and cleanup proceeds either way.
            if (!string.IsNullOrEmpty(backupFile))
                AppendLog($"Registry backup saved to: {backupFile}");

            AppendLog("=== CLEANING RESIDUE ITEMS ===");
            int successCount = 0;
            foreach (var item in selected)
            {
                if (_cts.IsCancellationRequested) break;
                item.Status = RepairStatus.Running;

                var (success, msg) = await _residueService.CleanFindingAsync(item, AppendLog, _cts.Token);
                item.Status = success ? RepairStatus.Success : RepairStatus.Error;
                item.StatusMessage = msg;
                // For example, with 3 selected items where the second fails, statuses end Success,
                // Error, Success and the summary reads "Cleaned 2 of 3". After cancellation, the
                // total still counts items never attempted.
                if (success) successCount++;
            }

            StatusText = $"Cleaned {successCount} of {selected.Count} residual items.";
            AppendLog($"=== RESIDUE CLEANUP COMPLETED ({successCount}/{selected.Count} removed) ===");
        }
        catch (Exception ex)
        {
            Error = ErrorHandler.Handle("SoftwareFixer", ex, "Residue cleanup encountered an error.");
            StatusText = "Residue cleanup error.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs synchronously on the calling thread and does not set IsBusy. Only selected Directory
    /// findings are passed on.
    /// </summary>
    private void UnlockSelectedResidue()
    {
        var dirsToUnlock = ResidueFindings
            .Where(r => r.IsSelected && r.TargetType == TargetType.Directory)
            .ToList();

        if (dirsToUnlock.Count == 0)
        {
            StatusText = "Please select at least one residual folder to unlock.";
            return;
        }

        AppendLog("=== UNLOCKING LOCKED DIRECTORIES ===");
        int totalKilled = 0;
        foreach (var dir in dirsToUnlock)
        {
            // killed is the number of locking processes ended for that folder: 2 and 1 across two
            // folders report "Terminated 3".
            var (killed, result) = _residueService.UnlockDirectory(dir.PathOrKey);
            totalKilled += killed;
            AppendLog($"Folder {dir.Name}: {result}");
        }

        StatusText = $"Unlocked directories. Terminated {totalKilled} locking process(es).";
    }

    private async Task AuditRuntimesAsync()
    {
        IsBusy = true;
        StatusText = "Auditing installed runtime packages...";
        _cts = new CancellationTokenSource();

        try
        {
            AppendLog("=== AUDITING RUNTIME PACKAGES ===");
            foreach (var pkg in RuntimePackages)
            {
                if (_cts.IsCancellationRequested) break;
                // The log line reads StateBadge and StatusMessage from pkg after the call, so the
                // audit result comes from the package object rather than from a return value.
                await _runtimeService.AuditPackageStatusAsync(pkg, _cts.Token);
                AppendLog($"[RUNTIME] {pkg.Name} -> {pkg.StateBadge} ({pkg.StatusMessage})");
            }
            StatusText = "Runtime audit completed.";
        }
        catch (Exception ex)
        {
            Error = ErrorHandler.Handle("SoftwareFixer", ex, "Runtime audit failed.");
            StatusText = "Runtime audit failed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task InstallRuntimesAsync()
    {
        // IsInstalled reflects the last audit. Before any audit, it holds whatever state
        // GetMonitoredPackages returned.
        var uninstalled = RuntimePackages.Where(p => !p.IsInstalled).ToList();
        if (uninstalled.Count == 0)
        {
            StatusText = "All monitored runtime packages are already installed.";
            return;
        }

        IsBusy = true;
        StatusText = "Installing missing runtimes...";
        _cts = new CancellationTokenSource();

        try
        {
            AppendLog("=== INSTALLING RUNTIME PACKAGES ===");
            foreach (var pkg in uninstalled)
            {
                if (_cts.IsCancellationRequested) break;
                pkg.Status = RepairStatus.Running;
                AppendLog($"Installing {pkg.Name}...");

                // OfflineRuntimeDirectory is passed exactly as entered and may be empty.
                var (success, message) = await _runtimeService.InstallPackageAsync(pkg, OfflineRuntimeDirectory, AppendLog, _cts.Token);
                pkg.Status = success ? RepairStatus.Success : RepairStatus.Error;
                pkg.StatusMessage = message;
                AppendLog($"[RESULT] {pkg.Name} -> {message}");
            }

            // Re-auditing refreshes IsInstalled and the badges after the installs. Like the
            // license re-audit, it handles its own errors and clears IsBusy itself.
            await AuditRuntimesAsync();
            StatusText = "Runtime installation finished.";
        }
        catch (Exception ex)
        {
            Error = ErrorHandler.Handle("SoftwareFixer", ex, "Runtime package installation failed.");
            StatusText = "Runtime installation failed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copies the whole current log to the clipboard for pasting into an external assistant. The
    /// confirmation line is appended after the copy, so it is not part of the copied text.
    /// </summary>
    private void AnalyzeWithAi()
    {
        if (string.IsNullOrWhiteSpace(LogText))
        {
            StatusText = "Log is currently empty. Run an audit or repair first.";
            return;
        }

        try
        {
            // WPF clipboard calls can throw when another process holds the clipboard, so failures
            // go to StatusText rather than Error.
            Clipboard.SetText(LogText);
            StatusText = "Diagnostic logs copied to clipboard. Ready for OBLAVIO AI prompt.";
            AppendLog(">>> Log copied to clipboard. Paste into OBLAVIO AI to analyze mysterious installation or license errors.");
        }
        catch (Exception ex)
        {
            StatusText = $"Clipboard copy error: {ex.Message}";
        }
    }

    private void ClearLog()
    {
        lock (_gate)
        {
            // Both are cleared under the lock so a concurrent AppendLog cannot rebuild from a
            // half-cleared queue.
            _logLines.Clear();
            LogText = string.Empty;
        }
    }

    /// <summary>
    /// Rebuilds the full text from the queue on every call, at a cost that grows with the line
    /// count, and posts it to the UI thread so LogText is never set off that thread.
    /// Whitespace-only messages are dropped, and entries are stamped with local time.
    /// </summary>
    private void AppendLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;

        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        var entry = $"[{timestamp}] {message}";

        StringBuilder sb;
        lock (_gate)
        {
            _logLines.Enqueue(entry);
            while (_logLines.Count > MaxLogLines)
                _logLines.Dequeue();

            sb = new StringBuilder();
            foreach (var line in _logLines)
                sb.AppendLine(line);

            // Without an Application, as outside a running WPF app, the queue still fills but
            // LogText is never updated.
            var dispatcher = Application.Current?.Dispatcher;
            // The lambda captures this call's own builder, so each posted update sets a complete
            // snapshot of the queue at that moment.
            dispatcher?.InvokeAsync(() => LogText = sb.ToString());
        }
    }

    private bool _disposed;
    public void Dispose()
    {
        // The flag makes a second Dispose a no-op, so an already disposed source is never touched
        // again.
        if (_disposed) return;
        _disposed = true;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
