/*
 * Has the same members as TCCA except the alt indicator, but its added, updated and items dates
 * are int?. Copying from TCCA therefore needs a conversion that this class does not provide.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCCD
    {
        public string? tccd_class { get; set; }

        public int? tccd_date_added { get; set; }

        public int? tccd_date_updated { get; set; }

        public string? tccd_who_updated { get; set; }

        public int? tccd_num_items { get; set; }

        public int? tccd_date_items { get; set; }

        public string? tccd_dept { get; set; }

        public string? tccd_description { get; set; }

        public NullableDateTime? tccd_db_update_datetime { get; set; }
    }
}
