/*
 * Holds one SKU and store pair with four independent checkbox flags, each false until it is set.
 */
namespace AlveTro.Common.Models.EntitiesOld;
public class Mi9CheckStateRow
{
    public string SKU { get; set; } = null!;
    public string StoreNumber { get; set; } = null!;
    public bool Option1IsChecked { get; set; }
    public bool Option2IsChecked { get; set; }
    public bool Option3IsChecked { get; set; }
    public bool Option4IsChecked { get; set; }
}
