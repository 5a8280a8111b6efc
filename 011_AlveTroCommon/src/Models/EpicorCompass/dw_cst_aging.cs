/*
 * Holds aging balances, sales, cost and related totals for one customer and job number, with no
 * behaviour of its own. The job number is a plain int, so an unset one reads as 0. Every amount is
 * decimal? and stays null when absent.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_cst_aging
    {
        public string dwca_customer { get; set; }

        public int dwca_job_number { get; set; }

        public decimal? dwca_net_sales_running_bal { get; set; }

        public decimal? dwca_bal_current { get; set; }

        /// <summary>
        /// The aged buckets are numbered 1 to 4, with separate current and future balances beside
        /// them. A total over them has to decide how to treat null buckets.
        /// </summary>
        public decimal? dwca_bal_aged1 { get; set; }

        public decimal? dwca_bal_aged2 { get; set; }

        public decimal? dwca_bal_aged3 { get; set; }

        public decimal? dwca_bal_aged4 { get; set; }

        public decimal? dwca_bal_future { get; set; }

        public decimal? dwca_bal_subj_to_finance_charg { get; set; }

        public decimal? dwca_sales_period_to_date { get; set; }

        public decimal? dwca_sales_year_to_date { get; set; }

        public decimal? dwca_sales_last_yr { get; set; }

        public decimal? dwca_cost_period_to_date { get; set; }

        public decimal? dwca_cost_year_to_date { get; set; }

        public decimal? dwca_cost_last_yr { get; set; }

        public decimal? dwca_account_highest_bal { get; set; }

        public decimal? dwca_ptd_terms_discount { get; set; }

        public decimal? dwca_stmt_terms_discount { get; set; }

        public decimal? dwca_finance_charges_ytd { get; set; }

        public decimal? dwca_last_payment_amt { get; set; }

        public decimal? dwca_dollar_returns_ytd { get; set; }

        public int? dwca_num_sales_credits_ytd { get; set; }
    }
}
