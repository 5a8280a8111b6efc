/*
 * Pairs an item number with a vendor SKU under an int vendor id.
 */
namespace AlveTro.Data.Entities.Models;

public class Mi9VendorSkuLookup
{
    public string Mi9ItemNumber { get; set; }

    public string VendorSku { get; set; }

    public int VendorId { get; set; }
}
