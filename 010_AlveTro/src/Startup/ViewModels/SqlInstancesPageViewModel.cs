using System.Collections.ObjectModel;
using System.Windows.Input;
using AlveTro.Startup.Commands;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// The "SQL Server instances on this computer" page of the SQL tools panel. It shows the owner's
/// detected instances and hands the row actions to the owner's commands.
/// </summary>
public sealed class SqlInstancesPageViewModel
{
    private readonly SqlServerSetupViewModel _owner;

    public SqlInstancesPageViewModel(SqlServerSetupViewModel owner)
    {
        _owner = owner;
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler? RequestClose;

    public ObservableCollection<SqlInstanceRow> Instances => _owner.DetectedInstances;

    public ICommand StartInstanceCommand => _owner.StartInstanceCommand;

    public ICommand RemoveEmptyInstanceCommand => _owner.RemoveEmptyInstanceCommand;

    public ICommand CopyDiagnosticsCommand => _owner.CopyDiagnosticsCommand;

    public ICommand CloseCommand { get; }
}
