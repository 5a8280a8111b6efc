/*
 * Holds one chart-of-accounts row identified by a company string and an account number string. It
 * adds description, locational and descriptive text, a counter balance account number, and string
 * or int codes for statement type, compression and closed status. GLACTFIL_EXT repeats the
 * identifying pair.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class GLACTFIL
    {
        public string chart_of_accts_company { get; set; }
        public string chart_of_accts_account_no { get; set; }
        public string? chart_acct_description { get; set; }
        public string? chart_locational_data_1 { get; set; }
        public string? chart_locational_data_2 { get; set; }
        public string? chart_descriptive_data { get; set; }
        public string? chart_cntr_bal_acct_no { get; set; }
        /// <summary>
        /// These are the only two ints in the class; as int? they read null when absent rather than
        /// 0.
        /// </summary>
        public int? chart_auto_dist_code { get; set; }
        public int? chart_tb_sub_total_level { get; set; }
        public string? chart_fin_statement_type { get; set; }
        public string? chart_saf_type { get; set; }
        public string? chart_paren_control_code { get; set; }
        public string? chart_compression_code { get; set; }
        public string? chart_closed_account_flag { get; set; }
    }
}
