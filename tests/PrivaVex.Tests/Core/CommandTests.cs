/*
 * Checks the MVVM command types. RelayCommand must follow its predicate and raise
 * CanExecuteChanged only on request, RelayCommand<T> must handle a parameter of the wrong type,
 * and AsyncRelayCommand must disable itself while running and hand a thrown exception to
 * OnException.
 */
using PrivaVex.Core.Mvvm;
using Xunit;

namespace PrivaVex.Tests.Core;

public sealed class CommandTests
{
    [Fact]
    public void RelayCommand_FollowsItsPredicateAndRaisesOnRequest()
    {
        bool busy = true;
        int runs = 0, raised = 0;
        var command = new RelayCommand(() => runs++, () => !busy);
        command.CanExecuteChanged += (_, _) => raised++;

        // busy is still true here, so this call must not run the action; runs reaches 1 only
        // through the second Execute.
        command.Execute(null);
        busy = false;
        command.RaiseCanExecuteChanged();
        command.Execute(null);

        Assert.Equal((1, 1), (runs, raised));
        Assert.True(command.CanExecute(null));
    }

    [Fact]
    public void RelayCommandOfT_ParameterOfAnotherType_ArrivesAsDefault()
    {
        string? received = "unset";
        var command = new RelayCommand<string>(p => received = p, p => p != "blocked");

        Assert.False(command.CanExecute("blocked"));
        command.Execute(42);

        Assert.Null(received);
    }

    [Fact]
    public async Task AsyncRelayCommand_IsDisabledWhileRunning()
    {
        var gate = new TaskCompletionSource();
        var command = new AsyncRelayCommand(() => gate.Task);

        command.Execute(null);
        bool duringRun = command.CanExecute(null);
        gate.SetResult();
        // The command may be re-enabled on another thread after SetResult, so the test polls for
        // up to five seconds instead of checking at once.
        await Task.Run(() => SpinWait.SpinUntil(() => command.CanExecute(null), TimeSpan.FromSeconds(5)));

        Assert.False(duringRun);
        Assert.True(command.CanExecute(null));
    }

    [Fact]
    public void AsyncRelayCommand_RoutesAFailureToOnException()
    {
        Exception? caught = null;
        // The delegate throws before it returns any task. The exception must still reach
        // OnException by the time Execute returns, and the command must be enabled again.
        var command = new AsyncRelayCommand(() => throw new InvalidOperationException("no buffer"))
        {
            OnException = ex => caught = ex,
        };

        command.Execute(null);

        Assert.Equal("no buffer", Assert.IsType<InvalidOperationException>(caught).Message);
        Assert.True(command.CanExecute(null));
    }
}
