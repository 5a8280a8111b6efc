/*
 * Holds one record keyed by a serial-number string. Every other property is optional, so strings
 * and nullable numbers stay null until set. Four dates use NullableDateTime, which is why the
 * using directive is there.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SER
{
    //Key
    public string ser_serial_number { get; set; }

    //Optional
    public string ser_serial_item_number { get; set; }
    public string ser_serial_num_store { get; set; }
    public string ser_serial_reference { get; set; }
    public NullableDateTime ser_serial_num_date_added { get; set; }
    public string ser_serial_num_sold_flag { get; set; }
    public string ser_coupon_customer { get; set; }
    public string ser_coupon_loyalty_id { get; set; }
    public string ser_coupon_id { get; set; }
    /// <summary>
    /// Nullable, so an unset price stays null rather than 0, and price * 2 is null too.
    /// </summary>
    public decimal? ser_price { get; set; }
    public string ser_po_number { get; set; }
    public int? ser_po_line_number { get; set; }
    public int? ser_po_line_sequence { get; set; }
    public string ser_source { get; set; }
    public string ser_count_status { get; set; }
    public NullableDateTime ser_date_last_count { get; set; }
    public NullableDateTime ser_date_posted_count { get; set; }
    public NullableDateTime ser_db_update_datetime { get; set; }
}
