/*
 * Holds one PUHA record as a flat set of public auto-properties. It has no methods, validation or
 * computed values, so every member carries exactly what the code that builds the object assigns.
 * Members fall into a puhadb_archive_ group followed by the remaining puhadb_ fields, among them
 * sixty numbered store-id and how-received pairs, and the class ends with
 * puhadb_db_update_datetime. Dates use NullableDateTime?, while times, flags and codes are plain
 * strings, so each date and its time travel as two unrelated values. The using directive brings
 * AlveTro.Models.EpicorCompass into scope next to this file's own namespace.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// With no declared constructor the compiler supplies a parameterless one, so new PUHA() leaves
    /// every nullable member null and the two non-nullable ints at 0. Callers can fill members
    /// through object initializers or setters in any order, since no member depends on another.
    /// </summary>
    public class PUHA
    {
        /// <summary>
        /// puhadb_archive_date and puhadb_archive_time are stored separately and never combined
        /// here, so code that needs a single point in time must join them itself, and either one
        /// can be null on its own.
        /// </summary>
        public NullableDateTime? puhadb_archive_date { get; set; }
        public string? puhadb_archive_time { get; set; }
        /// <summary>
        /// puhadb_archive_sequence_number and puhadb_archive_record_number are the only
        /// non-nullable properties in PUHA, so an unassigned instance reports 0 for both and a
        /// reader cannot tell 0 from never set; for example, new
        /// PUHA().puhadb_archive_record_number is 0 while puhadb_archive_terminal is null.
        /// </summary>
        public int puhadb_archive_sequence_number { get; set; }
        public int puhadb_archive_record_number { get; set; }
        /// <summary>
        /// Unlike the two counters above, puhadb_archive_terminal and puhadb_archive_source are
        /// int?, so null and 0 stay distinct values.
        /// </summary>
        public int? puhadb_archive_terminal { get; set; }
        public string? puhadb_archive_user { get; set; }
        public string? puhadb_archive_store { get; set; }
        public string? puhadb_archive_purge_indicator { get; set; }
        public int? puhadb_archive_source { get; set; }

        /// <summary>
        /// puhadb_po_number and puhadb_line_number are independent properties; the class forms no
        /// key from them and does not check that a line number is set whenever a number string is.
        /// </summary>
        public string? puhadb_po_number { get; set; }
        public int? puhadb_line_number { get; set; }
        public string? puhadb_vendor_code { get; set; }
        /// <summary>
        /// puhadb_vkey_po_number is kept apart from puhadb_po_number and puhadb_h_alt_po_number,
        /// and assigning one never changes the others.
        /// </summary>
        public string? puhadb_vkey_po_number { get; set; }
        public string? puhadb_h_creation_store_id { get; set; }
        /// <summary>
        /// The creation, expected and closed dates each default to null, and the class enforces no
        /// order among them, so a closed date earlier than the creation date is accepted as
        /// assigned.
        /// </summary>
        public NullableDateTime? puhadb_h_creation_date { get; set; }
        public NullableDateTime? puhadb_h_date_expected { get; set; }
        public NullableDateTime? puhadb_h_date_closed { get; set; }
        public string? puhadb_h_terms { get; set; }
        public string? puhadb_h_ship_via { get; set; }
        public string? puhadb_h_fob_point { get; set; }
        public string? puhadb_h_special_order_ref_num { get; set; }
        public string? puhadb_h_buyers_initials { get; set; }
        /// <summary>
        /// puhadb_h_last_detail_line is a separate int? and is not compared with puhadb_line_number
        /// or any other member.
        /// </summary>
        public int? puhadb_h_last_detail_line { get; set; }
        public string? puhadb_h_status_code { get; set; }
        public string? puhadb_h_order_type { get; set; }
        public string? puhadb_h_backorder_flag { get; set; }
        /// <summary>
        /// puhadb_received_in_all_strs_fg is a stored string, not a value computed from the
        /// numbered pairs below, so it can disagree with them unless the assigning code keeps both
        /// consistent.
        /// </summary>
        public string? puhadb_received_in_all_strs_fg { get; set; }
        /// <summary>
        /// The store-id and how-received properties come in sixty pairs that share a numeric suffix
        /// from 1 to 60; for example, puhadb_h_srt_store_id_7 goes with
        /// puhadb_h_srt_how_received_7. They are separate properties rather than a collection, so
        /// code reaching slot N must name both members for N, and supporting more slots means
        /// adding two properties per slot.
        /// </summary>
        public string? puhadb_h_srt_store_id_1 { get; set; }
        public string? puhadb_h_srt_how_received_1 { get; set; }
        public string? puhadb_h_srt_store_id_2 { get; set; }
        public string? puhadb_h_srt_how_received_2 { get; set; }
        public string? puhadb_h_srt_store_id_3 { get; set; }
        public string? puhadb_h_srt_how_received_3 { get; set; }
        public string? puhadb_h_srt_store_id_4 { get; set; }
        public string? puhadb_h_srt_how_received_4 { get; set; }
        public string? puhadb_h_srt_store_id_5 { get; set; }
        public string? puhadb_h_srt_how_received_5 { get; set; }
        public string? puhadb_h_srt_store_id_6 { get; set; }
        public string? puhadb_h_srt_how_received_6 { get; set; }
        public string? puhadb_h_srt_store_id_7 { get; set; }
        public string? puhadb_h_srt_how_received_7 { get; set; }
        public string? puhadb_h_srt_store_id_8 { get; set; }
        public string? puhadb_h_srt_how_received_8 { get; set; }
        public string? puhadb_h_srt_store_id_9 { get; set; }
        public string? puhadb_h_srt_how_received_9 { get; set; }
        public string? puhadb_h_srt_store_id_10 { get; set; }
        public string? puhadb_h_srt_how_received_10 { get; set; }
        public string? puhadb_h_srt_store_id_11 { get; set; }
        public string? puhadb_h_srt_how_received_11 { get; set; }
        public string? puhadb_h_srt_store_id_12 { get; set; }
        public string? puhadb_h_srt_how_received_12 { get; set; }
        public string? puhadb_h_srt_store_id_13 { get; set; }
        public string? puhadb_h_srt_how_received_13 { get; set; }
        public string? puhadb_h_srt_store_id_14 { get; set; }
        public string? puhadb_h_srt_how_received_14 { get; set; }
        public string? puhadb_h_srt_store_id_15 { get; set; }
        public string? puhadb_h_srt_how_received_15 { get; set; }
        public string? puhadb_h_srt_store_id_16 { get; set; }
        public string? puhadb_h_srt_how_received_16 { get; set; }
        public string? puhadb_h_srt_store_id_17 { get; set; }
        public string? puhadb_h_srt_how_received_17 { get; set; }
        public string? puhadb_h_srt_store_id_18 { get; set; }
        public string? puhadb_h_srt_how_received_18 { get; set; }
        public string? puhadb_h_srt_store_id_19 { get; set; }
        public string? puhadb_h_srt_how_received_19 { get; set; }
        public string? puhadb_h_srt_store_id_20 { get; set; }
        public string? puhadb_h_srt_how_received_20 { get; set; }
        public string? puhadb_h_srt_store_id_21 { get; set; }
        public string? puhadb_h_srt_how_received_21 { get; set; }
        public string? puhadb_h_srt_store_id_22 { get; set; }
        public string? puhadb_h_srt_how_received_22 { get; set; }
        public string? puhadb_h_srt_store_id_23 { get; set; }
        public string? puhadb_h_srt_how_received_23 { get; set; }
        public string? puhadb_h_srt_store_id_24 { get; set; }
        public string? puhadb_h_srt_how_received_24 { get; set; }
        public string? puhadb_h_srt_store_id_25 { get; set; }
        public string? puhadb_h_srt_how_received_25 { get; set; }
        public string? puhadb_h_srt_store_id_26 { get; set; }
        public string? puhadb_h_srt_how_received_26 { get; set; }
        public string? puhadb_h_srt_store_id_27 { get; set; }
        public string? puhadb_h_srt_how_received_27 { get; set; }
        public string? puhadb_h_srt_store_id_28 { get; set; }
        public string? puhadb_h_srt_how_received_28 { get; set; }
        public string? puhadb_h_srt_store_id_29 { get; set; }
        public string? puhadb_h_srt_how_received_29 { get; set; }
        public string? puhadb_h_srt_store_id_30 { get; set; }
        public string? puhadb_h_srt_how_received_30 { get; set; }
        public string? puhadb_h_srt_store_id_31 { get; set; }
        public string? puhadb_h_srt_how_received_31 { get; set; }
        public string? puhadb_h_srt_store_id_32 { get; set; }
        public string? puhadb_h_srt_how_received_32 { get; set; }
        public string? puhadb_h_srt_store_id_33 { get; set; }
        public string? puhadb_h_srt_how_received_33 { get; set; }
        public string? puhadb_h_srt_store_id_34 { get; set; }
        public string? puhadb_h_srt_how_received_34 { get; set; }
        public string? puhadb_h_srt_store_id_35 { get; set; }
        public string? puhadb_h_srt_how_received_35 { get; set; }
        public string? puhadb_h_srt_store_id_36 { get; set; }
        public string? puhadb_h_srt_how_received_36 { get; set; }
        public string? puhadb_h_srt_store_id_37 { get; set; }
        public string? puhadb_h_srt_how_received_37 { get; set; }
        public string? puhadb_h_srt_store_id_38 { get; set; }
        public string? puhadb_h_srt_how_received_38 { get; set; }
        public string? puhadb_h_srt_store_id_39 { get; set; }
        public string? puhadb_h_srt_how_received_39 { get; set; }
        public string? puhadb_h_srt_store_id_40 { get; set; }
        public string? puhadb_h_srt_how_received_40 { get; set; }
        public string? puhadb_h_srt_store_id_41 { get; set; }
        public string? puhadb_h_srt_how_received_41 { get; set; }
        public string? puhadb_h_srt_store_id_42 { get; set; }
        public string? puhadb_h_srt_how_received_42 { get; set; }
        public string? puhadb_h_srt_store_id_43 { get; set; }
        public string? puhadb_h_srt_how_received_43 { get; set; }
        public string? puhadb_h_srt_store_id_44 { get; set; }
        public string? puhadb_h_srt_how_received_44 { get; set; }
        public string? puhadb_h_srt_store_id_45 { get; set; }
        public string? puhadb_h_srt_how_received_45 { get; set; }
        public string? puhadb_h_srt_store_id_46 { get; set; }
        public string? puhadb_h_srt_how_received_46 { get; set; }
        public string? puhadb_h_srt_store_id_47 { get; set; }
        public string? puhadb_h_srt_how_received_47 { get; set; }
        public string? puhadb_h_srt_store_id_48 { get; set; }
        public string? puhadb_h_srt_how_received_48 { get; set; }
        public string? puhadb_h_srt_store_id_49 { get; set; }
        public string? puhadb_h_srt_how_received_49 { get; set; }
        public string? puhadb_h_srt_store_id_50 { get; set; }
        public string? puhadb_h_srt_how_received_50 { get; set; }
        public string? puhadb_h_srt_store_id_51 { get; set; }
        public string? puhadb_h_srt_how_received_51 { get; set; }
        public string? puhadb_h_srt_store_id_52 { get; set; }
        public string? puhadb_h_srt_how_received_52 { get; set; }
        public string? puhadb_h_srt_store_id_53 { get; set; }
        public string? puhadb_h_srt_how_received_53 { get; set; }
        public string? puhadb_h_srt_store_id_54 { get; set; }
        public string? puhadb_h_srt_how_received_54 { get; set; }
        public string? puhadb_h_srt_store_id_55 { get; set; }
        public string? puhadb_h_srt_how_received_55 { get; set; }
        public string? puhadb_h_srt_store_id_56 { get; set; }
        public string? puhadb_h_srt_how_received_56 { get; set; }
        public string? puhadb_h_srt_store_id_57 { get; set; }
        public string? puhadb_h_srt_how_received_57 { get; set; }
        public string? puhadb_h_srt_store_id_58 { get; set; }
        public string? puhadb_h_srt_how_received_58 { get; set; }
        public string? puhadb_h_srt_store_id_59 { get; set; }
        public string? puhadb_h_srt_how_received_59 { get; set; }
        public string? puhadb_h_srt_store_id_60 { get; set; }
        /// <summary>
        /// Suffix 60 is the last pair and there is no property for 61, so a slot beyond 60 has
        /// nowhere to be stored.
        /// </summary>
        public string? puhadb_h_srt_how_received_60 { get; set; }
        public string? puhadb_h_user_codes { get; set; }
        /// <summary>
        /// puhadb_h_user_codes, the transmitted flag and the other flag fields are plain strings,
        /// so any value is accepted and no length or character set is checked.
        /// </summary>
        public string? puhadb_h_transmitted_flag { get; set; }
        /// <summary>
        /// The totals are stored decimal? values and are not summed from any other member, so null
        /// and an explicit 0 remain distinguishable.
        /// </summary>
        public decimal? puhadb_h_total_cost_dollars { get; set; }
        public decimal? puhadb_h_total_freight { get; set; }
        public decimal? puhadb_h_total_other_charges { get; set; }
        public decimal? puhadb_h_total_weight { get; set; }
        /// <summary>
        /// puhadb_h_total_stocking_units is decimal? rather than an integer type, so a fractional
        /// quantity such as 2.5 is kept exactly.
        /// </summary>
        public decimal? puhadb_h_total_stocking_units { get; set; }
        public string? puhadb_h_rrp_update_flag { get; set; }
        public string? puhadb_h_alt_po_number { get; set; }
        public string? puhadb_brivaria_xfer_status { get; set; }
        public string? puhadb_h_relay_type_flag { get; set; }
        public string? puhadb_h_terms_code { get; set; }
        public decimal? puhadb_h_total_core { get; set; }
        /// <summary>
        /// puhadb_h_date_transmitted and puhadb_h_xmit_method are independent; setting one neither
        /// requires nor sets the other.
        /// </summary>
        public NullableDateTime? puhadb_h_date_transmitted { get; set; }
        public string? puhadb_h_xmit_method { get; set; }
        public string? puhadb_h_update_lead_time { get; set; }
        /// <summary>
        /// Nothing in this class updates puhadb_db_update_datetime when other properties change; it
        /// holds only the value last assigned to it.
        /// </summary>
        public NullableDateTime? puhadb_db_update_datetime { get; set; }
    }
}
