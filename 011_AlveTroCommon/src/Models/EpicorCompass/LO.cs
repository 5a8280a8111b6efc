using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Lot record keyed by item, lot name, store, vendor and PO number, so one item can have many
    /// lots per store. Quantity on hand is decimal and may be negative, so sums across lots can
    /// understate stock. An expiration date stored as all zeros means none is set.
    /// lo_days_after_zero_qoh counts days since the lot emptied and drives removal of empty lots.
    /// </summary>
    public class LO
    {
        /// <summary>
        /// Part of composite key (lo_item_number, lo_lot_name, lo_store, lo_vendor, lo_po_number)
        /// </summary>
        public string lo_store { get; set; }

        /// <summary>
        /// Part of composite key (lo_item_number, lo_lot_name, lo_store, lo_vendor, lo_po_number)
        /// </summary>
        public string lo_item_number { get; set; }

        /// <summary>
        /// Part of composite key (lo_item_number, lo_lot_name, lo_store, lo_vendor, lo_po_number)
        /// </summary>
        public string lo_lot_name { get; set; }

        /// <summary>
        /// Part of composite key (lo_item_number, lo_lot_name, lo_store, lo_vendor, lo_po_number)
        /// </summary>
        public string lo_vendor { get; set; }

        /// <summary>
        /// Part of composite key (lo_item_number, lo_lot_name, lo_store, lo_vendor, lo_po_number)
        /// </summary>
        public string lo_po_number { get; set; }

        /// <summary>
        /// Lot quantity on hand, can go negative
        /// </summary>
        public decimal? lo_quantity_on_hand { get; set; }

        /// <summary>
        /// PO lot comment
        /// </summary>
        public string lo_comment { get; set; }

        /// <summary>
        /// Date lot record was added to this file
        /// </summary>
        public NullableDateTime lo_record_added_date { get; set; }

        /// <summary>
        /// Date of last lot sale to customer (also updates when inventory transferred out)
        /// </summary>
        public NullableDateTime lo_date_of_last_sale { get; set; }

        /// <summary>
        /// Lot expiration date, default 00000000
        /// </summary>
        public NullableDateTime lo_expiration_date { get; set; }

        /// <summary>
        /// Days since quantity on hand reached zero, used with lot combination/removal to clean up empty records
        /// </summary>
        public int? lo_days_after_zero_qoh { get; set; }

        /// <summary>
        /// Row update datetime
        /// </summary>
        public NullableDateTime lo_db_update_datetime { get; set; }
    }
}
