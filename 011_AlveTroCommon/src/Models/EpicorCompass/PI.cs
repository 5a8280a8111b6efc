/*
 * Holds one record as a flat set of public get/set properties with no methods or checks, so any
 * caller fills and reads the values directly. Nothing here derives one field from another or
 * relates the fields to each other.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class PI
{
    public string pi_prime_store { get; set; }
    public string pi_prime_sku { get; set; }
    public string pi_prime_shrinkage_type { get; set; }
    public string pi_loc_store { get; set; }
    public string pi_location { get; set; }
    public string pi_loc_sku { get; set; }
    public string pi_loc_type { get; set; }
    public string pi_seq_store { get; set; }
    public string pi_seq_loc { get; set; }
    public string pi_sequence { get; set; }
    public string pi_seq_type { get; set; }
    /// <summary>
    /// NullableDateTime comes from the imported AlveTro.Models.EpicorCompass namespace, which is
    /// why the using at the top is needed. Here it types only pi_posting_date and
    /// pi_db_update_datetime.
    /// </summary>
    public NullableDateTime pi_posting_date { get; set; }
    public string pi_posted_by { get; set; }
    /// <summary>
    /// The quantities are nullable decimals, so a count that was never set stays null rather than
    /// reading as zero. pi_difference is stored, not computed from the counts.
    /// </summary>
    public decimal? pi_beginning_qty { get; set; }
    /// <summary>
    /// The six count slots share suffixes 1 to 6 with pi_loc_1 to pi_loc_6. They also match
    /// pi_location_2 to pi_location_6, whose first slot carries no suffix and is pi_location.
    /// </summary>
    public decimal? pi_count_1 { get; set; }
    public decimal? pi_count_2 { get; set; }
    public decimal? pi_count_3 { get; set; }
    public decimal? pi_count_4 { get; set; }
    public decimal? pi_count_5 { get; set; }
    public decimal? pi_count_6 { get; set; }
    public decimal? pi_difference { get; set; }
    public string pi_loc_1 { get; set; }
    public string pi_loc_2 { get; set; }
    public string pi_loc_3 { get; set; }
    public string pi_loc_4 { get; set; }
    public string pi_loc_5 { get; set; }
    public string pi_loc_6 { get; set; }
    public string pi_updated_flag { get; set; }
    public string pi_posted_by_flag { get; set; }
    public string pi_location_2 { get; set; }
    public string pi_location_3 { get; set; }
    public string pi_location_4 { get; set; }
    public string pi_location_5 { get; set; }
    public string pi_location_6 { get; set; }
    public string pi_note_id { get; set; }
    /// <summary>
    /// pi_posting_time is a nullable int, kept apart from pi_posting_date, and the class never
    /// combines the two.
    /// </summary>
    public int? pi_posting_time { get; set; }
    public string pi_export_set_id { get; set; }
    public NullableDateTime pi_db_update_datetime { get; set; }
}
