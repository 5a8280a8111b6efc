/*
 * Holds one component row for a document, with the same store and document-number strings as OP,
 * an int opct_component_number, and tax and merchandise amounts, with no behavior.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class OPCT
    {
        public string opct_trx_store { get; set; }
        public string opct_document_number { get; set; }
        public int opct_component_number { get; set; }
        public string opct_customer_no { get; set; }
        /// <summary>
        /// A non-nullable int, unlike OP's op_job_no, so a missing job reads as 0.
        /// </summary>
        public int opct_job_no { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime opct_document_date { get; set; }
        public string opct_component_tax_code { get; set; }
        public decimal? opct_component_tax { get; set; }
        public decimal? opct_component_taxable_merch { get; set; }
        public decimal? opct_component_ntax_merch { get; set; }
        public string opct_component_type { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime opct_db_update_datetime { get; set; }
    }
}
