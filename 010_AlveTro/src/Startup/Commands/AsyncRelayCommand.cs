using System.Windows.Input;
using Serilog;

namespace AlveTro.Startup.Commands;

/// <summary>
/// Asynchronous implementation of ICommand for MVVM pattern
/// </summary>
public class AsyncRelayCommand : ICommand
{
    readonly Func<object?, Task> _execute;
    readonly Func<object?, bool>? _canExecute;

    bool _isExecuting;

    /// <summary>
    /// Initializes a new instance of the AsyncRelayCommand class
    /// </summary>
    /// <param name="execute">Async method to execute</param>
    /// <param name="canExecute">Method to check if command can execute</param>
    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Event raised when the command's ability to execute changes
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        // Forwards to CommandManager, so WPF re-checks CanExecute on its own triggers and no
        // manual raise exists.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Determines whether the command can execute in its current state
    /// </summary>
    public bool CanExecute(object? parameter)
    {
        if (_isExecuting)
            return false;

        return _canExecute?.Invoke(parameter) ?? true;
    }

    /// <summary>
    /// Executes the command
    /// </summary>
    public async void Execute(object? parameter)
    {
        // The busy flag makes CanExecute return false until the task finishes, so a second click
        // cannot start a second run.
        _isExecuting = true;
        try
        {
            // Requery asks bound controls to read CanExecute again and pick up the busy state.
            CommandManager.InvalidateRequerySuggested();
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed here because an async void method would
            // otherwise raise them on the dispatcher.
            Log.Error(ex, "Unhandled exception in AsyncRelayCommand");
        }
        finally
        {
            // The flag is cleared in finally, so a failed run still re-enables the command.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
