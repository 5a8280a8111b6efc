using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.DTO;
using AlveTro.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class RestorePosConnectionViewModel : ViewModelBase
{
    public virtual PosCredentialSummaryDto? SelectedPosConnection { get; set; }
    public virtual PosCredentialSummaryDto? SelectedMmDatabaseConnection { get; set; }

    /// <summary>
    /// 0 → the POS connections tab, 1 → the AlveTro database tab.
    /// </summary>
    public virtual int SelectedTabIndex { get; set; }

    public virtual System.Collections.ObjectModel.ObservableCollection<PosCredentialSummaryDto> PosConnections { get; set; } = new();
    public virtual System.Collections.ObjectModel.ObservableCollection<PosCredentialSummaryDto> MmDatabaseConnections { get; set; } = new();

    /// <summary>Whichever credential is selected in the currently visible tab.</summary>
    public PosCredentialSummaryDto? SelectedConnection =>
        SelectedTabIndex == 1 ? SelectedMmDatabaseConnection : SelectedPosConnection;

    public bool CanRestore => SelectedConnection != null;

    /// <summary>
    /// DevExpress POCO generation calls these On...Changed hooks when the matching virtual property
    /// changes. CanRestore is computed and not virtual, so it must be raised by hand whenever one
    /// of its inputs changes.
    /// </summary>
    protected void OnSelectedPosConnectionChanged() => RaisePropertyChanged(nameof(CanRestore));
    protected void OnSelectedMmDatabaseConnectionChanged() => RaisePropertyChanged(nameof(CanRestore));
    /// <summary>
    /// Switching tabs changes which selection SelectedConnection reads, so CanRestore can flip even
    /// though no selection changed.
    /// </summary>
    protected void OnSelectedTabIndexChanged() => RaisePropertyChanged(nameof(CanRestore));

    /// <summary>
    /// True when the credential is a AlveTro database connection rather than a POS connection.
    /// </summary>
    public static bool IsAlveTroDatabase(PosCredentialSummaryDto dto) =>
        string.Equals(dto.ConnectionKind, "MMDatabase", System.StringComparison.OrdinalIgnoreCase);
}
