/*
 * A flat record keyed by ssh_serial_number and ssh_serial_sku. It logs one dated transaction with
 * its user, terminal, reference keys, customer and ship-to block, plus a second mwarc reference
 * with nine bom level component slots. Every member is a nullable public auto-property, and none
 * of them has any logic.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class SSH
    {
        public string? ssh_serial_number { get; set; }
        public string? ssh_serial_sku { get; set; }
        /// <summary>
        /// The moment is split into a NullableDateTime date and a free-text time string, and
        /// nothing here parses the time string.
        /// </summary>
        public NullableDateTime? ssh_date { get; set; }
        public string? ssh_time { get; set; }
        public string? ssh_user { get; set; }
        public int? ssh_terminal { get; set; }
        /// <summary>
        /// The three ssh_ref_key_* parts are stored separately with mixed types (two strings, one
        /// int?), so matching a reference means comparing all three by their own types.
        /// </summary>
        public string? ssh_ref_key_trx_no { get; set; }
        public string? ssh_ref_key_store_no { get; set; }
        public int? ssh_ref_key_ref_no { get; set; }
        public string? ssh_trans_type { get; set; }
        public string? ssh_customer_number { get; set; }
        public int? ssh_customer_job_number { get; set; }
        public string? ssh_ship_to_name { get; set; }
        public string? ssh_ship_to_addr_1 { get; set; }
        public string? ssh_ship_to_addr_2 { get; set; }
        public string? ssh_ship_to_addr_3 { get; set; }
        public string? ssh_area_code { get; set; }
        public string? ssh_phone_no { get; set; }
        /// <summary>
        /// The mwarc block repeats the three-part reference shape under its own names, next to a
        /// string flag. Levels lev1 to lev9 are separate int? properties, so a tenth level would
        /// need a new property.
        /// </summary>
        public string? ssh_mwarc_item_flag { get; set; }
        public string? ssh_mwarc_ref_key_store_no { get; set; }
        public string? ssh_mwarc_ref_key_trx_no { get; set; }
        public int? ssh_mwarc_ref_key_ref_no { get; set; }
        public int? ssh_mwarc_bom_lev1_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev2_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev3_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev4_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev5_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev6_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev7_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev8_comp_no { get; set; }
        public int? ssh_mwarc_bom_lev9_comp_no { get; set; }
        public string? ssh_serial_description { get; set; }
        public NullableDateTime? ssh_db_update_datetime { get; set; }
    }
}
