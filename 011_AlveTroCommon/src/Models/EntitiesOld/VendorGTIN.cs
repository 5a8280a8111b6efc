/*
 * Links a vendor number and SKU to a GTIN, carrying a byte-array RowVersion.
 */
namespace AlveTro.Common.Models.EntitiesOld
{
    public class VendorGTIN
    {
        public int Vendor { get; set; }
        public string Sku { get; set; }
        public string GTIN { get; set; }
        public byte[] RowVersion { get; set; }
    }
}
