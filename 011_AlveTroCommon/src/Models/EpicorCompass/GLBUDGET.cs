/*
 * Holds one budget row for a company, year, period and budget code, with an account number and a
 * whole-number amount.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class GLBUDGET
    {
        public string budget_company { get; set; }
        public int budget_year { get; set; }
        public int budget_period { get; set; }
        public string budget_budget_code { get; set; }
        public string? budget_account_no { get; set; }
        /// <summary>
        /// long? holds no fractions, so a budget of 1500.75 cannot be stored as it is.
        /// </summary>
        public long? budget_amount { get; set; }
    }
}
