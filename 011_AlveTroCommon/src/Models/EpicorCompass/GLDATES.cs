/*
 * Maps one date for a company to a fiscal year, month and quarter, and to a GL year and period.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class GLDATES
    {
        public string gld_company { get; set; }
        public NullableDateTime gld_date { get; set; }
        /// <summary>
        /// The fiscal year is a string while gld_gl_year is an int, so comparing the two needs a
        /// conversion first.
        /// </summary>
        public string gld_fiscal_year { get; set; }
        public long? gld_fiscal_month { get; set; }
        public string? gld_fiscal_quarter { get; set; }
        public int gld_gl_year { get; set; }
        public int gld_gl_period { get; set; }
    }
}
