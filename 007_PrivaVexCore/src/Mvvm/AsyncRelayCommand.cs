using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PrivaVex.Core.Mvvm;

/// <summary>
/// A command over an asynchronous delegate. While a run is in progress the command reports
/// that it cannot execute, so a second click does not start a second run.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isRunning;

    /// <summary>Creates the command; a null <paramref name="canExecute"/> means always enabled.</summary>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Receives an exception that escapes the delegate. When unset, the exception is rethrown
    /// and reaches the dispatcher's unhandled-exception handler.
    /// </summary>
    public Action<Exception>? OnException { get; set; }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// Runs the delegate when <see cref="CanExecute"/> allows it, and re-enables the command
    /// when the run ends. <see cref="ICommand.Execute"/> cannot be awaited, hence async void.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(null))
        {
            return;
        }

        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute().ConfigureAwait(true);
        }
        catch (Exception ex) when (OnException is not null)
        {
            OnException(ex);
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>Tells bound controls to query <see cref="CanExecute"/> again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
