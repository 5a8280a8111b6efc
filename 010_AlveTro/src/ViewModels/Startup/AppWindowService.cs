using System;
using Microsoft.Extensions.Configuration;

namespace AlveTro.ViewModels.Startup;

/// <summary>Plain INotifyPropertyChanged view model for the main window.</summary>
public sealed class MainWindowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>Backing field for IsWizardVisible.</summary>
    private bool _isWizardVisible;

    /// <summary>Fires when a bound property changes.</summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True when the first-run wizard should be in view.</summary>
    public bool IsWizardVisible
    {
        get => _isWizardVisible;
        set
        {
            // Skips the event when the value is unchanged, so bindings don't refresh for no
            // change.
            if (_isWizardVisible != value)
            {
                _isWizardVisible = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// CallerMemberName supplies the property name, so setters call this with no argument.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}

/// <summary>Sync ICommand wrapper for Click bindings in a code-behind window.</summary>
public sealed class RelayCommand : System.Windows.Input.ICommand
{
    /// <summary>The delegate invoked by Execute.</summary>
    private readonly Action<object?> _execute;

    /// <summary>The optional CanExecute gate.</summary>
    private readonly Func<object?, bool>? _canExecute;

    /// <summary>Captures execute/canExecute delegates.</summary>
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>Fires when the gate value changes.</summary>
    public event EventHandler? CanExecuteChanged;

    /// <summary>True when the gate allows execution.</summary>
    public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);

    /// <summary>Invokes the delegate with the command parameter.</summary>
    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>Raises CanExecuteChanged for the bound buttons.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
