/*
 * Carries one MXFFL line as plain auto-properties: the group name, message type and line number,
 * plus an item number and firearm description fields.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class MXFFL
    {
        public string mxffl_group_name { get; set; }
        public string mxffl_message_type { get; set; }
        /// <summary>
        /// Non-nullable, so an unset line number defaults to 0.
        /// </summary>
        public int mxffl_line_nbr { get; set; }
        public string mxffl_item_number { get; set; }
        /// <summary>
        /// All firearm fields are plain strings, and no format or code list is enforced here.
        /// </summary>
        public string mxffl_firearm_type_code { get; set; }
        public string mxffl_firearm_type_desc { get; set; }
        public string mxffl_firearm_mfg { get; set; }
        public string mxffl_firearm_model { get; set; }
        public string mxffl_firearm_caliber { get; set; }
        public string mxffl_firearm_country { get; set; }
        public string mxffl_firearm_importer { get; set; }
        public NullableDateTime mxffl_db_update_datetime { get; set; }
    }
}
