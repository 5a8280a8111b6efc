/*
 * Holds one TM record as plain properties, keyed by the nullable string tm_code, with five
 * numbered tiers that each have a from value, a to value and a percent, all decimal?.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class TM
{
    public string? tm_code { get; set; }
    public string? tm_due_days { get; set; }
    /// <summary>
    /// Date-like and day-count values here are plain strings, unlike tm_db_update_datetime, so no
    /// parsing or range check happens in this class and callers must convert them.
    /// </summary>
    public string? tm_due_date { get; set; }
    public string? tm_close_date { get; set; }
    public string? tm_discount_days { get; set; }
    public string? tm_discount_date { get; set; }
    public string? tm_description_built { get; set; }
    public string? tm_description_entered { get; set; }
    /// <summary>
    /// Nothing checks that a tier's from is below its to or that tiers do not overlap.
    /// </summary>
    public decimal? tm_tier1_from { get; set; }
    public decimal? tm_tier1_to { get; set; }
    public decimal? tm_tier1_disc_percent { get; set; }
    public decimal? tm_tier2_from { get; set; }
    public decimal? tm_tier2_to { get; set; }
    public decimal? tm_tier2_disc_percent { get; set; }
    public decimal? tm_tier3_from { get; set; }
    public decimal? tm_tier3_to { get; set; }
    public decimal? tm_tier3_disc_percent { get; set; }
    public decimal? tm_tier4_from { get; set; }
    public decimal? tm_tier4_to { get; set; }
    public decimal? tm_tier4_disc_percent { get; set; }
    public decimal? tm_tier5_from { get; set; }
    public decimal? tm_tier5_to { get; set; }
    public decimal? tm_tier5_disc_percent { get; set; }
    public string? tm_due_month { get; set; }
    public string? tm_discount_month { get; set; }
    public string? tm_type { get; set; }
    public string? tm_print_due_date { get; set; }
    public NullableDateTime tm_db_update_datetime { get; set; }
}
