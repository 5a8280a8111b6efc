/*
 * Describes one named list entry with its text and value. The initializers keep every string
 * non-null and both flags false on a new instance.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class SelectionList
{
    public string SelectionListName { get; set; } = string.Empty;
    public string ItemText { get; set; } = string.Empty;
    public string ItemValue { get; set; } = string.Empty;
    public bool StoreItem { get; set; } = false;
    public bool VendorItem { get; set; } = false;
}
