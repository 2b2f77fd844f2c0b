using System;
using System.Threading;
using System.Threading.Tasks;
using PrivaVex.Core.Diagnostics;

namespace PrivaVex.Migration.Services;

/// <summary>
/// Production <see cref="IDiskpartRunner"/> that drives the real <c>diskpart</c>
/// executable using a short-lived <see cref="ProcessRunner"/> through
/// <see cref="ScriptExecution.RunDiskpartAsync"/>. The runner is created per call and
/// disposed afterwards, so this class itself holds no long-lived process.
/// </summary>
internal sealed class ProcessDiskpartRunner : IDiskpartRunner
{
    private readonly Func<ProcessRunner> _runnerFactory;

    /// <summary>
    /// Creates a runner that obtains a fresh <see cref="ProcessRunner"/> for each
    /// invocation from the supplied factory.
    /// </summary>
    internal ProcessDiskpartRunner(Func<ProcessRunner> runnerFactory)
    {
        // Validated at construction so a missing factory fails here rather than on the first
        // script run.
        _runnerFactory = runnerFactory ?? throw new ArgumentNullException(nameof(runnerFactory));
    }

    public async Task<ProcessResult> RunScriptAsync(string script, CancellationToken ct = default)
    {
        using ProcessRunner runner = _runnerFactory();
        // Awaiting inside the using scope keeps the runner alive until diskpart finishes.
        // Returning the task unawaited would dispose the runner mid-run.
        return await ScriptExecution.RunDiskpartAsync(runner, script, ct).ConfigureAwait(false);
    }
}
