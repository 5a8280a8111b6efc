/*
 * Holds one GL summary row: company, year, period and account, with an amount and a beginning
 * balance, both decimal, unlike GLBUDGET's whole-number amount.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class GLSUMARY
    {
        public string fin_summary_gl_company { get; set; }
        /// <summary>
        /// These are non-nullable ints, so an unset year or period reads 0 rather than null.
        /// </summary>
        public int fin_summary_year { get; set; }
        public int fin_summary_gl_period { get; set; }
        public string? fin_summary_account_no { get; set; }
        public decimal? fin_summary_amount { get; set; }
        public decimal? fin_summary_beginning_balance { get; set; }
    }
}
