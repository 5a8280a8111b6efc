/*
 * Holds one snapshot row named by date taken, item number, store and data source, with decimal?
 * cost, value and quantity figures plus string flags and user codes. Each member has a counterpart
 * in IN_snapext, with insnex_ in place of insnap_. The two classes share no base type.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_snap
    {
        public NullableDateTime insnap_date_taken { get; set; }
        public string insnap_item_number { get; set; }
        public string insnap_store { get; set; }
        public string insnap_data_source { get; set; }
        public decimal? insnap_average_cost { get; set; }
        public decimal? insnap_inv_value_avg { get; set; }
        public decimal? insnap_quantity_on_hand { get; set; }
        public decimal? insnap_average_quantity_on_hand { get; set; }
        public string insnap_discontinued_flag { get; set; }
        public string insnap_store_closeout_flag { get; set; }
        public string insnap_code_keep_stock_data { get; set; }
        public string insnap_code_keep_sales_price { get; set; }
        public string insnap_user_code_1 { get; set; }
        public string insnap_user_code_2 { get; set; }
        public decimal? insnap_number_0 { get; set; }
    }
}
