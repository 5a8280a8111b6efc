/*
 * Has the same members as TCFA minus the alt indicator, with int? dates instead of
 * NullableDateTime. Values moving between the two therefore need a conversion that nothing here
 * supplies.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCFD
    {
        public string? tcfd_fineline { get; set; }

        public int? tcfd_date_added { get; set; }

        public int? tcfd_date_updated { get; set; }

        public string? tcfd_who_updated { get; set; }

        public int? tcfd_num_items { get; set; }

        public int? tcfd_date_items { get; set; }

        public string? tcfd_class { get; set; }

        public string? tcfd_description { get; set; }

        public NullableDateTime? tcfd_db_update_datetime { get; set; }
    }
}
