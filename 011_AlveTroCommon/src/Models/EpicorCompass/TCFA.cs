/*
 * A fineline record with tcfa_alt_ind, a class code, NullableDateTime added, updated and items
 * dates, an item count and a description.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCFA
    {
        public string? tcfa_alt_ind { get; set; }

        public string? tcfa_fineline { get; set; }

        public NullableDateTime? tcfa_date_added { get; set; }

        public NullableDateTime? tcfa_date_updated { get; set; }

        public string? tcfa_who_updated { get; set; }

        public int? tcfa_num_items { get; set; }

        /// <summary>
        /// TCFD holds this and the other two dates as int?, so moving a value between the two types
        /// needs a conversion.
        /// </summary>
        public NullableDateTime? tcfa_date_items { get; set; }

        public string? tcfa_class { get; set; }

        public string? tcfa_description { get; set; }

        public NullableDateTime? tcfa_db_update_datetime { get; set; }
    }
}
