/*
 * Holds the start and end dates of one fiscal period, identified by company, fiscal year and
 * period number.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class GLPRDFIL
    {
        public string apr_company { get; set; }
        /// <summary>
        /// These are non-nullable ints, so an unset year or period reads 0.
        /// </summary>
        public int apr_fiscal_year { get; set; }
        public int apr_fiscal_period { get; set; }
        public NullableDateTime apr_period_start_date { get; set; }
        public NullableDateTime apr_period_end_date { get; set; }
    }
}
