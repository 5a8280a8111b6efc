using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for the PriceListViewerPresetSortName modal dialog.
/// </summary>
[POCOViewModel]
public class PresetSortNameViewModel : ViewModelBase
{
    /// <summary>
    /// The name entered by the user for the new sort preset.
    /// </summary>
    public virtual string PresetName { get; set; } = string.Empty;

    protected PresetSortNameViewModel()
    {
    }

    /// <summary>
    /// Whether the entered name is valid (min 2 characters for OK button enable).
    /// </summary>
    public bool NameIsValid
    {
        get
        {
            // Names of 0 or 1 characters are rejected; whitespace counts, so "  " passes.
            if (string.IsNullOrEmpty(PresetName) || PresetName.Length < 2)
                return false;
            return true;
        }
    }

    public static PresetSortNameViewModel Create()
    {
        // Built through ViewModelSource so the virtual properties raise change notifications; the
        // protected constructor forces callers to use this factory.
        return ViewModelSource.Create(() => new PresetSortNameViewModel());
    }
}
