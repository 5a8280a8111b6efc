/*
 * Represents one wide row keyed by store number and class. It holds a name, thirteen numbered
 * periods of sales, cost, purchase and inventory figures, and a set of flags and codes. Each value
 * is a separate auto-property matching the SQL column in its trailing comment, so period data
 * isn't an array: code that loops over periods must name each property or use reflection. Nothing
 * here computes or checks values. Every numeric figure is nullable, so an empty value can be told
 * apart from 0.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class CL
    {
        public string cl_store_number { get; set; } // nvarchar(8)
        public string cl_class { get; set; } // nvarchar(2)
        public string cl_class_name { get; set; } // nvarchar(20)
        /// <summary>
        /// cl_class_name_class and cl_class_name_store_number repeat the sizes of cl_class and
        /// cl_store_number, nvarchar(2) and nvarchar(8), forming a second class and store pair.
        /// </summary>
        public string cl_class_name_class { get; set; } // nvarchar(2)
        public string cl_class_name_store_number { get; set; } // nvarchar(8)
        /// <summary>
        /// An int? beside the period series. Nothing in this class ties its value to which of the
        /// thirteen period properties hold data.
        /// </summary>
        public int? cl_last_update_period { get; set; } // int
        /// <summary>
        /// Period series run from 1 to 13 for sales retail, sales cost, purchase cost, purch_at_ret
        /// and inventory value. Each is numeric(12,2), so every figure allows 10 digits before the
        /// point, e.g. 1234567890.12.
        /// </summary>
        public decimal? cl_sales_retail_period_1 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_2 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_3 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_4 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_5 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_6 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_7 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_8 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_9 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_10 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_11 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_12 { get; set; } // numeric(12,2)
        public decimal? cl_sales_retail_period_13 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_1 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_2 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_3 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_4 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_5 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_6 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_7 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_8 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_9 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_10 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_11 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_12 { get; set; } // numeric(12,2)
        public decimal? cl_sales_cost_period_13 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_1 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_2 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_3 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_4 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_5 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_6 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_7 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_8 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_9 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_10 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_11 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_12 { get; set; } // numeric(12,2)
        public decimal? cl_purchase_cost_period_13 { get; set; } // numeric(12,2)
        /// <summary>
        /// The purch_at_ret series uses the per_N suffix rather than period_N, as does the
        /// inv_value series, so name-based lookups must match each spelling.
        /// </summary>
        public decimal? cl_purch_at_ret_cost_per_1 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_2 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_3 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_4 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_5 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_6 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_7 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_8 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_9 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_10 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_11 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_12 { get; set; } // numeric(12,2)
        public decimal? cl_purch_at_ret_cost_per_13 { get; set; } // numeric(12,2)
        /// <summary>
        /// numeric(9,8) allows one digit before the point and eight after, so values stay below 10,
        /// e.g. 0.35000000.
        /// </summary>
        public decimal? cl_gross_profit_pct { get; set; } // numeric(9,8)
        public int? cl_square_feet { get; set; } // int
        public int? cl_linear_feet { get; set; } // int
        /// <summary>
        /// One-character flags like this one are strings, not bools, so callers compare text and
        /// must allow for null.
        /// </summary>
        public string cl_privatefromecommercefg { get; set; } // nvarchar(1)
        public decimal? cl_inv_value_per_1 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_2 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_3 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_4 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_5 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_6 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_7 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_8 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_9 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_10 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_11 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_12 { get; set; } // numeric(12,2)
        public decimal? cl_inv_value_per_13 { get; set; } // numeric(12,2)
        public string cl_location { get; set; } // nvarchar(14)
        public string cl_primary_vendor { get; set; } // nvarchar(15)
        public string cl_has_freight_flg { get; set; } // nvarchar(1)
        public string cl_has_core_flg { get; set; } // nvarchar(1)
        public string cl_lock_primary_vendor_flg { get; set; } // nvarchar(1)
        /// <summary>
        /// The forecast and reset dates use NullableDateTime like the update timestamp, while the
        /// forecast file number is an int?.
        /// </summary>
        public NullableDateTime cl_forecast_completed_date { get; set; } // date
        public int? cl_forecast_file_num { get; set; } // int
        public NullableDateTime cl_stock_level_reset_date { get; set; } // date
        public string cl_ereturn_lowest_mvmt_code { get; set; } // nvarchar(1)
        public int? cl_ereturn_num_sales_ytd_lyr { get; set; } // int
        /// <summary>
        /// nvarchar(120), far wider than the other codes in this class.
        /// </summary>
        public string cl_sequence_id { get; set; } // nvarchar(120)
        public string cl_seq_class_flg { get; set; } // nvarchar(1)
        /// <summary>
        /// Only period 1 exists for the core purchase and core inventory values, unlike the
        /// 13-period series above.
        /// </summary>
        public decimal? cl_purchase_core_period_1 { get; set; } // numeric(12,2)
        public decimal? cl_inv_core_value_per_1 { get; set; } // numeric(12,2)
        public string cl_descriptive_billing_code { get; set; } // nvarchar(8)
        public string cl_ebt_fs_item_flag { get; set; } // nvarchar(1)
        /// <summary>
        /// Codes in this block are strings of up to 10 characters. cl_product_code below is the one
        /// int? among them.
        /// </summary>
        public string cl_restricted_hours_sell_code { get; set; } // nvarchar(10)
        public string cl_restricted_age_item_flag { get; set; } // nvarchar(1)
        public string cl_special_fee_code { get; set; } // nvarchar(10)
        public string cl_weighable_flag { get; set; } // nvarchar(1)
        public string cl_tax_code { get; set; } // nvarchar(10)
        public string cl_label_format_printer_code { get; set; } // nvarchar(10)
        public int? cl_product_code { get; set; } // int
        public string cl_tax_exempt_category { get; set; } // nvarchar(10)
        public NullableDateTime cl_db_update_datetime { get; set; } // datetime       
    }
}
