using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Vendor item record keyed by iv_sku plus iv_vendor. Nullable numbers mean a value may be
    /// absent in the source row, so callers must supply defaults such as 1 for order multiple and
    /// minimum buy, and 0 for handling, rather than rely on the noted table defaults. Flag fields
    /// hold "Y" or "N" text, not bool, so compare strings. The six tier groups share a suffix:
    /// quantity, cost and unit with the same number belong together, so tier 2 is
    /// iv_tier_quantity2, iv_tier_cost2 and iv_tier_unit2. The allowed order multiples run only to
    /// five, each paired with the mult_um field of the same number. A quantity that meets a
    /// multiple of 12 with a minimum of 1 must be ordered as 12, 24 and so on.
    /// </summary>
    public class IV
    {
        /// <summary>
        /// Used with iv_vendor to look up inventory item in PO, stripped of - & spaces, max 15 chars
        /// </summary>
        public string iv_sku { get; set; }

        /// <summary>
        /// Used with iv_sku to look up inventory item in PO, max 7 chars
        /// </summary>
        public string iv_vendor { get; set; }

        /// <summary>
        /// Quantity pricing discount table, max 4 chars
        /// </summary>
        public string iv_qty_discount_code { get; set; }

        /// <summary>
        /// Exact SKU match, Y/N, default N
        /// </summary>
        public string iv_exact_match_flag { get; set; }

        /// <summary>
        /// Uses Special U/M for purchasing instead of inventory unit, Y/N, default Y
        /// </summary>
        public string iv_uses_purchase_unit_flag { get; set; }

        /// <summary>
        /// Must purchase in order multiples, default 1, no zero
        /// </summary>
        public int? iv_order_multiple { get; set; }

        /// <summary>
        /// Minimum buy quantity, default 1
        /// </summary>
        public int? iv_minimum_buy_qty { get; set; }

        /// <summary>
        /// Handling dollars or %, 0-999.999, default 0
        /// </summary>
        public decimal? iv_handling_charge_pct { get; set; }

        /// <summary>
        /// Date of last cost change (YYYYMMDD or YYMMDD)
        /// </summary>
        public NullableDateTime iv_date_last_cost_chg { get; set; }

        /// <summary>
        /// Vendor allows dropship backorders, Y/N
        /// </summary>
        public string iv_vendor_backorder_flg { get; set; }

        /// <summary>
        /// Vendor's part number
        /// </summary>
        public string iv_vendor_part_number { get; set; }

        /// <summary>
        /// Vendor's min selling unit factor (e.g. 1.00, 12.00)
        /// </summary>
        public decimal? iv_vendor_min_unit_factor { get; set; }

        /// <summary>
        /// Vendor defective policy (Ship, Dont Ship, Service)
        /// </summary>
        public string iv_defective_policy { get; set; }

        /// <summary>
        /// Discount code for cost, max 4 chars
        /// </summary>
        public string iv_cost_discount_code { get; set; }

        /// <summary>
        /// Vendor item description line 1
        /// </summary>
        public string iv_vendor_desc_line_1 { get; set; }

        /// <summary>
        /// Vendor item description line 2
        /// </summary>
        public string iv_vendor_desc_line_2 { get; set; }

        /// <summary>
        /// Vendor quantity available (signed)
        /// </summary>
        public int? iv_vendor_qty_available { get; set; }

        /// <summary>
        /// Quality grade
        /// </summary>
        public string iv_quality { get; set; }

        /// <summary>
        /// Date for quality test (always EMPTY per PDF)
        /// </summary>
        public NullableDateTime iv_quality_date { get; set; }

        /// <summary>
        /// Quantity break point 1
        /// </summary>
        public int? iv_tier_quantity1 { get; set; }

        /// <summary>
        /// Cost per unit at tier 1
        /// </summary>
        public decimal? iv_tier_cost1 { get; set; }

        /// <summary>
        /// Unit of measure tier 1
        /// </summary>
        public string iv_tier_unit1 { get; set; }

        /// <summary>
        /// Quantity break point 2
        /// </summary>
        public int? iv_tier_quantity2 { get; set; }

        /// <summary>
        /// Cost per unit at tier 2
        /// </summary>
        public decimal? iv_tier_cost2 { get; set; }

        /// <summary>
        /// Unit of measure tier 2
        /// </summary>
        public string iv_tier_unit2 { get; set; }

        /// <summary>
        /// Quantity break point 3
        /// </summary>
        public int? iv_tier_quantity3 { get; set; }

        /// <summary>
        /// Cost per unit at tier 3
        /// </summary>
        public decimal? iv_tier_cost3 { get; set; }

        /// <summary>
        /// Unit of measure tier 3
        /// </summary>
        public string iv_tier_unit3 { get; set; }

        /// <summary>
        /// Quantity break point 4
        /// </summary>
        public int? iv_tier_quantity4 { get; set; }

        /// <summary>
        /// Cost per unit at tier 4
        /// </summary>
        public decimal? iv_tier_cost4 { get; set; }

        /// <summary>
        /// Unit of measure tier 4
        /// </summary>
        public string iv_tier_unit4 { get; set; }

        /// <summary>
        /// Quantity break point 5
        /// </summary>
        public int? iv_tier_quantity5 { get; set; }

        /// <summary>
        /// Cost per unit at tier 5
        /// </summary>
        public decimal? iv_tier_cost5 { get; set; }

        /// <summary>
        /// Unit of measure tier 5
        /// </summary>
        public string iv_tier_unit5 { get; set; }

        /// <summary>
        /// Quantity break point 6
        /// </summary>
        public int? iv_tier_quantity6 { get; set; }

        /// <summary>
        /// Cost per unit at tier 6
        /// </summary>
        public decimal? iv_tier_cost6 { get; set; }

        /// <summary>
        /// Unit of measure tier 6
        /// </summary>
        public string iv_tier_unit6 { get; set; }

        /// <summary>
        /// Order multiple when UOM 1 is used
        /// </summary>
        public int? iv_allowed_order_multiple1 { get; set; }

        /// <summary>
        /// Order multiple when UOM 2 is used
        /// </summary>
        public int? iv_allowed_order_multiple2 { get; set; }

        /// <summary>
        /// Order multiple when UOM 3 is used
        /// </summary>
        public int? iv_allowed_order_multiple3 { get; set; }

        /// <summary>
        /// Order multiple when UOM 4 is used
        /// </summary>
        public int? iv_allowed_order_multiple4 { get; set; }

        /// <summary>
        /// Order multiple when UOM 5 is used
        /// </summary>
        public int? iv_allowed_order_multiple5 { get; set; }

        /// <summary>
        /// Unit description of measure for UOM 1
        /// </summary>
        public string iv_allowed_order_mult1_um { get; set; }

        /// <summary>
        /// Unit description of measure for UOM 2
        /// </summary>
        public string iv_allowed_order_mult2_um { get; set; }

        /// <summary>
        /// Unit description of measure for UOM 3
        /// </summary>
        public string iv_allowed_order_mult3_um { get; set; }

        /// <summary>
        /// Unit description of measure for UOM 4
        /// </summary>
        public string iv_allowed_order_mult4_um { get; set; }

        /// <summary>
        /// Unit description of measure for UOM 5
        /// </summary>
        public string iv_allowed_order_mult5_um { get; set; }

        /// <summary>
        /// Row update datetime
        /// </summary>
        public NullableDateTime iv_db_update_datetime { get; set; }
    }
}
