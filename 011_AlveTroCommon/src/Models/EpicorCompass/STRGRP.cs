/*
 * Places a dwestrgrp_store in a dwestrgrp_group at a sequence position, with display and name text
 * and a database update stamp.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class STRGRP
    {
        public string? dwestrgrp_group { get; set; }

        /// <summary>
        /// A non-nullable int, so an unset or missing value reads as 0, unlike the nullable
        /// members.
        /// </summary>
        public int dwestrgrp_sequence { get; set; }

        public string? dwestrgrp_store { get; set; }

        public string? dwestrgrp_group_display { get; set; }

        public string? dwestrgrp_group_name { get; set; }

        public NullableDateTime? dwestrgrp_db_update_datetime { get; set; }
    }
}
