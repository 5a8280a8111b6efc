using System.Windows.Input;

namespace AlveTro.Training.Player;

/// <summary>
/// ICommand over a parameterless action and an optional gate. Its owner raises
/// CanExecuteChanged through RaiseCanExecuteChanged when the gate's inputs change.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>With no gate, the command can always execute.</summary>
    public bool CanExecute(object? parameter) => _canExecute == null || _canExecute();

    /// <summary>Runs the action; the gate is the binding's business, not checked here.</summary>
    public void Execute(object? parameter) => _execute();

    /// <summary>Raises CanExecuteChanged for the bound buttons.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
