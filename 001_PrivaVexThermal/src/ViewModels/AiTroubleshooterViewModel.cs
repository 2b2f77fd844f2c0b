/*
 * Drives a WPF troubleshooting chat in which a technician sends a diagnostic prompt to a remote AI
 * service, gets back an analysis and a list of proposed commands, runs those commands locally, and
 * can send their outputs back for another round. Most actions first pass
 * EnsureTechnicianAuthenticated, which reads the shared static TechnicianAuthSession, and an idle
 * DispatcherTimer locks that session after 15 minutes. Long-running operations share one IsBusy
 * flag and the single CancellationTokenSource in _activeCts; each operation replaces the source
 * when it starts and clears IsBusy in its finally only if its token is still the current one.
 * Credentials are fetched from the configured endpoint before the first prompt, and health
 * benchmarks, ticket sync and a password-keyed local session archive complete the workflow.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PrivaVex.Core.Configuration;
using PrivaVex.Core.Mvvm;
using PrivaVex.Thermal.Models;
using PrivaVex.Thermal.Services;
using PrivaVex.Thermal.Views;

namespace PrivaVex.Thermal.ViewModels;

public sealed class AiTroubleshooterViewModel : ViewModelBase
{
    private readonly IAiTroubleshooterService _service;
    private readonly HealthBenchmarkService _benchmarkService = new(null, null);
    private readonly LocalSessionArchiveService _archiveService = new();
    private readonly Action? _closeAction;
    private readonly Func<bool>? _authPromptAction;
    private readonly AppConfig _config;
    /// <summary>
    /// Null when no WPF Application exists at construction time, which is why LockSession and
    /// ResetIdleTimer reach it only through null checks.
    /// </summary>
    private readonly DispatcherTimer _idleTimer;
    /// <summary>
    /// One source shared by the benchmark, prompt and command operations. Each start disposes the
    /// previous source and creates a new one, so its Token doubles as an identity for the operation
    /// that currently owns IsBusy.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    /// <summary>
    /// Null until FetchConfigAsync succeeds once. A later failed fetch leaves the previous value in
    /// place, because the field is assigned only after FetchCredentialsAsync returns.
    /// </summary>
    private AiCredentialConfig? _credentials;

    public ObservableCollection<AiChatMessage> ChatMessages { get; } = new();
    public ObservableCollection<AiProposedCommand> ProposedCommands { get; } = new();

    public AiTroubleshooterViewModel(
        string? initialPrompt = null,
        string? contextSummary = null,
        IAiTroubleshooterService? service = null,
        Action? closeAction = null,
        Func<bool>? authPromptAction = null)
    {
        // The service is injectable so a caller can supply its own implementation; when omitted,
        // the concrete AiTroubleshooterService is used.
        _service = service ?? new AiTroubleshooterService();
        _closeAction = closeAction;
        _authPromptAction = authPromptAction;
        _config = AppConfig.Load();
        // A non-blank GatewayUrl wins. For example, a GatewayUrl of "   " counts as blank, so
        // ConfigEndpointUrl is used instead.
        _endpointUrl = !string.IsNullOrWhiteSpace(_config.Ai.GatewayUrl)
            ? _config.Ai.GatewayUrl
            : _config.Ai.ConfigEndpointUrl;

        // The default prompt pre-fills the input box so SendPromptCommand can run as soon as the
        // view opens.
        _promptInput = initialPrompt ??
            "The customer's laptop shuts down unexpectedly without clear warnings. Please check power sources, battery status, thermal throttling records, and Windows system integrity.";
        _contextSummary = contextSummary ?? string.Empty;

        // Most CanExecute predicates read IsBusy, so the IsBusy setter must raise
        // CanExecuteChanged on each of these commands whenever the flag flips.
        FetchConfigCommand = new AsyncRelayCommand(FetchConfigAsync, () => !IsBusy);
        SendPromptCommand = new AsyncRelayCommand(SendPromptAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(PromptInput));
        // The returned task is discarded on purpose: ExecuteCommandAsync catches its own
        // exceptions and reports them through StatusMessage.
        ExecuteSingleCommand = new RelayCommand<AiProposedCommand>(cmd => _ = ExecuteCommandAsync(cmd), cmd => cmd != null && !IsBusy);
        ApproveAndExecuteAllCommand = new AsyncRelayCommand(ApproveAndExecuteAllAsync, () => !IsBusy && ProposedCommands.Any(c => !c.IsExecuted));
        SendOutputsBackCommand = new AsyncRelayCommand(SendOutputsBackAsync, () => !IsBusy && ProposedCommands.Any(c => c.IsExecuted));
        NewChatCommand = new RelayCommand(StartNewChat, () => !IsBusy);
        ExecuteQuickPromptCommand = new RelayCommand<string>(prompt => _ = ExecuteQuickPromptAsync(prompt), _ => !IsBusy);
        CopyCommandTextCommand = new RelayCommand<string>(CopyCommandText);
        ToggleOutputExpansionCommand = new RelayCommand<AiProposedCommand>(ToggleOutputExpansion);
        UnlockCommand = new RelayCommand(PromptUnlock);
        LockCommand = new RelayCommand(LockSession);
        StopCommand = new RelayCommand(StopCurrentOperation, () => IsBusy);
        RunHealthBenchmarkCommand = new AsyncRelayCommand(RunHealthBenchmarkAsync, () => !IsBusy);
        SyncToTicketCommand = new RelayCommand(OpenTicketSyncDialog, () => !IsBusy);
        ViewArchivedSessionsCommand = new AsyncRelayCommand(ViewArchivedSessionsAsync, () => !IsBusy);
        OpenTokenConfigCommand = new RelayCommand(OpenTokenConfig);
        CloseCommand = new RelayCommand(() => _closeAction?.Invoke());

        try
        {
            if (Application.Current != null)
            {
                // Creating a DispatcherTimer needs a running Application. Any failure here is
                // swallowed, which leaves _idleTimer null and disables auto-lock.
                _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
                _idleTimer.Tick += (_, _) =>
                {
                    if (IsAuthenticated)
                    {
                        LockSession();
                        StatusMessage = "Session auto-locked due to inactivity. Technician password required.";
                    }
                };
                // The timer starts only if a session was already authenticated when the view model
                // was built; otherwise PromptUnlock and later calls to ResetIdleTimer start it.
                if (IsAuthenticated) _idleTimer.Start();
            }
        }
        catch { }

        // HasMessages and HasNoMessages are computed from Count, so they need an explicit change
        // notification on every add, remove or Clear.
        ChatMessages.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasMessages));
            OnPropertyChanged(nameof(HasNoMessages));
        };

        // Approve-all and send-back depend on the list's contents. Changes to a command's
        // IsExecuted flag do not fire this event, so the execute methods raise these notifications
        // again in their finally blocks.
        ProposedCommands.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasProposedCommands));
            ApproveAndExecuteAllCommand.RaiseCanExecuteChanged();
            SendOutputsBackCommand.RaiseCanExecuteChanged();
        };
    }

    public bool HasMessages => ChatMessages.Count > 0;
    public bool HasNoMessages => ChatMessages.Count == 0;

    private string _endpointUrl;
    public string EndpointUrl
    {
        get => _endpointUrl;
        set => SetProperty(ref _endpointUrl, value);
    }

    private bool _isLoadingConfig;
    public bool IsLoadingConfig
    {
        get => _isLoadingConfig;
        private set => SetProperty(ref _isLoadingConfig, value);
    }

    private bool _isConfigLoaded;
    public bool IsConfigLoaded
    {
        get => _isConfigLoaded;
        private set
        {
            if (SetProperty(ref _isConfigLoaded, value))
            {
                OnPropertyChanged(nameof(ConnectionBadgeColor));
            }
        }
    }

    private string _configStatus = "Offline";
    public string ConfigStatus
    {
        get => _configStatus;
        private set
        {
            SetProperty(ref _configStatus, value);
        }
    }

    private string _configStatusDetails = string.Empty;
    public string ConfigStatusDetails
    {
        get => _configStatusDetails;
        private set => SetProperty(ref _configStatusDetails, value);
    }

    public string ConnectionBadgeColor
    {
        get
        {
            if (!IsConfigLoaded) return "#E5A93F"; // Amber warning
            return "#3FBF6F"; // Green gateway connected
        }
    }

    public bool IsAuthenticated => TechnicianAuthSession.IsAuthenticated;
    public bool IsLocked => !TechnicianAuthSession.IsAuthenticated;

    private string _promptInput;
    public string PromptInput
    {
        get => _promptInput;
        set
        {
            if (SetProperty(ref _promptInput, value))
            {
                SendPromptCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _contextSummary;
    public string ContextSummary
    {
        get => _contextSummary;
        set => SetProperty(ref _contextSummary, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
                FetchConfigCommand.RaiseCanExecuteChanged();
                SendPromptCommand.RaiseCanExecuteChanged();
                StopCommand.RaiseCanExecuteChanged();
                RunHealthBenchmarkCommand.RaiseCanExecuteChanged();
                SyncToTicketCommand.RaiseCanExecuteChanged();
                ViewArchivedSessionsCommand.RaiseCanExecuteChanged();
                ExecuteSingleCommand.RaiseCanExecuteChanged();
                ApproveAndExecuteAllCommand.RaiseCanExecuteChanged();
                SendOutputsBackCommand.RaiseCanExecuteChanged();
                NewChatCommand.RaiseCanExecuteChanged();
                ExecuteQuickPromptCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    private string _statusMessage = string.Empty;
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    private AiProposedCommand? _selectedCommand;
    public AiProposedCommand? SelectedCommand
    {
        get => _selectedCommand;
        set => SetProperty(ref _selectedCommand, value);
    }

    public bool HasProposedCommands => ProposedCommands.Count > 0;

    /// <summary>
    /// A token can come from the fetched credentials (client token or API key) or from
    /// configuration. This getter calls AppConfig.Load() on every read instead of using the _config
    /// snapshot taken in the constructor, so a token stored after construction can count here.
    /// </summary>
    public bool IsTokenConfigured => !string.IsNullOrWhiteSpace(_credentials?.ClientToken) || 
                                     !string.IsNullOrWhiteSpace(_credentials?.ApiKey) ||
                                     !string.IsNullOrWhiteSpace(AppConfig.Load().Ai.ClientToken);

    /// <summary>
    /// The fallback order is: the model from the fetched credentials, then the configured default
    /// model, then the literal "gpt-4o".
    /// </summary>
    public string ModelName => _credentials?.Model ?? _config.Ai.DefaultModel ?? "gpt-4o";
    public string GatewayHost
    {
        get
        {
            try
            {
                // A relative or malformed EndpointUrl makes TryCreate return false, so the literal
                // host below is shown instead.
                if (!string.IsNullOrWhiteSpace(EndpointUrl) && 
                    Uri.TryCreate(EndpointUrl, UriKind.Absolute, out var uri))
                {
                    return uri.Host;
                }
            }
            catch { }
            return "ai-gateway.example";
        }
    }

    public AsyncRelayCommand FetchConfigCommand { get; }
    public AsyncRelayCommand SendPromptCommand { get; }
    public RelayCommand<AiProposedCommand> ExecuteSingleCommand { get; }
    public AsyncRelayCommand ApproveAndExecuteAllCommand { get; }
    public AsyncRelayCommand SendOutputsBackCommand { get; }
    public RelayCommand NewChatCommand { get; }
    public RelayCommand<string> ExecuteQuickPromptCommand { get; }
    public RelayCommand<string> CopyCommandTextCommand { get; }
    public RelayCommand<AiProposedCommand> ToggleOutputExpansionCommand { get; }
    public RelayCommand UnlockCommand { get; }
    public RelayCommand LockCommand { get; }
    public RelayCommand StopCommand { get; }
    public AsyncRelayCommand RunHealthBenchmarkCommand { get; }
    public RelayCommand SyncToTicketCommand { get; }
    public AsyncRelayCommand ViewArchivedSessionsCommand { get; }
    public RelayCommand OpenTokenConfigCommand { get; }
    public RelayCommand CloseCommand { get; }

    private int? _currentHealthScore;
    public int? CurrentHealthScore => _currentHealthScore;

    private HealthBenchmarkReport? _lastBenchmark;
    public HealthBenchmarkReport? LastBenchmark => _lastBenchmark;

    /// <summary>
    /// The auth state lives in the static TechnicianAuthSession rather than in a backing field, so
    /// bindings learn of changes only through this explicit notification.
    /// </summary>
    public void RefreshAuthState()
    {
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(IsLocked));
    }

    private void PromptUnlock()
    {
        // After a successful unlock, the idle timer is restarted and credentials are fetched
        // again; the fetch task is not awaited, so the unlock returns right away.
        if (EnsureTechnicianAuthenticated())
        {
            RefreshAuthState();
            ResetIdleTimer();
            // Re-fetch config after auth
            FetchConfigAsync();
        }
    }

    private void LockSession()
    {
        // Stopping the timer first keeps it from firing again while the session is being cleared.
        // Cancelling _activeCts asks any running operation to stop, and the try/catch absorbs an
        // error thrown if the source has already been disposed.
        _idleTimer?.Stop();
        try { _activeCts?.Cancel(); } catch { }
        TechnicianAuthSession.Clear();
        RefreshAuthState();
        StatusMessage = "OBLAVIO AI session locked. Technician password required.";
    }

    private void ResetIdleTimer()
    {
        try
        {
            // Calling Stop and then Start restarts the full 15-minute interval. Nothing happens
            // while locked, so activity never re-arms the timer without a session.
            if (_idleTimer != null && IsAuthenticated)
            {
                _idleTimer.Stop();
                _idleTimer.Start();
            }
        }
        catch { }
    }

    /// <summary>
    /// IsBusy is cleared at once, without waiting for the running operation to observe the
    /// cancellation. That operation's own finally block leaves IsBusy alone if another operation
    /// has started since.
    /// </summary>
    public void StopCurrentOperation()
    {
        if (!IsBusy) return;
        try
        {
            _activeCts?.Cancel();
            StatusMessage = "Operation cancelled mid-way by technician.";
            ChatMessages.Add(new AiChatMessage
            {
                Role = "assistant",
                Content = "[Operation Stopped]: Consultation or command execution was terminated mid-way by the technician.",
                Timestamp = DateTime.Now
            });
        }
        catch (Exception ex)
        {
            StatusMessage = "Stop request error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OpenTokenConfig()
    {
        // A WPF dialog must be created on an STA thread; on any other thread the method returns
        // and IsTokenConfigured stays as it was, which SendPromptAsync checks afterwards.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) return;
        var dlg = new SetClientTokenDialog(_service);
        if (dlg.ShowDialog() == true)
        {
            OnPropertyChanged(nameof(IsTokenConfigured));
            // Refresh health badge & model info immediately after registration/configuration
            _ = FetchConfigAsync();
        }
    }

    private void StartNewChat()
    {
        if (ChatMessages.Count > 0)
        {
            // The archive call reads ChatMessages and ProposedCommands synchronously before its
            // first await, so its record is built from the old session before the Clear calls
            // below empty them.
            _ = AutoArchiveCurrentSessionAsync();
        }

        ChatMessages.Clear();
        ProposedCommands.Clear();
        SelectedCommand = null;
        _lastBenchmark = null;
        _currentHealthScore = null;
        PromptInput = string.Empty;
        ContextSummary = string.Empty;
        StatusMessage = "Ready for a new PC diagnostic session.";
        OnPropertyChanged(nameof(HasProposedCommands));
        OnPropertyChanged(nameof(HasMessages));
        OnPropertyChanged(nameof(HasNoMessages));
        OnPropertyChanged(nameof(CurrentHealthScore));
        OnPropertyChanged(nameof(LastBenchmark));
    }

    public async Task RunHealthBenchmarkAsync()
    {
        if (IsBusy) return;

        if (!EnsureTechnicianAuthenticated())
        {
            StatusMessage = "Technician authentication required to run PC health benchmark.";
            return;
        }
        ResetIdleTimer();

        IsBusy = true;
        StatusMessage = "⚡ Running 1-Click Full PC Health Benchmark (Battery, Storage SMART, Thermals, Event 41)...";

        // Disposing the source replaced here is safe for earlier operations, because each of them
        // keeps its own copy of its token in a local variable.
        _activeCts?.Dispose();
        _activeCts = new CancellationTokenSource();
        var ct = _activeCts.Token;

        try
        {
            var report = await _benchmarkService.RunBenchmarkAsync(ct);
            _lastBenchmark = report;
            _currentHealthScore = report.OverallScore;
            OnPropertyChanged(nameof(CurrentHealthScore));
            OnPropertyChanged(nameof(LastBenchmark));

            var assistantMessage = new AiChatMessage
            {
                Role = "assistant",
                Content = $"⚡ PriraTia AI Hardware Health Audit Completed\n\n" +
                          $"Overall PC Health Score: {report.OverallScore}/100 [{report.HealthGrade}]\n\n" +
                          $"[CUSTOMER SUMMARY ASSESSMENT]\n{report.CustomerSummary}\n\n" +
                          $"[DETAILED DIAGNOSTIC TELEMETRY]\n{report.TechnicalReport}",
                Timestamp = DateTime.Now
            };
            ChatMessages.Add(assistantMessage);
            StatusMessage = $"✓ PC Health Benchmark completed: Score {report.OverallScore}/100 ({report.HealthGrade}). Ready to sync to ticket.";

            _ = AutoArchiveCurrentSessionAsync();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "PC Health Benchmark stopped by technician.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Benchmark error: " + ex.Message;
        }
        finally
        {
            // Example: a benchmark starts with token A, the technician presses Stop (IsBusy
            // becomes false) and sends a prompt with token B. When the benchmark's finally runs,
            // _activeCts.Token is B rather than A, so IsBusy stays true for the prompt.
            if (_activeCts?.Token == ct) IsBusy = false;
        }
    }

    public void OpenTicketSyncDialog()
    {
        if (!EnsureTechnicianAuthenticated())
        {
            StatusMessage = "Technician authentication required to sync ticket diagnostics.";
            return;
        }
        ResetIdleTimer();

        // The customer summary comes from the last benchmark; if there is none or it is blank, the
        // last assistant message is used, and failing that a fixed sentence.
        string customerSummary = _lastBenchmark?.CustomerSummary ?? string.Empty;
        if (string.IsNullOrWhiteSpace(customerSummary))
        {
            var lastAssistantMsg = ChatMessages.LastOrDefault(m => m.IsAssistant);
            customerSummary = lastAssistantMsg?.Content ?? "PC hardware and system diagnostic assessment completed.";
        }

        // The technical log is built in this order: the benchmark report (if any), the full
        // timestamped chat transcript, and then every proposed command with its exit code,
        // duration and trimmed output. Commands that were never run are listed as well.
        var techLog = new StringBuilder();
        if (_lastBenchmark != null)
        {
            techLog.AppendLine(_lastBenchmark.TechnicalReport);
            techLog.AppendLine();
        }

        techLog.AppendLine("=== [OBLAVIO AI CONVERSATION & AUDIT HISTORY] ===");
        foreach (var msg in ChatMessages)
        {
            techLog.AppendLine($"[{msg.Timestamp:HH:mm:ss}] {msg.Role.ToUpperInvariant()}: {msg.Content}");
        }

        if (ProposedCommands.Count > 0)
        {
            techLog.AppendLine();
            techLog.AppendLine("=== [EXECUTED COMMANDS] ===");
            foreach (var cmd in ProposedCommands)
            {
                techLog.AppendLine($"CMD: {cmd.CommandText} | Exit: {cmd.ExitCode} | Dur: {cmd.DurationMs}ms");
                if (!string.IsNullOrWhiteSpace(cmd.Output))
                {
                    techLog.AppendLine($"OUT: {cmd.Output.Trim()}");
                }
            }
        }

        // The health score may be null when no benchmark has run in this session.
        var dlg = new TicketSyncDialog(customerSummary, techLog.ToString().Trim(), _currentHealthScore);
        if (Application.Current?.MainWindow != null)
        {
            dlg.Owner = Application.Current.MainWindow;
        }
        dlg.ShowDialog();
    }

    private async Task AutoArchiveCurrentSessionAsync()
    {
        try
        {
            var password = TechnicianAuthSession.AuthenticatedHash;
            // The authenticated hash is the archive key, so nothing is saved while locked or when
            // the chat is empty.
            if (string.IsNullOrWhiteSpace(password) || ChatMessages.Count == 0) return;

            // The title reflects the last benchmark score when there is one. Each archived message
            // carries the full list of current proposed command texts.
            var record = new ArchivedSessionRecord
            {
                Title = _lastBenchmark != null 
                    ? $"Audit: Score {_lastBenchmark.OverallScore}/100" 
                    : "Diagnostic Session",
                CreatedAt = DateTime.Now,
                HealthScore = _currentHealthScore,
                Messages = ChatMessages.Select(m => new ArchivedMessageRecord
                {
                    Role = m.Role,
                    Content = m.Content,
                    Timestamp = m.Timestamp,
                    Commands = ProposedCommands.Select(c => c.CommandText).ToList()
                }).ToList()
            };

            // Errors from saving are swallowed, because this method is started fire-and-forget
            // from StartNewChat and RunHealthBenchmarkAsync, where nothing awaits it.
            await _archiveService.SaveSessionAsync(record, password, default);
        }
        catch { }
    }

    public async Task ViewArchivedSessionsAsync()
    {
        if (!EnsureTechnicianAuthenticated())
        {
            StatusMessage = "Technician authentication required to view encrypted archives.";
            return;
        }
        ResetIdleTimer();

        var password = TechnicianAuthSession.AuthenticatedHash;
        // This check repeats after authentication because the auth session may report
        // authenticated without a stored hash, and the archive cannot be read without a key.
        if (string.IsNullOrWhiteSpace(password)) return;

        try
        {
            var sessions = await _archiveService.ListSessionsAsync(password);
            if (sessions.Count == 0)
            {
                MessageBox.Show("No archived diagnostic sessions found on this device.", "Session Archives", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Found {sessions.Count} encrypted session(s) in local archive:\n");
            // The header reports the full count but the list shows at most ten entries; for
            // example, 25 archives give "Found 25" followed by ten bullets.
            foreach (var s in sessions.Take(10))
            {
                sb.AppendLine($"• {s.DisplayText}");
            }
            sb.AppendLine("\n(Encrypted with Technician AES Key in %LocalAppData%\\PrivaVex\\Sessions)");

            MessageBox.Show(sb.ToString(), "Encrypted Local Session Archives", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to read session archives: " + ex.Message;
        }
    }

    private async Task ExecuteQuickPromptAsync(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return;
        PromptInput = prompt;
        await SendPromptAsync();
    }

    private void CopyCommandText(string? commandText)
    {
        if (string.IsNullOrEmpty(commandText)) return;
        try
        {
            // Clipboard access needs an STA thread, so from any other thread the call is
            // marshalled to the application dispatcher.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                Clipboard.SetText(commandText);
            }
            else
            {
                Application.Current?.Dispatcher.Invoke(() => Clipboard.SetText(commandText));
            }
            StatusMessage = "Command copied to clipboard.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Unable to copy to clipboard: " + ex.Message;
        }
    }

    private void ToggleOutputExpansion(AiProposedCommand? cmd)
    {
        if (cmd is null) return;
        cmd.IsOutputExpanded = !cmd.IsOutputExpanded;
    }

    private bool EnsureTechnicianAuthenticated()
    {
        // The order of checks is: an existing session, then the injected prompt delegate, then the
        // built-in password dialog (STA threads only). When a delegate is supplied, the dialog is
        // never shown.
        if (TechnicianAuthSession.IsAuthenticated)
        {
            RefreshAuthState();
            return true;
        }

        if (_authPromptAction != null)
        {
            var result = _authPromptAction();
            if (!result)
            {
                StatusMessage = "OBLAVIO AI access requires a valid technician password.";
            }
            RefreshAuthState();
            return result;
        }

        // The dialog is only attempted on an STA thread; on any other thread, or when the dialog
        // is cancelled, control falls through to the failure path below.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            var passwordWindow = new TechnicianPasswordDialog(null)
            {
                Owner = Application.Current?.MainWindow
            };

            if (passwordWindow.ShowDialog() == true)
            {
                RefreshAuthState();
                return true;
            }
        }

        StatusMessage = "OBLAVIO AI access requires a valid technician password.";
        OnPropertyChanged(nameof(IsAuthenticated));
        return false;
    }

    public async Task FetchConfigAsync()
    {
        IsLoadingConfig = true;
        ConfigStatus = "Connecting…";
        ConfigStatusDetails = "Connecting to OBLAVIO AI Gateway at ai-gateway.example…";

        try
        {
            // IsConfigLoaded becomes true whenever credentials arrive, even without a token, so
            // the badge turns green while the status text below still says "Token Required". This
            // method never touches IsBusy.
            _credentials = await _service.FetchCredentialsAsync(EndpointUrl);
            IsConfigLoaded = true;
            OnPropertyChanged(nameof(ModelName));
            OnPropertyChanged(nameof(GatewayHost));
            OnPropertyChanged(nameof(IsTokenConfigured));

            if (!IsTokenConfigured)
            {
                ConfigStatus = "Token Required";
                ConfigStatusDetails = "Client access token is required to chat with OBLAVIO AI. Click '🔑 Token' to auto-sync.";
                StatusMessage = "Client token required. Please click '🔑 Token' to auto-sync or configure.";
            }
            else
            {
                ConfigStatus = "Connected";
                ConfigStatusDetails = "Gateway: " + _credentials.BaseUrl + " | Model: " + _credentials.Model;
                StatusMessage = "OBLAVIO AI Gateway ready.";
            }
        }
        catch (Exception ex)
        {
            // On failure, only the status fields and IsConfigLoaded are reset; any earlier
            // _credentials value remains in place.
            IsConfigLoaded = false;
            ConfigStatus = "Offline";
            ConfigStatusDetails = "Connection error: " + ex.Message;
            StatusMessage = "Unable to connect to gateway: " + ex.Message;
        }
        finally
        {
            IsLoadingConfig = false;
        }
    }

    public async Task SendPromptAsync()
    {
        // The guard is repeated here because SendPromptAsync is also called directly by
        // ExecuteQuickPromptAsync and SendOutputsBackAsync, not only through the command.
        if (string.IsNullOrWhiteSpace(PromptInput)) return;
        if (!EnsureTechnicianAuthenticated()) return;
        ResetIdleTimer();

        // Credentials are fetched on demand. If the fetch fails, FetchConfigAsync has already set
        // the status message, so the method just returns.
        if (_credentials == null || !IsTokenConfigured)
        {
            await FetchConfigAsync();
            if (_credentials == null) return;
        }

        // If no token is available after the fetch, the token dialog gets one chance to supply it.
        // The dialog also returns immediately on a non-STA thread, in which case the check below
        // fails.
        if (!IsTokenConfigured)
        {
            OpenTokenConfig();
            if (!IsTokenConfigured)
            {
                StatusMessage = "OBLAVIO AI client token (oblavio_live_...) is required to start diagnostic chat.";
                return;
            }
        }

        // The credentials object carries the current session hash into ConsultAiAsync; an empty
        // string is sent when the session holds none.
        _credentials.PasswordHash = TechnicianAuthSession.AuthenticatedHash ?? string.Empty;

        var userText = PromptInput.Trim();
        // The user message is added before the call, so the ChatMessages.ToList() snapshot passed
        // to ConsultAiAsync already ends with this prompt.
        ChatMessages.Add(new AiChatMessage { Role = "user", Content = userText, Timestamp = DateTime.Now });
        PromptInput = string.Empty;

        IsBusy = true;
        StatusMessage = "Consulting PriraTia AI diagnostic model…";

        _activeCts?.Dispose();
        _activeCts = new CancellationTokenSource();
        var ct = _activeCts.Token;

        try
        {
            // The analysis text becomes an assistant message, and the proposed commands replace
            // the previous list rather than being appended to it.
            var response = await _service.ConsultAiAsync(userText, ContextSummary, ChatMessages.ToList(), _credentials, ct);

            ChatMessages.Add(new AiChatMessage { Role = "assistant", Content = response.Analysis, Timestamp = DateTime.Now });

            ProposedCommands.Clear();
            foreach (var cmd in response.ProposedCommands)
            {
                ProposedCommands.Add(cmd);
            }
            OnPropertyChanged(nameof(HasProposedCommands));

            SelectedCommand = ProposedCommands.FirstOrDefault();
            StatusMessage = $"PriraTia AI proposed {response.ProposedCommands.Count} action command(s).";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "AI consultation cancelled by technician.";
        }
        catch (UnauthorizedAccessException ex)
        {
            // An UnauthorizedAccessException from the service ends the local technician session,
            // so the next action asks for the password again.
            TechnicianAuthSession.Clear();
            OnPropertyChanged(nameof(IsAuthenticated));
            ChatMessages.Add(new AiChatMessage { Role = "assistant", Content = "[Authentication Error]: " + ex.Message, Timestamp = DateTime.Now });
            StatusMessage = "Technician authentication expired or rejected. Please re-authenticate.";
        }
        catch (Exception ex)
        {
            ChatMessages.Add(new AiChatMessage { Role = "assistant", Content = "[OBLAVIO AI Gateway Error]: " + ex.Message, Timestamp = DateTime.Now });
            StatusMessage = "AI consultation failed: " + ex.Message;
        }
        finally
        {
            // IsBusy is cleared only if no newer operation has replaced _activeCts; otherwise the
            // newer operation's own finally handles it.
            if (_activeCts?.Token == ct) IsBusy = false;
        }
    }

    public async Task ExecuteCommandAsync(AiProposedCommand? command)
    {
        // The IsBusy guard matters here because ExecuteSingleCommand launches this method without
        // awaiting it, so two quick clicks could otherwise overlap.
        if (command is null || IsBusy) return;

        if (!EnsureTechnicianAuthenticated())
        {
            StatusMessage = "Technician authentication required to execute diagnostic commands.";
            return;
        }
        ResetIdleTimer();
        
        IsBusy = true;
        // The command is flagged as approved before it runs, so a run that is cancelled or fails
        // still shows as approved.
        command.IsApproved = true;
        StatusMessage = "Executing: " + command.CommandText + "…";

        _activeCts?.Dispose();
        _activeCts = new CancellationTokenSource();
        var ct = _activeCts.Token;

        try
        {
            await _service.ExecuteCommandAsync(command, ct);
            StatusMessage = $"Command completed with Exit Code {command.ExitCode}.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Command execution stopped by technician.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Command execution error: " + ex.Message;
        }
        finally
        {
            if (_activeCts?.Token == ct) IsBusy = false;
            // These are raised on every exit path because the service updates the command's
            // IsExecuted flag, which ProposedCommands' CollectionChanged handler does not see.
            ApproveAndExecuteAllCommand.RaiseCanExecuteChanged();
            SendOutputsBackCommand.RaiseCanExecuteChanged();
        }
    }

    public async Task ApproveAndExecuteAllAsync()
    {
        if (IsBusy) return;

        // The snapshot is taken before any await, so the loop is not affected if ProposedCommands
        // is replaced while the batch runs. Example: with three unexecuted commands, the status
        // reads "Executing (1/3)", then "(2/3)", then "(3/3)".
        var unexecuted = ProposedCommands.Where(c => !c.IsExecuted).ToList();
        if (unexecuted.Count == 0) return;

        if (!EnsureTechnicianAuthenticated())
        {
            StatusMessage = "Technician authentication required to execute diagnostic commands.";
            return;
        }
        ResetIdleTimer();

        IsBusy = true;
        _activeCts?.Dispose();
        _activeCts = new CancellationTokenSource();
        var ct = _activeCts.Token;

        int count = 0;
        try
        {
            foreach (var cmd in unexecuted)
            {
                // Cancellation is checked between commands, so a stop takes effect after the
                // current command finishes, unless the service itself throws
                // OperationCanceledException.
                if (ct.IsCancellationRequested) break;
                
                cmd.IsApproved = true;
                StatusMessage = $"Executing ({++count}/{unexecuted.Count}): {cmd.Description}…";
                await _service.ExecuteCommandAsync(cmd, ct);
            }

            // This runs after a normal loop exit or a break, and the token's state decides whether
            // the batch counts as stopped or as complete.
            StatusMessage = ct.IsCancellationRequested 
                ? "Batch execution stopped by technician." 
                : $"All {unexecuted.Count} approved command(s) executed.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Batch execution stopped by technician.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Command execution error: " + ex.Message;
        }
        finally
        {
            if (_activeCts?.Token == ct) IsBusy = false;
            ApproveAndExecuteAllCommand.RaiseCanExecuteChanged();
            SendOutputsBackCommand.RaiseCanExecuteChanged();
        }
    }

    public async Task SendOutputsBackAsync()
    {
        // This guard is needed because SendPromptAsync, called below, does not check IsBusy
        // itself. With null credentials the method returns silently.
        if (_credentials == null || IsBusy) return;

        var sb = new StringBuilder();
        sb.AppendLine("COMMAND EXECUTION RESULTS ON PC:");
        // The results block includes every proposed command, executed or not; commands that were
        // never run are included with whatever exit code, duration and output they hold.
        foreach (var cmd in ProposedCommands)
        {
            sb.AppendLine($"[COMMAND]: {cmd.CommandText}");
            sb.AppendLine($"[EXIT CODE]: {cmd.ExitCode} (Duration: {cmd.DurationMs}ms)");
            sb.AppendLine($"[OUTPUT]:\n{cmd.Output}");
            sb.AppendLine("--------------------------------------------------");
        }
        sb.AppendLine("Please analyze the outputs above and determine if the root cause is resolved or what next steps are needed.");

        PromptInput = "Here are the execution results of the approved commands on the customer PC. Please provide further technical analysis and next steps.";
        // The results go into ContextSummary while PromptInput gets the short fixed request, so
        // SendPromptAsync records only the short request as the user message, and the results are
        // passed to ConsultAiAsync as its context argument.
        ContextSummary = sb.ToString();
        await SendPromptAsync();
    }
}
