/*
 * Describes one customer setting record by an int record number, which reads as 0 when unset; the
 * other fields are unconstrained strings.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_cst_set
    {
        public int dwct_record_number { get; set; }

        public string dwct_account_type { get; set; }

        public string dwct_charge_allowed { get; set; }

        public string dwct_balance_method { get; set; }

        public string dwct_standard_selling_price { get; set; }

        public string dwct_ship_method { get; set; }

        public string dwct_description { get; set; }
    }
}
