using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlveTro.ViewModels;

public class StoreGroupItem
{
    public string StoreGroupName { get; set; } = string.Empty;
    public string ZoneIconText { get; set; } = string.Empty;
    public string ZoneIconTooltip { get; set; } = string.Empty;
    public System.Windows.Media.Brush ZoneIconBackground { get; set; } = System.Windows.Media.Brushes.Transparent;
    public bool IsMappedToPOS { get; set; } = true;
}

[POCOViewModel]
public class StoreGroupsViewModel : ViewModelBase
{
    /// <summary>
    /// Empty by default so StoreGroups still works if Initialize is never called.
    /// </summary>
    private List<StoreGroup> storeGroups = [];

    /// <summary>
    /// The logger and database service are accepted but not stored.
    /// </summary>
    public StoreGroupsViewModel(
        ILogger<StoreGroupsViewModel> logger,
        DatabaseService databaseService)
    {
    }

    /// <summary>Initialize the view model from store groups provided by the host.</summary>
    public void Initialize(List<StoreGroup> storeGroups) => this.storeGroups = storeGroups ?? [];

    public virtual bool ShowInActive
    {
        get => GetValue<bool>();
        set => SetValue(value, () => RaisePropertyChanged(nameof(StoreGroups)));
    }

    /// <summary>
    /// Built fresh on each read; toggling ShowInActive raises a change notification for it, and
    /// calling Initialize needs the view to re-read this property to see new contents.
    /// </summary>
    public virtual ObservableCollection<StoreGroup> StoreGroups
        => ShowInActive
            ? [..storeGroups]
            : [..storeGroups.Where(x => x.Active).ToList()];
}
