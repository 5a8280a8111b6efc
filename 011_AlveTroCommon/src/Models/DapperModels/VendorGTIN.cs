/*
 * Links a vendor and SKU to a GTIN. All three values form the key, so one vendor's SKU can carry
 * several GTINs. ROWVERSION holds the row's version bytes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    [Table("VendorGTIN")]
    public class VendorGTIN
    {
        [Key]
        public int Vendor { get; set; }
        [Key]
        public string Sku { get; set; }
        [Key]
        public string GTIN { get; set; }
        public byte[] ROWVERSION { get; set; }
    }
}
