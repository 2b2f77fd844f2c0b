using PrivaVex.Core.Diagnostics;

namespace PrivaVex.Tests.SoftwareRepair;

/// <summary>Stands in for the Windows tools: records each command and answers with made-up output.</summary>
internal sealed class RecordingRunner(Func<string, string, ProcessResult>? reply = null) : ProcessRunner("test-softwarerepair")
{
    public List<string> Commands { get; } = [];

    public override Task<ProcessResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken ct = default)
    {
        Commands.Add(fileName + " " + arguments);
        return Task.FromResult(reply?.Invoke(fileName, arguments) ?? new ProcessResult());
    }
}
