using System;
using System.Windows.Input;

namespace PrivaVex.Core.Mvvm;

/// <summary>
/// A synchronous command over delegates. <see cref="CanExecuteChanged"/> is raised only by
/// <see cref="RaiseCanExecuteChanged"/>, so the command needs no WPF dispatcher.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>Creates the command; a null <paramref name="canExecute"/> means always enabled.</summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>Runs the action when <see cref="CanExecute"/> allows it.</summary>
    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    /// <summary>Tells bound controls to query <see cref="CanExecute"/> again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A synchronous command that takes a typed parameter. A parameter that is not a
/// <typeparamref name="T"/> is passed on as the default value.
/// </summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    /// <summary>Creates the command; a null <paramref name="canExecute"/> means always enabled.</summary>
    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    /// <summary>Runs the action when <see cref="CanExecute"/> allows it.</summary>
    public void Execute(object? parameter)
    {
        T? value = Cast(parameter);
        if (_canExecute?.Invoke(value) ?? true)
        {
            _execute(value);
        }
    }

    /// <summary>Tells bound controls to query <see cref="CanExecute"/> again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private static T? Cast(object? parameter) => parameter is T value ? value : default;
}
