using System.ComponentModel;
using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// One step of the SQL setup plan as the wizard shows it, with its run status.
/// </summary>
public sealed class SetupStepViewModel : INotifyPropertyChanged
{
    private SetupStepStatus _status = SetupStepStatus.Pending;

    public SetupStepViewModel(SqlSetupStep step)
    {
        Step = step;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public SqlSetupStep Step { get; }

    public string Title => Step.Title;

    public string Detail => Step.Detail;

    public SetupStepStatus Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }
}
