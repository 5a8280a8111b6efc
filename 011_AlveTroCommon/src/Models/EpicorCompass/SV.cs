/*
 * A flat record for an sv_code with its description, shipper fields, three decimal charge values,
 * a set of string flags and a database update stamp. It has no logic.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class SV
    {
        public string? sv_code { get; set; }

        public string? sv_description { get; set; }

        public string? sv_shipper_system_code { get; set; }

        public string? sv_shipper_service { get; set; }

        /// <summary>
        /// sv_shipper_factor, sv_flat_rate and sv_free_if_over are decimal?, so a missing value
        /// stays null rather than 0. Nothing here relates the three or fixes their units.
        /// </summary>
        public decimal? sv_shipper_factor { get; set; }

        public decimal? sv_flat_rate { get; set; }

        public decimal? sv_free_if_over { get; set; }

        /// <summary>
        /// Every flag in this class is a string, not a bool, so the accepted values are whatever
        /// the data holds, and this class checks none of them.
        /// </summary>
        public string? sv_type_flag { get; set; }

        public string? sv_freight_allowance_flag { get; set; }

        public string? sv_hazardous_material_flag { get; set; }

        public string? sv_cod_flag { get; set; }

        public string? sv_allow_if_not_defaul_flag { get; set; }

        public string? sv_alt_code_table { get; set; }

        public string? sv_store_allowed_table { get; set; }

        public string? sv_pos_transaction_code { get; set; }

        public string? sv_country_format_code { get; set; }

        public NullableDateTime? sv_db_update_datetime { get; set; }
    }
}
