/*
 * Pairs a single-character POS store number with a vendor's store number string, table
 * ST_EXT_POSStoreVendorStore.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    [Table("ST_EXT_POSStoreVendorStore")]
    public class ST_EXT_POSStoreVendorStore
    {
        public char POSStoreNumber { get; set; }
        public string VendorStoreNumber { get; set; }
    }
}
