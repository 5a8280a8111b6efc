/*
 * Describes one record with an id named cpn_coupon_id, a description, eight one-character band
 * flags, two graphic fields, expiry settings, print controls, and created, updated and print
 * history. The properties mirror SQL columns one to one and hold no rules. This class doesn't
 * relate cpn_when_expires_flag to the expiration date or the expiration day count.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class CPN
    {
        public string cpn_coupon_id { get; set; } // nvarchar(16)
        public string cpn_description { get; set; } // nvarchar(30)
        public string cpn_type_of_coupon_flag { get; set; } // nvarchar(2)
        public string cpn_item_number { get; set; } // nvarchar(24)
        public string cpn_serial_number_flag { get; set; } // nvarchar(1)
        public int? cpn_formula_id { get; set; } // int
        public string cpn_message_display_flag { get; set; } // nvarchar(1)
        public string cpn_message { get; set; } // nvarchar(30)
        /// <summary>
        /// The eight band flags are separate nvarchar(1) strings rather than an array or bools, so
        /// each is read by name and may be null.
        /// </summary>
        public string cpn_band_flag_1 { get; set; } // nvarchar(1)
        public string cpn_band_flag_2 { get; set; } // nvarchar(1)
        public string cpn_band_flag_3 { get; set; } // nvarchar(1)
        public string cpn_band_flag_4 { get; set; } // nvarchar(1)
        public string cpn_band_flag_5 { get; set; } // nvarchar(1)
        public string cpn_band_flag_6 { get; set; } // nvarchar(1)
        public string cpn_band_flag_7 { get; set; } // nvarchar(1)
        public string cpn_band_flag_8 { get; set; } // nvarchar(1)
        /// <summary>
        /// The graphic fields allow 256 characters, the widest strings in the class.
        /// </summary>
        public string cpn_graphic_a { get; set; } // nvarchar(256)
        public string cpn_graphic_b { get; set; } // nvarchar(256)
        public string cpn_when_expires_flag { get; set; } // nvarchar(1)
        public NullableDateTime cpn_expiration_date { get; set; } // date
        public int? cpn_expiration_days { get; set; } // int
        /// <summary>
        /// The print maximum and the from and thru dates are independent nullable values. No check
        /// here makes from precede thru.
        /// </summary>
        public int? cpn_control_print_maximum { get; set; } // int
        public NullableDateTime cpn_control_print_date_from { get; set; } // date
        public NullableDateTime cpn_control_print_date_thru { get; set; } // date
        /// <summary>
        /// Created and updated history each carry a date, a user of up to 30 characters and a store
        /// of up to 8.
        /// </summary>
        public NullableDateTime cpn_history_created_date { get; set; } // date
        public string cpn_history_created_user { get; set; } // nvarchar(30)
        public string cpn_history_created_store { get; set; } // nvarchar(8)
        public NullableDateTime cpn_history_updated_date { get; set; } // date
        public string cpn_history_updated_user { get; set; } // nvarchar(30)
        public string cpn_history_updated_store { get; set; } // nvarchar(8)
        /// <summary>
        /// The first and last print dates and the print count are stored values only. Nothing in
        /// this class updates them.
        /// </summary>
        public NullableDateTime cpn_history_print_date_first { get; set; } // date
        public NullableDateTime cpn_history_print_date_last { get; set; } // date
        public int? cpn_history_print_count { get; set; } // int
        public string cpn_available_offline_flag { get; set; } // nvarchar(1)
        public NullableDateTime cpn_db_update_datetime { get; set; } // datetime       
    }
}
