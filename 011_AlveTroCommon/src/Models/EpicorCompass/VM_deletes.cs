/*
 * Holds a vendor code, a store and a NullableDateTime, under the same vm_ key names that VM_EXT
 * opens with.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class VM_deletes
    {
        public string vm_vendor_code { get; set; }
        public string vm_store { get; set; }
        public NullableDateTime vm_update_datetime { get; set; }
    }
}
