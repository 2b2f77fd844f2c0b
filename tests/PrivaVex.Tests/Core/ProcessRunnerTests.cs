/*
 * Runs real child processes through ProcessRunner using sh, so these tests need a POSIX shell on
 * the path. They cover the returned record (exit code, separate stdout and stderr, timeout flag)
 * and the optional log callback. They also cover killing on timeout, cancellation and a program
 * that does not exist.
 */
using System.ComponentModel;
using System.Diagnostics;
using PrivaVex.Core.Diagnostics;
using Xunit;

namespace PrivaVex.Tests.Core;

public sealed class ProcessRunnerTests
{
    /// <summary>
    /// This is long enough that only the test that sets its own short limit ever reaches a timeout.
    /// </summary>
    private static readonly TimeSpan Generous = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task RunAsync_CapturesExitCodeAndBothStreams()
    {
        var logged = new List<string>();
        using var runner = new ProcessRunner("test-run", logged.Add);

        ProcessResult result = await runner.RunAsync("sh", "-c \"echo out; echo err >&2; exit 3\"", Generous);

        Assert.Equal((3, "out", "err", false), (result.ExitCode, result.StdOut.Trim(), result.StdErr.Trim(), result.TimedOut));
        // The log callback receives the command line, prefixed with '> '.
        Assert.Contains(logged, line => line.StartsWith("> sh -c", StringComparison.Ordinal));
    }

    [Fact]
    public async Task RunAsync_PastTheTimeout_KillsAndReportsTimedOut()
    {
        using var runner = new ProcessRunner("test-timeout");
        var watch = Stopwatch.StartNew();

        ProcessResult result = await runner.RunAsync("sh", "-c \"echo started; sleep 30\"", TimeSpan.FromMilliseconds(500));

        Assert.True(result.TimedOut);
        // A killed process reports exit code -1, and the output it wrote before the kill is still
        // returned.
        Assert.Equal(-1, result.ExitCode);
        Assert.Equal("started", result.StdOut.Trim());
        // The 15 s bound shows that the runner stops at the 500 ms limit instead of waiting out
        // sleep 30.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task RunAsync_Cancelled_Throws()
    {
        using var runner = new ProcessRunner("test-cancel");
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => runner.RunAsync("sleep", "30", Generous, cts.Token));
    }

    [Fact]
    public async Task RunAsync_MissingProgram_ThrowsWin32Exception()
    {
        using var runner = new ProcessRunner("test-missing");

        // Starting a program that does not exist makes Process.Start raise Win32Exception, and
        // RunAsync passes it on instead of returning a result.
        await Assert.ThrowsAsync<Win32Exception>(
            () => runner.RunAsync("privavex-no-such-tool", string.Empty, Generous));
    }
}
