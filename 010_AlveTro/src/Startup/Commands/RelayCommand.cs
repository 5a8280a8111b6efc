using System.Windows.Input;

namespace AlveTro.Startup.Commands;

/// <summary>
/// Simple relay command implementation for MVVM pattern
/// </summary>
public class RelayCommand : ICommand
{
    readonly Action<object?> _execute;
    readonly Func<object?, bool>? _canExecute;

    /// <summary>
    /// Initializes a new instance of the RelayCommand class
    /// </summary>
    /// <param name="execute">Action to execute</param>
    /// <param name="canExecute">Func to determine if command can execute</param>
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Event raised when the command's ability to execute changes
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        // Forwards to CommandManager, so CanExecute is re-checked when WPF suggests a requery.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Determines whether the command can execute in its current state
    /// </summary>
    public bool CanExecute(object? parameter)
    {
        // With no predicate, the command can always execute.
        return _canExecute == null || _canExecute(parameter);
    }

    /// <summary>
    /// Executes the command
    /// </summary>
    public void Execute(object? parameter)
    {
        // Exceptions from the action propagate to the caller.
        _execute(parameter);
    }
}
