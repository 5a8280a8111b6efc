/*
 * Describes one problem found while loading a saved selection. The first constructor fills the
 * three selection-box strings. The second fills only RoundingSchemeNotFound, which is the one
 * property that stays settable afterwards.
 */
namespace AlveTro.Common.Models;

public class SavedSelectionLoadError
{
    public SavedSelectionLoadError(string selectionBoxName, string selectionBoxValue, string valueOrValues)
    {
        SelectionBoxName = selectionBoxName;
        SelectionBoxValue = selectionBoxValue;
        ValueOrValues = valueOrValues;
    }

    public SavedSelectionLoadError(string roundingSchemeNotFound)
    {
        RoundingSchemeNotFound = roundingSchemeNotFound;
    }

    /// <summary>
    /// Name of the Saved Selection
    /// </summary>
    public string SelectionBoxName { get; }

    public string SelectionBoxValue { get; }

    public string ValueOrValues { get; }

    public string? RoundingSchemeNotFound { get; set; }
}
