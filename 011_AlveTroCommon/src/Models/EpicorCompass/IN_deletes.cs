/*
 * Pairs an item number and store with an update timestamp, as three settable properties.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_deletes
    {
        public string in_item_number { get; set; }
        public string in_store { get; set; }
        public NullableDateTime in_update_datetime { get; set; }
    }
}
