/*
 * Describes one calendar date with calendar, fiscal and retail breakdowns plus relative offsets,
 * as settable properties only. Parallel fields differ in type: dwd_year is int?, but
 * dwd_fiscal_year is a string. Likewise the quarters and week of year are strings, while the
 * months are int?, so comparisons across them need conversion.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates
    {
        public NullableDateTime dwd_date { get; set; }

        public int? dwd_year { get; set; }

        public int? dwd_month { get; set; }

        public int? dwd_day { get; set; }

        public string dwd_month_name { get; set; }

        public string dwd_day_name { get; set; }

        public int? dwd_dayofweek { get; set; }

        public string dwd_weekofyear { get; set; }

        public NullableDateTime dwd_firstdayofweek { get; set; }

        public string dwd_quarter { get; set; }

        public string dwd_fiscal_year { get; set; }

        public int? dwd_fiscal_month { get; set; }

        public string dwd_fiscal_quarter { get; set; }

        public int? dwd_retail_year { get; set; }

        public int? dwd_retail_month { get; set; }

        public string dwd_retail_quarter { get; set; }

        public string dwd_open { get; set; }

        /// <summary>
        /// The relative day, week, month and quarter fields are nullable ints. This class does not
        /// compute them, so they hold whatever values were loaded.
        /// </summary>
        public int? dwd_relative_day { get; set; }

        public int? dwd_relative_week { get; set; }

        public int? dwd_relative_month { get; set; }

        public int? dwd_relative_quarter { get; set; }

        public int? dwd_relative_fiscal_week { get; set; }

        public int? dwd_relative_fiscal_month { get; set; }

        public int? dwd_relative_fiscal_quarter { get; set; }

        public int? dwd_relative_retail_month { get; set; }

        public int? dwd_day_of_fiscal_month { get; set; }

        public int? dwd_day_of_retail_month { get; set; }

        public string dwd_year_month { get; set; }
    }
}
