using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for strategy selection shown in a standalone dialog.
/// </summary>
[POCOViewModel]
public class StrategySelectViewModel : ViewModelBase
{
    protected StrategySelectViewModel(List<string> strategyNames)
    {
        StrategyNames = new ObservableCollection<string>(strategyNames);
        // An empty list gives index -1, so StrategyNameSelected returns an empty string rather
        // than throwing.
        StrategyNameSelectedIndex = strategyNames.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Creates a view model populated with the given strategies, sorted by name, with the
    /// currently active strategy excluded from the list.
    /// </summary>
    public static StrategySelectViewModel Create(IEnumerable<string> allStrategies, string activeStrategy)
    {
        // The active strategy is dropped with a case-insensitive match. The sort uses the default
        // culture-sensitive string comparer.
        var filtered = allStrategies
            .Where(s => !string.Equals(s, activeStrategy, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s)
            .ToList();

        // Built through ViewModelSource so the virtual properties get change notification; that is
        // why the constructor is protected.
        return ViewModelSource.Create(() => new StrategySelectViewModel(filtered));
    }

    public virtual ObservableCollection<string> StrategyNames { get; set; }

    public virtual string StrategyNameSelected
    {
        // Any out-of-range index, such as -1 from a cleared selection, yields an empty string.
        get => StrategyNameSelectedIndex >= 0 && StrategyNameSelectedIndex < StrategyNames.Count
            ? StrategyNames[StrategyNameSelectedIndex]
            : string.Empty;
    }

    public virtual int StrategyNameSelectedIndex { get; set; }
}
