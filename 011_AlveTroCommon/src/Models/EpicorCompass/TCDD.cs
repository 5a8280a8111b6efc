/*
 * A department record without an alt indicator. Its three date members are int? rather than TCDA's
 * NullableDateTime, so converting between the two is left to callers.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TCDD
    {
        public string? tcdd_dept { get; set; }

        public int? tcdd_date_added { get; set; }

        public int? tcdd_date_updated { get; set; }

        public string? tcdd_who_updated { get; set; }

        public int? tcdd_num_items { get; set; }

        public int? tcdd_date_items { get; set; }

        public string? tcdd_description { get; set; }

        public NullableDateTime? tcdd_db_update_datetime { get; set; }
    }
}
