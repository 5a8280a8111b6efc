/*
 * Holds unit counts for one part and store: sales units for periods 14 to 26 as long?, promotion
 * units for periods 1 to 13 as int?, one decimal? promotion figure and an update date. Every count
 * is nullable, so a period never set reads null, not 0.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SH
{
    public string sh_part { get; set; }
    public string sh_store { get; set; }
    /// <summary>
    /// Thirteen properties, periods 14 through 26; summing them with + gives null if any one is
    /// null, e.g. 5 + null = null.
    /// </summary>
    public long? sh_sales_units_period_14 { get; set; }
    public long? sh_sales_units_period_15 { get; set; }
    public long? sh_sales_units_period_16 { get; set; }
    public long? sh_sales_units_period_17 { get; set; }
    public long? sh_sales_units_period_18 { get; set; }
    public long? sh_sales_units_period_19 { get; set; }
    public long? sh_sales_units_period_20 { get; set; }
    public long? sh_sales_units_period_21 { get; set; }
    public long? sh_sales_units_period_22 { get; set; }
    public long? sh_sales_units_period_23 { get; set; }
    public long? sh_sales_units_period_24 { get; set; }
    public long? sh_sales_units_period_25 { get; set; }
    public long? sh_sales_units_period_26 { get; set; }
    public int? sh_promotion_units_period_1 { get; set; }
    public int? sh_promotion_units_period_2 { get; set; }
    public int? sh_promotion_units_period_3 { get; set; }
    public int? sh_promotion_units_period_4 { get; set; }
    public int? sh_promotion_units_period_5 { get; set; }
    public int? sh_promotion_units_period_6 { get; set; }
    public int? sh_promotion_units_period_7 { get; set; }
    public int? sh_promotion_units_period_8 { get; set; }
    public int? sh_promotion_units_period_9 { get; set; }
    public int? sh_promotion_units_period_10 { get; set; }
    public int? sh_promotion_units_period_11 { get; set; }
    public int? sh_promotion_units_period_12 { get; set; }
    public int? sh_promotion_units_period_13 { get; set; }
    /// <summary>
    /// Decimal rather than int, so it can hold a fraction; nothing here links its value to
    /// promotion period 1.
    /// </summary>
    public decimal? sh_promo_units_per_1_dec { get; set; }
    public NullableDateTime sh_db_update_datetime { get; set; }
}
