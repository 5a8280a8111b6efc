/*
 * ICommand that runs either a synchronous action or an async function and ignores new runs while
 * one is in progress. CanExecuteChanged is tied to CommandManager.RequerySuggested, and requery is
 * forced at the start and end of each run, so bound controls disable and re-enable. Exceptions are
 * logged, never rethrown.
 */
using Serilog;
using System.Windows.Input;

namespace AlveTro.ViewModels.Presenters.SqlConfiguration;

public class RelayCommand : ICommand
{
    private readonly Func<Task>? _executeAsync;
    private readonly Action? _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// Stays true across the whole awaited run, so CanExecute returns false until it ends.
    /// </summary>
    private bool _isExecuting;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public RelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute?.Invoke() ?? true);
    }

    /// <summary>
    /// Async void: the caller regains control at the first await while the flag still blocks
    /// re-entry.
    /// </summary>
    public async void Execute(object parameter)
    {
        // Prevent re-entrant execution
        if (_isExecuting)
            return;

        _isExecuting = true;
        CommandManager.InvalidateRequerySuggested();

        try
        {
            if (_executeAsync != null)
            {
                await _executeAsync();
            }
            else
            {
                _execute?.Invoke();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unhandled exception in RelayCommand");
            // Don't rethrow - Window_Closing might be the caller, and rethrowing would crash
        }
        finally
        {
            // Cleared in finally, so a throwing run does not leave the command disabled.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
