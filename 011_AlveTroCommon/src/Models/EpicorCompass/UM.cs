/*
 * Holds one UM record: an int table index, a unit string, a plural description, a decimals count
 * and an update time.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class UM
{
    public int um_table_index { get; set; }
    public string? um_unit_of_measure { get; set; }
    public string? um_description_plural { get; set; }
    public int? um_nbr_decimals { get; set; }
    public NullableDateTime um_db_update_datetime { get; set; }
}
