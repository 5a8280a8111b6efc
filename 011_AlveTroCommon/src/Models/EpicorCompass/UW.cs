/*
 * Holds one UW record whose conversion is stored as a string operand and a decimal? factor;
 * nothing here applies them.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class UW
{
    public int uw_table_index { get; set; }
    public string? uw_unit_of_weight { get; set; }
    public string? uw_description { get; set; }
    public string? uw_conversion_operand { get; set; }
    public decimal? uw_conversion_factor { get; set; }
    public NullableDateTime uw_db_update_datetime { get; set; }
}
