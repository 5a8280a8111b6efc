using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for the price level selection modal dialog.
/// Shows the list of available price levels.
/// </summary>
[POCOViewModel]
public class PriceLevelSelectViewModel : ViewModelBase
{
    protected PriceLevelSelectViewModel(List<FuturePriceSetToLevel> priceLevels)
    {
        // The list is copied into a new collection, so later changes to the caller's list are not
        // shown.
        PriceLevels = new ObservableCollection<FuturePriceSetToLevel>(priceLevels);
        // Starts at -1 so nothing is preselected and PriceLevelSelected returns null until the
        // user picks one.
        PriceLevelSelectedIndex = -1;
    }

    /// <summary>
    /// Available price levels to select from.
    /// </summary>
    public virtual ObservableCollection<FuturePriceSetToLevel> PriceLevels { get; set; }

    /// <summary>
    /// Index of the currently selected price level, or -1 if none selected.
    /// </summary>
    public virtual int PriceLevelSelectedIndex { get; set; }

    /// <summary>
    /// The currently selected price level object, or null if none selected.
    /// </summary>
    public virtual FuturePriceSetToLevel? PriceLevelSelected
    {
        get
        {
            // Any index out of range, including -1 or one past a removed item, gives null rather
            // than an exception.
            if (PriceLevelSelectedIndex >= 0 && PriceLevelSelectedIndex < PriceLevels.Count)
            {
                return PriceLevels[PriceLevelSelectedIndex];
            }
            return null;
        }
    }

    public static PriceLevelSelectViewModel Create(List<FuturePriceSetToLevel> priceLevels)
    {
        // Created through ViewModelSource so the virtual properties raise change notifications.
        return ViewModelSource.Create(() => new PriceLevelSelectViewModel(priceLevels));
    }
}
