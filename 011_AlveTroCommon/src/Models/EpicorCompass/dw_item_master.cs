/*
 * Holds an item without any store field. It has the same number, placement, vendor, description,
 * display number and update-date fields as dw_item, minus dwin_store, plus a representative item
 * string.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_item_master
    {
        public string dwitm_item_number { get; set; }

        public string dwitm_department { get; set; }

        public string dwitm_class { get; set; }

        public string dwitm_fineline { get; set; }

        public string dwitm_primary_vendor { get; set; }

        public string dwitm_manufacturer { get; set; }

        public string dwitm_item_description { get; set; }

        public string dwitm_representative_item { get; set; }

        public string dwitm_display_item_number { get; set; }

        public NullableDateTime dwitm_db_update_datetime { get; set; }
    }
}
