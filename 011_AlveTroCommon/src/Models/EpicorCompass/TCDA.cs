/*
 * A department record with tcda_alt_ind, NullableDateTime added, updated and items dates, an item
 * count and a description. TCDD has matching members, but its dates are int?.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCDA
    {
        public string? tcda_alt_ind { get; set; }

        public string? tcda_dept { get; set; }

        public NullableDateTime? tcda_date_added { get; set; }

        public NullableDateTime? tcda_date_updated { get; set; }

        public string? tcda_who_updated { get; set; }

        public int? tcda_num_items { get; set; }

        public NullableDateTime? tcda_date_items { get; set; }

        public string? tcda_description { get; set; }

        public NullableDateTime? tcda_db_update_datetime { get; set; }
    }
}
