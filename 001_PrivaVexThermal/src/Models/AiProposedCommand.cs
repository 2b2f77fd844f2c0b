using System.Text.Json.Serialization;
using PrivaVex.Core.Mvvm;

namespace PrivaVex.Thermal.Models;

/// <summary>
/// Represents a command proposed by the AI agent, with approval and execution state.
/// </summary>
public sealed class AiProposedCommand : ViewModelBase
{
    private bool _isApproved;
    private bool _isExecuting;
    private bool _isExecuted;
    private bool _isOutputExpanded;
    /// <summary>
    /// Null means there is no exit code yet. IsSuccessful needs exactly 0, and StatusText shows an
    /// empty code when a command has executed without one.
    /// </summary>
    private int? _exitCode;
    /// <summary>
    /// Starts empty, so HasOutput is false until output is assigned.
    /// </summary>
    private string _output = string.Empty;
    private long _durationMs;

    /// <summary>Gets a unique identifier for this command.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Gets or sets the shell/PowerShell command text.</summary>
    [JsonPropertyName("command")]
    public string CommandText { get; set; } = string.Empty;

    /// <summary>Gets or sets a human-readable description of what the command does.</summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>Gets or sets the risk level: Safe, Caution, or HighRisk.</summary>
    [JsonPropertyName("risk")]
    public string RiskLevel { get; set; } = "Safe";

    /// <summary>Gets or sets a value indicating whether the user has approved this command.</summary>
    public bool IsApproved
    {
        get => _isApproved;
        set
        {
            if (SetProperty(ref _isApproved, value))
            {
                // StatusText is computed, so every property it reads must raise its change; add a
                // notification whenever StatusText gains an input.
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>Gets or sets a value indicating whether this command is currently executing.</summary>
    public bool IsExecuting
    {
        get => _isExecuting;
        set
        {
            if (SetProperty(ref _isExecuting, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>Gets or sets a value indicating whether this command has been executed.</summary>
    public bool IsExecuted
    {
        get => _isExecuted;
        set
        {
            if (SetProperty(ref _isExecuted, value))
            {
                OnPropertyChanged(nameof(StatusText));
                // IsSuccessful reads IsExecuted and ExitCode, so both setters notify it.
                OnPropertyChanged(nameof(IsSuccessful));
                // The panel expands only on the change to true; resetting to false leaves it as it
                // is.
                if (value)
                {
                    IsOutputExpanded = true;
                }
            }
        }
    }

    /// <summary>Gets or sets a value indicating whether the terminal output area is expanded.</summary>
    public bool IsOutputExpanded
    {
        get => _isOutputExpanded;
        set => SetProperty(ref _isOutputExpanded, value);
    }

    /// <summary>Gets or sets the exit code returned after execution.</summary>
    public int? ExitCode
    {
        get => _exitCode;
        set
        {
            if (SetProperty(ref _exitCode, value))
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(IsSuccessful));
            }
        }
    }

    /// <summary>Gets or sets the captured terminal output text.</summary>
    public string Output
    {
        get => _output;
        set
        {
            if (SetProperty(ref _output, value))
            {
                OnPropertyChanged(nameof(HasOutput));
            }
        }
    }

    /// <summary>Gets a value indicating whether terminal output text is present.</summary>
    public bool HasOutput => !string.IsNullOrEmpty(Output);

    /// <summary>Gets or sets the duration in milliseconds of the execution.</summary>
    public long DurationMs
    {
        get => _durationMs;
        // StatusText reads DurationMs, but this setter does not notify it, so assign it before
        // IsExecuted or ExitCode for the text to show the final time.
        set => SetProperty(ref _durationMs, value);
    }

    /// <summary>Gets a value indicating whether the command executed successfully (exit code 0).</summary>
    public bool IsSuccessful => IsExecuted && ExitCode == 0;

    /// <summary>Gets a value based on RiskLevel denoting color: green (safe), yellow (caution), red (high risk).</summary>
    public string RiskBadgeColor => RiskLevel?.ToLowerInvariant() switch
    {
        "highrisk" or "danger" => "#E5534B",  // Red
        "caution" or "warning" => "#E5A93F",  // Yellow
        _ => "#3FBF6F"                        // Green
    };

    /// <summary>Gets a highly descriptive running status text.</summary>
    public string StatusText
    {
        get
        {
            // Running outranks everything else. Approval state is shown only before execution;
            // afterwards only the exit code decides the text.
            if (IsExecuting)
            {
                return "Running…";
            }

            if (!IsExecuted)
            {
                return IsApproved ? "Approved (Ready)" : "Requires Approval";
            }

            return ExitCode == 0
                ? $"Completed (0) in {DurationMs}ms"
                : $"Exit Code {ExitCode} ({DurationMs}ms)";
        }
    }
}
