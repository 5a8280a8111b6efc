namespace AlveTro.Data.Entities.Models;

/// <summary>
/// Selection Lists for user maintainable items.Used right now for store groups and pos values.
/// Not used for bracket selects
/// </summary>
public class SelectionList
{
    /// <summary>
    /// A list is identified by SelectionListName; ItemText is shown and ItemValue is stored.
    /// </summary>
    public string SelectionListName { get; set; } = null!;
    public string ItemText { get; set; } = null!;
    public string ItemValue { get; set; } = null!;
    public bool StoreItem { get; set; } = false;
    public bool VendorItem { get; set; } = false;
}
