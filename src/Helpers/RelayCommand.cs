/*
 * Two ICommand implementations for WPF bindings. RelayCommand wraps a synchronous action with an
 * optional guard that receives the command parameter. AsyncRelayCommand wraps a Task-returning
 * action with a guard that takes no parameter. Both forward CanExecuteChanged subscribers to
 * CommandManager.RequerySuggested, so WPF asks CanExecute again after user input. RelayCommand
 * also keeps its own subscriber list, so a caller can force that check through
 * RaiseCanExecuteChanged. Without a guard, CanExecute returns true.
 */
using System.Windows.Input;

namespace ScumDBTool.Helpers;

/// <summary>
/// ICommand für Buttons. In WPF fragt CommandManager.RequerySuggested CanExecute bei Eingaben neu ab;
/// RaiseCanExecuteChanged löst das Event selbst aus.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;
    /// <summary>
    /// A private copy of the subscribers, so RaiseCanExecuteChanged can notify them directly
    /// without waiting for CommandManager.
    /// </summary>
    private EventHandler? _canExecuteChanged;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// The lambdas drop the command parameter, and the guard is always wrapped, so this overload
    /// always has a guard.
    /// </summary>
    public RelayCommand(Action execute, Func<bool> canExecute)
        : this(_ => execute(), _ => canExecute())
    {
    }

    public event EventHandler? CanExecuteChanged
    {
        // Each handler is registered in two places, so remove has to undo both.
        add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
        remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Wie RelayCommand, für async Aktionen.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// ICommand.Execute returns void, so the task is not handed back to the caller. Execute returns
    /// at the first incomplete await.
    /// </summary>
    public async void Execute(object? parameter) => await _execute();
}
