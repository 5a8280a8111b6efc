/*
 * Holds a second block of unit counts for one part and store: sales units for periods 27 to 49 (23
 * properties, long?), promotion units for periods 14 to 49 (36, int?) and markdownp units for
 * periods 1 to 49 (49, int?). It adds one decimal? markdownp figure and an update date. Together
 * with SH, promotion periods run 1 to 49 without overlap, since SH stops at 13 and this class
 * starts at 14. No logic runs here; every count is nullable and reads null until set.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SHX
{
    /// <summary>
    /// These are the same two identifying strings as SH, under the shx_ prefix; matching values
    /// describe the same part and store.
    /// </summary>
    public string shx_part { get; set; }
    public string shx_store { get; set; }
    /// <summary>
    /// Sales periods use long? while promotion and markdownp periods use int?, so mixing them, e.g.
    /// long? + int?, promotes the result to long?.
    /// </summary>
    public long? shx_sales_units_period_27 { get; set; }
    public long? shx_sales_units_period_28 { get; set; }
    public long? shx_sales_units_period_29 { get; set; }
    public long? shx_sales_units_period_30 { get; set; }
    public long? shx_sales_units_period_31 { get; set; }
    public long? shx_sales_units_period_32 { get; set; }
    public long? shx_sales_units_period_33 { get; set; }
    public long? shx_sales_units_period_34 { get; set; }
    public long? shx_sales_units_period_35 { get; set; }
    public long? shx_sales_units_period_36 { get; set; }
    public long? shx_sales_units_period_37 { get; set; }
    public long? shx_sales_units_period_38 { get; set; }
    /// <summary>
    /// Twenty-three sales periods in all, 27 through 49; periods 14 to 26 sit in SH, so a full 14
    /// to 49 sales range needs both objects.
    /// </summary>
    public long? shx_sales_units_period_39 { get; set; }
    public long? shx_sales_units_period_40 { get; set; }
    public long? shx_sales_units_period_41 { get; set; }
    public long? shx_sales_units_period_42 { get; set; }
    public long? shx_sales_units_period_43 { get; set; }
    public long? shx_sales_units_period_44 { get; set; }
    public long? shx_sales_units_period_45 { get; set; }
    public long? shx_sales_units_period_46 { get; set; }
    public long? shx_sales_units_period_47 { get; set; }
    public long? shx_sales_units_period_48 { get; set; }
    public long? shx_sales_units_period_49 { get; set; }
    /// <summary>
    /// Promotion periods pick up from SH's 1 to 13 at period 14; 36 properties, 14 through 49.
    /// </summary>
    public int? shx_promotion_units_period_14 { get; set; }
    public int? shx_promotion_units_period_15 { get; set; }
    public int? shx_promotion_units_period_16 { get; set; }
    public int? shx_promotion_units_period_17 { get; set; }
    public int? shx_promotion_units_period_18 { get; set; }
    public int? shx_promotion_units_period_19 { get; set; }
    public int? shx_promotion_units_period_20 { get; set; }
    public int? shx_promotion_units_period_21 { get; set; }
    public int? shx_promotion_units_period_22 { get; set; }
    public int? shx_promotion_units_period_23 { get; set; }
    public int? shx_promotion_units_period_24 { get; set; }
    /// <summary>
    /// A sum of int? periods stays int? and wraps past 2,147,483,647 in an unchecked context;
    /// casting to long first keeps 36 large values in range.
    /// </summary>
    public int? shx_promotion_units_period_25 { get; set; }
    public int? shx_promotion_units_period_26 { get; set; }
    public int? shx_promotion_units_period_27 { get; set; }
    public int? shx_promotion_units_period_28 { get; set; }
    public int? shx_promotion_units_period_29 { get; set; }
    public int? shx_promotion_units_period_30 { get; set; }
    public int? shx_promotion_units_period_31 { get; set; }
    public int? shx_promotion_units_period_32 { get; set; }
    public int? shx_promotion_units_period_33 { get; set; }
    public int? shx_promotion_units_period_34 { get; set; }
    public int? shx_promotion_units_period_35 { get; set; }
    /// <summary>
    /// Null periods propagate: 10 + null + 4 is null, so a total that should skip gaps must apply
    /// ?? 0 to each term, giving 14.
    /// </summary>
    public int? shx_promotion_units_period_36 { get; set; }
    public int? shx_promotion_units_period_37 { get; set; }
    public int? shx_promotion_units_period_38 { get; set; }
    public int? shx_promotion_units_period_39 { get; set; }
    public int? shx_promotion_units_period_40 { get; set; }
    public int? shx_promotion_units_period_41 { get; set; }
    public int? shx_promotion_units_period_42 { get; set; }
    public int? shx_promotion_units_period_43 { get; set; }
    public int? shx_promotion_units_period_44 { get; set; }
    public int? shx_promotion_units_period_45 { get; set; }
    public int? shx_promotion_units_period_46 { get; set; }
    public int? shx_promotion_units_period_47 { get; set; }
    public int? shx_promotion_units_period_48 { get; set; }
    public int? shx_promotion_units_period_49 { get; set; }
    /// <summary>
    /// Markdownp units start again at period 1 and run to 49, the only series here that spans all
    /// 49 periods.
    /// </summary>
    public int? shx_markdownp_units_period_1 { get; set; }
    public int? shx_markdownp_units_period_2 { get; set; }
    public int? shx_markdownp_units_period_3 { get; set; }
    public int? shx_markdownp_units_period_4 { get; set; }
    public int? shx_markdownp_units_period_5 { get; set; }
    public int? shx_markdownp_units_period_6 { get; set; }
    public int? shx_markdownp_units_period_7 { get; set; }
    public int? shx_markdownp_units_period_8 { get; set; }
    public int? shx_markdownp_units_period_9 { get; set; }
    public int? shx_markdownp_units_period_10 { get; set; }
    public int? shx_markdownp_units_period_11 { get; set; }
    public int? shx_markdownp_units_period_12 { get; set; }
    public int? shx_markdownp_units_period_13 { get; set; }
    /// <summary>
    /// Period 14 here overlaps no SH field, because SH holds no markdownp series at all.
    /// </summary>
    public int? shx_markdownp_units_period_14 { get; set; }
    public int? shx_markdownp_units_period_15 { get; set; }
    public int? shx_markdownp_units_period_16 { get; set; }
    public int? shx_markdownp_units_period_17 { get; set; }
    public int? shx_markdownp_units_period_18 { get; set; }
    public int? shx_markdownp_units_period_19 { get; set; }
    public int? shx_markdownp_units_period_20 { get; set; }
    public int? shx_markdownp_units_period_21 { get; set; }
    public int? shx_markdownp_units_period_22 { get; set; }
    public int? shx_markdownp_units_period_23 { get; set; }
    public int? shx_markdownp_units_period_24 { get; set; }
    public int? shx_markdownp_units_period_25 { get; set; }
    /// <summary>
    /// Each markdownp property is independent; setting period 26 leaves periods 25 and 27 null.
    /// </summary>
    public int? shx_markdownp_units_period_26 { get; set; }
    public int? shx_markdownp_units_period_27 { get; set; }
    public int? shx_markdownp_units_period_28 { get; set; }
    public int? shx_markdownp_units_period_29 { get; set; }
    public int? shx_markdownp_units_period_30 { get; set; }
    public int? shx_markdownp_units_period_31 { get; set; }
    public int? shx_markdownp_units_period_32 { get; set; }
    public int? shx_markdownp_units_period_33 { get; set; }
    public int? shx_markdownp_units_period_34 { get; set; }
    public int? shx_markdownp_units_period_35 { get; set; }
    public int? shx_markdownp_units_period_36 { get; set; }
    public int? shx_markdownp_units_period_37 { get; set; }
    /// <summary>
    /// Reaching a period means choosing a property by name, e.g. period 37 is
    /// shx_markdownp_units_period_37; there is no array to loop over.
    /// </summary>
    public int? shx_markdownp_units_period_38 { get; set; }
    public int? shx_markdownp_units_period_39 { get; set; }
    public int? shx_markdownp_units_period_40 { get; set; }
    public int? shx_markdownp_units_period_41 { get; set; }
    public int? shx_markdownp_units_period_42 { get; set; }
    public int? shx_markdownp_units_period_43 { get; set; }
    public int? shx_markdownp_units_period_44 { get; set; }
    public int? shx_markdownp_units_period_45 { get; set; }
    public int? shx_markdownp_units_period_46 { get; set; }
    public int? shx_markdownp_units_period_47 { get; set; }
    public int? shx_markdownp_units_period_48 { get; set; }
    public int? shx_markdownp_units_period_49 { get; set; }
    /// <summary>
    /// Decimal, unlike the int? series, so it can carry a fraction; nothing here ties it to
    /// markdownp period 1.
    /// </summary>
    public decimal? shx_markdownp_units_per_1_dec { get; set; }
    /// <summary>
    /// Update date for the whole row, typed NullableDateTime from the using directive's namespace.
    /// </summary>
    public NullableDateTime shx_db_update_datetime { get; set; }
}
