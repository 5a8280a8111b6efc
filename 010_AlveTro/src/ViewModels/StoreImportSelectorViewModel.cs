/*
 * Lets the user pick which stores to import in a dialog. Initialize wraps each StoreManagerInfo in
 * a row view model and subscribes to the row's PropertyChanged, so any row change re-raises the
 * selection count text. OnDestroy removes those handlers. SelectedRows and the count text are
 * recomputed from Rows on every read rather than stored.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.Native;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.EntitiesOld;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace AlveTro.ViewModels;

public class StoreImportSelectionViewModel : ViewModelBase
{
    public StoreImportSelectionViewModel(StoreManagerInfo storeManagerInfo)
    {
        StoreManagerInfo = storeManagerInfo;
    }

    private bool selected;
    public StoreManagerInfo StoreManagerInfo { get; }
    /// <summary>
    /// Char-based stores that have an ordinal show it formatted through PosStoreCharHelper. Every
    /// other store shows its POS store number, or an empty string when that number is null.
    /// </summary>
    public string PosStoreDisplayLabel => StoreManagerInfo.IsEpicorCharBased && StoreManagerInfo.PosStoreCharOrdinal.HasValue
        ? PosStoreCharHelper.ToDisplayString(StoreManagerInfo.PosStoreCharOrdinal.Value.ToString())
        : StoreManagerInfo.PosStoreNumber ?? string.Empty;
    public string VendorStoreNumber => StoreManagerInfo.VendorStoreNumber;
    public DateTime? LastCheckSkuDate => StoreManagerInfo.LastCheckSkuDate;
    public int? LastCheckSkuCount => StoreManagerInfo.LastCheckSkuCount;
    public virtual bool Selected
    {
        get => selected;
        set
        {
            selected = value;
            // Raised on every set, even when the value is unchanged, and the selector listens for
            // it to refresh its count text.
            RaisePropertyChanged(nameof(Selected));
        }
    }
}

[POCOViewModel]
public class StoreImportSelectorViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// Initialize the selector. PosStore / VendorStoreNumber grid column headers
    /// are supplied by the host (e.g. end-of-day) so the dialog can use the
    /// same naming as the rows actually selected.
    /// </summary>
    public void Initialize(
        List<StoreManagerInfo> stores,
        string posStoreColumnHeader,
        string vendorStoreColumnHeader)
    {
        PosStoreColumnHeader = posStoreColumnHeader;
        VendorStoreColumnHeader = vendorStoreColumnHeader;
        var rows = stores
            .Select(x => new StoreImportSelectionViewModel(x))
            .ToList();
        // Handlers are attached before Rows is assigned, so no row's Selected change is missed
        // once the collection is bound.
        rows.ForEach(x => x.PropertyChanged += SelectionPropertyChanged);
        Rows = new ObservableCollection<StoreImportSelectionViewModel>(rows);
        // Replacing Rows does not notify the count text, so it is raised here explicitly.
        RaisePropertyChanged(nameof(StoreCountSelectedText));
    }

    private void SelectionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => RaisePropertyChanged(nameof(StoreCountSelectedText));

    public virtual string PosStoreColumnHeader { get; set; } = "POS Store";
    public virtual string VendorStoreColumnHeader { get; set; } = "Vendor Store #";

    public void SelectToggle()
    {
        if (Rows != null)
        {
            // All-or-nothing: if any row is selected, every row is cleared, and only when none are
            // selected are all selected. For example, with 2 of 5 ticked, all 5 become unticked.
            var selected = !Rows.Any(x => x.Selected);
            Rows.ForEach(x => x.Selected = selected);
        }
    }
    public virtual ObservableCollection<StoreImportSelectionViewModel>? Rows { get; set; }

    public List<StoreImportSelectionViewModel> SelectedRows
        => Rows?.Where(x => x.Selected).ToList() ?? [];

    public virtual string StoreCountSelectedText
    {
        get
        {
            var total = Rows?.Count ?? 0;
            var picked = SelectedRows.Count;
            // For example, 1 of 4 picked gives "1 Store Selected of 4" and 3 gives "3 Stores
            // Selected of 4".
            return picked == 0
                ? "Nothing Selected"
                : $"{picked} Store{(picked > 1 ? "s" : string.Empty)} Selected of {total}";
        }
    }

    #region IDocumentContent
    public IDocumentOwner? DocumentOwner { get; set; }
    public object Title => "Select Stores to Import";
    public void OnDestroy()
    {
        // Detaches the handlers added in Initialize so rows stop calling back into this view
        // model.
        Rows?.ToList().ForEach(x => x.PropertyChanged -= SelectionPropertyChanged);
    }
    public void OnClose(CancelEventArgs e) { }
    #endregion
}
