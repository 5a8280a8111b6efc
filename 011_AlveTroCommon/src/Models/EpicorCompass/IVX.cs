using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Per store order points for a vendor item, keyed like IVST. Four slots repeat the same seven
    /// fields, and the digit in each name ties them together. Each slot has its own start and end
    /// date, so more than one may apply on a given date and the reader must choose between them. A
    /// multiples count of 0 means leave stock in place rather than order none of the multiple, so
    /// code must not read it as "no limit". The protect and recurring flags are "Y" or "N" strings.
    /// When protect is "Y", only stock above the order point may be sold, so with an order point of
    /// 10 and 14 on hand just 4 are free.
    /// </summary>
    public class IVX
    {
        /// <summary>
        /// Part of composite key (ivx_sku, ivx_vendor, ivx_store)
        /// </summary>
        public string ivx_sku { get; set; }

        /// <summary>
        /// Part of composite key (ivx_sku, ivx_vendor, ivx_store)
        /// </summary>
        public string ivx_vendor { get; set; }

        /// <summary>
        /// Part of composite key (ivx_sku, ivx_vendor, ivx_store)
        /// </summary>
        public string ivx_store { get; set; }

        /// <summary>
        /// Order point #1 inventory availability trigger
        /// </summary>
        public int? ivx_order_point1 { get; set; }

        /// <summary>
        /// Maximum order quantity for order point #1
        /// </summary>
        public int? ivx_max_order_point1 { get; set; }

        /// <summary>
        /// Start date for order point #1
        /// </summary>
        public NullableDateTime ivx_start_date_order_point1 { get; set; }

        /// <summary>
        /// End date for order point #1
        /// </summary>
        public NullableDateTime ivx_end_date_order_point1 { get; set; }

        /// <summary>
        /// Number of order multiples 1-999 (0 means leave in stock)
        /// </summary>
        public int? ivx_nmbr_mults_order_point1 { get; set; }

        /// <summary>
        /// If order point #1 is hit, should we protect stock and only allow sales of stock in excess (Y/N)
        /// </summary>
        public string ivx_order_point1_protect_flg { get; set; }

        /// <summary>
        /// If order point #1 is hit, should we allow recurring orders to pass the sales restrictions (Y/N)
        /// </summary>
        public string ivx_order_point1_recurring_flg { get; set; }

        /// <summary>
        /// Order point #2 inventory availability trigger
        /// </summary>
        public int? ivx_order_point2 { get; set; }

        /// <summary>
        /// Maximum order quantity for order point #2
        /// </summary>
        public int? ivx_max_order_point2 { get; set; }

        /// <summary>
        /// Start date for order point #2
        /// </summary>
        public NullableDateTime ivx_start_date_order_point2 { get; set; }

        /// <summary>
        /// End date for order point #2
        /// </summary>
        public NullableDateTime ivx_end_date_order_point2 { get; set; }

        /// <summary>
        /// Number of order multiples 1-999 (0 means leave in stock)
        /// </summary>
        public int? ivx_nmbr_mults_order_point2 { get; set; }

        /// <summary>
        /// If order point #2 is hit, should we protect stock and only allow sales of stock in excess (Y/N)
        /// </summary>
        public string ivx_order_point2_protect_flg { get; set; }

        /// <summary>
        /// If order point #2 is hit, should we allow recurring orders to pass the sales restrictions (Y/N)
        /// </summary>
        public string ivx_order_point2_recurring_flg { get; set; }

        /// <summary>
        /// Order point #3 inventory availability trigger
        /// </summary>
        public int? ivx_order_point3 { get; set; }

        /// <summary>
        /// Maximum order quantity for order point #3
        /// </summary>
        public int? ivx_max_order_point3 { get; set; }

        /// <summary>
        /// Start date for order point #3
        /// </summary>
        public NullableDateTime ivx_start_date_order_point3 { get; set; }

        /// <summary>
        /// End date for order point #3
        /// </summary>
        public NullableDateTime ivx_end_date_order_point3 { get; set; }

        /// <summary>
        /// Number of order multiples 1-999 (0 means leave in stock)
        /// </summary>
        public int? ivx_nmbr_mults_order_point3 { get; set; }

        /// <summary>
        /// If order point #3 is hit, should we protect stock and only allow sales of stock in excess (Y/N)
        /// </summary>
        public string ivx_order_point3_protect_flg { get; set; }

        /// <summary>
        /// If order point #3 is hit, should we allow recurring orders to pass the sales restrictions (Y/N)
        /// </summary>
        public string ivx_order_point3_recurring_flg { get; set; }

        /// <summary>
        /// Order point #4 inventory availability trigger
        /// </summary>
        public int? ivx_order_point4 { get; set; }

        /// <summary>
        /// Maximum order quantity for order point #4
        /// </summary>
        public int? ivx_max_order_point4 { get; set; }

        /// <summary>
        /// Start date for order point #4
        /// </summary>
        public NullableDateTime ivx_start_date_order_point4 { get; set; }

        /// <summary>
        /// End date for order point #4
        /// </summary>
        public NullableDateTime ivx_end_date_order_point4 { get; set; }

        /// <summary>
        /// Number of order multiples 1-999 (0 means leave in stock)
        /// </summary>
        public int? ivx_nmbr_mults_order_point4 { get; set; }

        /// <summary>
        /// If order point #4 is hit, should we protect stock and only allow sales of stock in excess (Y/N)
        /// </summary>
        public string ivx_order_point4_protect_flg { get; set; }

        /// <summary>
        /// If order point #4 is hit, should we allow recurring orders to pass the sales restrictions (Y/N)
        /// </summary>
        public string ivx_order_point4_recurring_flg { get; set; }

        /// <summary>
        /// Row update datetime
        /// </summary>
        public NullableDateTime ivx_db_update_datetime { get; set; }
    }
}
