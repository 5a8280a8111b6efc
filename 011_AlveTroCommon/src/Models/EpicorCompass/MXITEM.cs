/*
 * Carries one MXITEM line as plain auto-properties: the group name, message type and line number,
 * then alternate and related SKU data and quantity and price settings.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class MXITEM
    {
        public string mxitem_group_name { get; set; }
        public string mxitem_message_type { get; set; }
        /// <summary>
        /// Non-nullable, so it reads as 0 when unset.
        /// </summary>
        public int mxitem_line_nbr { get; set; }
        public string mxitem_item_number { get; set; }
        public string mxitem_sku_type { get; set; }
        public string mxitem_alternate_sku { get; set; }
        public string mxitem_alternate_type { get; set; }
        public string mxitem_related_sku { get; set; }
        /// <summary>
        /// A decimal, so fractional quantities are possible, while the type and compute members
        /// below are nullable ints.
        /// </summary>
        public decimal? mxitem_suggested_qty { get; set; }
        public int? mxitem_related_type { get; set; }
        public int? mxitem_compute_quantity { get; set; }
        public int? mxitem_compute_price { get; set; }
        /// <summary>
        /// The percent and fixed price are separate nullable decimals, and this class does not
        /// enforce that only one of them is set.
        /// </summary>
        public decimal? mxitem_price_percent { get; set; }
        public decimal? mxitem_fixed_price { get; set; }
        public NullableDateTime mxitem_db_update_datetime { get; set; }
    }
}
