/*
 * Carries one customer row with identity, contact, account settings, credit and address fields,
 * using public setters and no validation. The dates use NullableDateTime from the imported
 * namespace, and the credit limit is decimal?. Every other field except the job number is a string
 * that starts as null.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Customer row keyed by customer code and a non-null job number; the same pair keys
    /// dw_cst_aging and dw_customer_zenvotec.
    /// </summary>
    public class dw_customer
    {
        public string dwcr_customer { get; set; }

        /// <summary>
        /// Because it is a non-nullable int, an unset job number is 0, which cannot be told apart
        /// from a real job 0.
        /// </summary>
        public int dwcr_job_number { get; set; }

        public string dwcr_sort_name_type { get; set; }

        public string dwcr_sort_name { get; set; }

        public string dwcr_bill_to_customer { get; set; }

        /// <summary>
        /// There are two postal fields: this one, and the split dwcr_zip_code plus
        /// dwcr_zip_plus_four further down. Nothing here keeps them in step.
        /// </summary>
        public string dwcr_zip_or_postal_code { get; set; }

        public string dwcr_area_code { get; set; }

        public string dwcr_phone { get; set; }

        public string dwcr_loyalty_id { get; set; }

        public string dwcr_fax_area_code { get; set; }

        public string dwcr_fax_phone { get; set; }

        public string dwcr_account_type { get; set; }

        public string dwcr_job_account { get; set; }

        public string dwcr_charge_allowed { get; set; }

        public string dwcr_taxable { get; set; }

        public NullableDateTime dwcr_date_account_opened { get; set; }

        public NullableDateTime dwcr_last_purchase_date { get; set; }

        public NullableDateTime dwcr_last_payment_date { get; set; }

        public NullableDateTime dwcr_last_activity_date { get; set; }

        public string dwcr_name { get; set; }

        public string dwcr_city { get; set; }

        public string dwcr_state { get; set; }

        /// <summary>
        /// The credit limit sits beside the string dwcr_unlimited_credit, and the code does not tie
        /// the two together, so a credit check must read both.
        /// </summary>
        public decimal? dwcr_credit_limit { get; set; }

        public string dwcr_unlimited_credit { get; set; }

        public string dwcr_balance_method { get; set; }

        public string dwcr_salesman_no { get; set; }

        public string dwcr_acct_opened_in_store { get; set; }

        public string dwcr_terms_code { get; set; }

        public string dwcr_tax_code { get; set; }

        public string dwcr_category_plan { get; set; }

        public string dwcr_account_code_1 { get; set; }

        public string dwcr_account_code_2 { get; set; }

        public string dwcr_account_code_3 { get; set; }

        public string dwcr_account_code_4 { get; set; }

        public string dwcr_standard_selling_price { get; set; }

        public string dwcr_ship_method { get; set; }

        public string dwcr_address_1 { get; set; }

        public string dwcr_address_2 { get; set; }

        public string dwcr_zip_code { get; set; }

        public string dwcr_zip_plus_four { get; set; }

        public string dwcr_long_customer { get; set; }

        public string dwcr_store_group_id { get; set; }
    }
}
