/*
 * A class record keyed by tcca_alt_ind and tcca_class. Its added, updated and items dates are
 * NullableDateTime, and it also holds an item count, a department and a description.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCCA
    {
        public string? tcca_alt_ind { get; set; }

        public string? tcca_class { get; set; }

        /// <summary>
        /// TCCD carries these same three dates as int?, so values cannot be assigned across
        /// directly.
        /// </summary>
        public NullableDateTime? tcca_date_added { get; set; }

        public NullableDateTime? tcca_date_updated { get; set; }

        public string? tcca_who_updated { get; set; }

        public int? tcca_num_items { get; set; }

        public NullableDateTime? tcca_date_items { get; set; }

        public string? tcca_dept { get; set; }

        public string? tcca_description { get; set; }

        public NullableDateTime? tcca_db_update_datetime { get; set; }
}
}
