/*
 * Holds one purchase order header as a flat set of public auto-properties: identifiers, dates,
 * status and flag text, totals, and 250 numbered pairs of puh_h_srt_store_id_N and
 * puh_h_srt_how_received_N strings. The class declares no methods, constructors, validation or
 * shared state. It computes nothing and keeps no rule between fields, so each value is only what
 * the code that fills the object last assigned. Dates use the NullableDateTime type from an outer
 * namespace, counts use int?, and totals use decimal?, so null stays distinct from zero
 * throughout.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Purchase Order Header (PUH) - Epicor purchase order header table
    /// </summary>
    public class PUH
    {
        /// <summary>
        /// Nothing here requires the order number to be set or unique. A new instance starts with
        /// null here, and two instances may carry the same value, so code that groups or looks
        /// headers up by this string must handle both cases itself. String == is ordinal and
        /// case-sensitive, so "0123" and "123", or a value with a trailing space, count as
        /// different numbers.
        /// </summary>
        public string puh_po_number { get; set; }
        /// <summary>
        /// This property and four others (puh_po_number, puh_invoice_nbr_suffix,
        /// puh_edi_tot_cost_dollars_invc and puh_db_update_datetime) carry the prefix puh_ without
        /// the h that every other property has. Code that selects header properties by a name
        /// prefix such as "puh_h_" would miss these five.
        /// </summary>
        public string puh_vendor_code { get; set; }
        /// <summary>
        /// Store identifiers here and in the numbered slots below are text, not numbers. "7" and
        /// "07" are therefore different values, and matching a store across properties needs the
        /// same formatting on both sides.
        /// </summary>
        public string puh_h_creation_store_id { get; set; }
        /// <summary>
        /// NullableDateTime is resolved from AlveTro.Models.EpicorCompass, not from this
        /// file's own namespace AlveTro.Common.Models.EpicorCompass. The full qualification is
        /// what picks that type. Removing it would need a using directive that resolves to the same
        /// type, and the bare name must not clash with anything else in scope.
        /// </summary>
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_creation_date { get; set; }
        /// <summary>
        /// Each date property in this class uses that same outer type, and the class never reads
        /// any of them. What absence means is decided by that type, and a fresh instance holds that
        /// type's default value in every date property.
        /// </summary>
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_date_expected { get; set; }
        /// <summary>
        /// Nothing ties this date to puh_h_status_code. A header can hold a closed date with any
        /// status text, or no closed date with any status, so code that asks whether an order is
        /// closed has to choose which of the two it reads.
        /// </summary>
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_date_closed { get; set; }
        public string puh_h_terms { get; set; }
        public string puh_h_ship_via { get; set; }
        public string puh_h_fob_point { get; set; }
        public string puh_h_special_order_ref_num { get; set; }
        public string puh_h_buyers_initials { get; set; }
        /// <summary>
        /// Declared as int?, so null (never set) is distinct from 0. Arithmetic on it uses lifted
        /// operators that pass null through: if this is 5, adding 1 gives 6, but if it is null,
        /// adding 1 gives null rather than 1.
        /// </summary>
        public int? puh_h_last_detail_line { get; set; }
        public string puh_h_status_code { get; set; }
        public string puh_h_order_type { get; set; }
        /// <summary>
        /// Flag-like properties in this class are strings, not bool, and the class defines no fixed
        /// set of values for them. A test against a literal is ordinal and case-sensitive, so a
        /// lower-case letter or a trailing space fails to match, and null and empty string are
        /// separate states.
        /// </summary>
        public string puh_h_backorder_flag { get; set; }
        public string puh_h_received_in_all_strs_fg { get; set; }
        /// <summary>
        /// From here through suffix 250 the class repeats one pattern: puh_h_srt_store_id_N
        /// followed by puh_h_srt_how_received_N, with N running from 1 to 250 without gaps, for 500
        /// string properties. The pairing exists only in the shared suffix. No member links the
        /// two, so code must keep each slot's two values together itself, and a slot with one side
        /// set and the other null can be represented.
        /// </summary>
        public string puh_h_srt_store_id_1 { get; set; }
        /// <summary>
        /// Both sides of each slot start as null and accept any string. A slot that was never
        /// touched looks the same as one explicitly set to null, and an empty string is a third
        /// state that the class does not distinguish from other text.
        /// </summary>
        public string puh_h_srt_how_received_1 { get; set; }
        public string puh_h_srt_store_id_2 { get; set; }
        public string puh_h_srt_how_received_2 { get; set; }
        public string puh_h_srt_store_id_3 { get; set; }
        public string puh_h_srt_how_received_3 { get; set; }
        public string puh_h_srt_store_id_4 { get; set; }
        public string puh_h_srt_how_received_4 { get; set; }
        public string puh_h_srt_store_id_5 { get; set; }
        public string puh_h_srt_how_received_5 { get; set; }
        public string puh_h_srt_store_id_6 { get; set; }
        public string puh_h_srt_how_received_6 { get; set; }
        public string puh_h_srt_store_id_7 { get; set; }
        public string puh_h_srt_how_received_7 { get; set; }
        public string puh_h_srt_store_id_8 { get; set; }
        public string puh_h_srt_how_received_8 { get; set; }
        public string puh_h_srt_store_id_9 { get; set; }
        public string puh_h_srt_how_received_9 { get; set; }
        /// <summary>
        /// Suffixes are plain decimal numbers with no zero padding, so the name for slot N can be
        /// built as "puh_h_srt_store_id_" + N. Sorting these names as text puts _10 before _2 (the
        /// order is _1, _10, _100, _101 and so on), so code that walks the slots in numeric order
        /// should sort by the parsed suffix.
        /// </summary>
        public string puh_h_srt_store_id_10 { get; set; }
        public string puh_h_srt_how_received_10 { get; set; }
        public string puh_h_srt_store_id_11 { get; set; }
        public string puh_h_srt_how_received_11 { get; set; }
        public string puh_h_srt_store_id_12 { get; set; }
        public string puh_h_srt_how_received_12 { get; set; }
        public string puh_h_srt_store_id_13 { get; set; }
        public string puh_h_srt_how_received_13 { get; set; }
        public string puh_h_srt_store_id_14 { get; set; }
        public string puh_h_srt_how_received_14 { get; set; }
        public string puh_h_srt_store_id_15 { get; set; }
        public string puh_h_srt_how_received_15 { get; set; }
        public string puh_h_srt_store_id_16 { get; set; }
        public string puh_h_srt_how_received_16 { get; set; }
        public string puh_h_srt_store_id_17 { get; set; }
        public string puh_h_srt_how_received_17 { get; set; }
        public string puh_h_srt_store_id_18 { get; set; }
        public string puh_h_srt_how_received_18 { get; set; }
        public string puh_h_srt_store_id_19 { get; set; }
        public string puh_h_srt_how_received_19 { get; set; }
        public string puh_h_srt_store_id_20 { get; set; }
        public string puh_h_srt_how_received_20 { get; set; }
        public string puh_h_srt_store_id_21 { get; set; }
        public string puh_h_srt_how_received_21 { get; set; }
        public string puh_h_srt_store_id_22 { get; set; }
        public string puh_h_srt_how_received_22 { get; set; }
        public string puh_h_srt_store_id_23 { get; set; }
        public string puh_h_srt_how_received_23 { get; set; }
        public string puh_h_srt_store_id_24 { get; set; }
        public string puh_h_srt_how_received_24 { get; set; }
        public string puh_h_srt_store_id_25 { get; set; }
        public string puh_h_srt_how_received_25 { get; set; }
        public string puh_h_srt_store_id_26 { get; set; }
        public string puh_h_srt_how_received_26 { get; set; }
        public string puh_h_srt_store_id_27 { get; set; }
        public string puh_h_srt_how_received_27 { get; set; }
        public string puh_h_srt_store_id_28 { get; set; }
        public string puh_h_srt_how_received_28 { get; set; }
        public string puh_h_srt_store_id_29 { get; set; }
        public string puh_h_srt_how_received_29 { get; set; }
        public string puh_h_srt_store_id_30 { get; set; }
        public string puh_h_srt_how_received_30 { get; set; }
        public string puh_h_srt_store_id_31 { get; set; }
        public string puh_h_srt_how_received_31 { get; set; }
        public string puh_h_srt_store_id_32 { get; set; }
        public string puh_h_srt_how_received_32 { get; set; }
        public string puh_h_srt_store_id_33 { get; set; }
        public string puh_h_srt_how_received_33 { get; set; }
        public string puh_h_srt_store_id_34 { get; set; }
        public string puh_h_srt_how_received_34 { get; set; }
        public string puh_h_srt_store_id_35 { get; set; }
        public string puh_h_srt_how_received_35 { get; set; }
        public string puh_h_srt_store_id_36 { get; set; }
        public string puh_h_srt_how_received_36 { get; set; }
        public string puh_h_srt_store_id_37 { get; set; }
        public string puh_h_srt_how_received_37 { get; set; }
        public string puh_h_srt_store_id_38 { get; set; }
        public string puh_h_srt_how_received_38 { get; set; }
        public string puh_h_srt_store_id_39 { get; set; }
        public string puh_h_srt_how_received_39 { get; set; }
        public string puh_h_srt_store_id_40 { get; set; }
        public string puh_h_srt_how_received_40 { get; set; }
        public string puh_h_srt_store_id_41 { get; set; }
        public string puh_h_srt_how_received_41 { get; set; }
        public string puh_h_srt_store_id_42 { get; set; }
        public string puh_h_srt_how_received_42 { get; set; }
        public string puh_h_srt_store_id_43 { get; set; }
        public string puh_h_srt_how_received_43 { get; set; }
        public string puh_h_srt_store_id_44 { get; set; }
        public string puh_h_srt_how_received_44 { get; set; }
        public string puh_h_srt_store_id_45 { get; set; }
        public string puh_h_srt_how_received_45 { get; set; }
        public string puh_h_srt_store_id_46 { get; set; }
        public string puh_h_srt_how_received_46 { get; set; }
        public string puh_h_srt_store_id_47 { get; set; }
        public string puh_h_srt_how_received_47 { get; set; }
        public string puh_h_srt_store_id_48 { get; set; }
        public string puh_h_srt_how_received_48 { get; set; }
        public string puh_h_srt_store_id_49 { get; set; }
        public string puh_h_srt_how_received_49 { get; set; }
        /// <summary>
        /// The slots are separate properties, not an array, so reaching one from a number takes
        /// either a 250-way switch or reflection by name. Type.GetProperty(string) is
        /// case-sensitive and returns null for a misspelt or out-of-range name, such as suffix 0 or
        /// 251, and using that null throws NullReferenceException.
        /// </summary>
        public string puh_h_srt_store_id_50 { get; set; }
        public string puh_h_srt_how_received_50 { get; set; }
        public string puh_h_srt_store_id_51 { get; set; }
        public string puh_h_srt_how_received_51 { get; set; }
        public string puh_h_srt_store_id_52 { get; set; }
        public string puh_h_srt_how_received_52 { get; set; }
        public string puh_h_srt_store_id_53 { get; set; }
        public string puh_h_srt_how_received_53 { get; set; }
        public string puh_h_srt_store_id_54 { get; set; }
        public string puh_h_srt_how_received_54 { get; set; }
        public string puh_h_srt_store_id_55 { get; set; }
        public string puh_h_srt_how_received_55 { get; set; }
        public string puh_h_srt_store_id_56 { get; set; }
        public string puh_h_srt_how_received_56 { get; set; }
        public string puh_h_srt_store_id_57 { get; set; }
        public string puh_h_srt_how_received_57 { get; set; }
        public string puh_h_srt_store_id_58 { get; set; }
        public string puh_h_srt_how_received_58 { get; set; }
        public string puh_h_srt_store_id_59 { get; set; }
        public string puh_h_srt_how_received_59 { get; set; }
        public string puh_h_srt_store_id_60 { get; set; }
        public string puh_h_srt_how_received_60 { get; set; }
        public string puh_h_srt_store_id_61 { get; set; }
        public string puh_h_srt_how_received_61 { get; set; }
        public string puh_h_srt_store_id_62 { get; set; }
        public string puh_h_srt_how_received_62 { get; set; }
        public string puh_h_srt_store_id_63 { get; set; }
        public string puh_h_srt_how_received_63 { get; set; }
        public string puh_h_srt_store_id_64 { get; set; }
        public string puh_h_srt_how_received_64 { get; set; }
        public string puh_h_srt_store_id_65 { get; set; }
        public string puh_h_srt_how_received_65 { get; set; }
        public string puh_h_srt_store_id_66 { get; set; }
        public string puh_h_srt_how_received_66 { get; set; }
        public string puh_h_srt_store_id_67 { get; set; }
        public string puh_h_srt_how_received_67 { get; set; }
        public string puh_h_srt_store_id_68 { get; set; }
        public string puh_h_srt_how_received_68 { get; set; }
        public string puh_h_srt_store_id_69 { get; set; }
        public string puh_h_srt_how_received_69 { get; set; }
        public string puh_h_srt_store_id_70 { get; set; }
        public string puh_h_srt_how_received_70 { get; set; }
        public string puh_h_srt_store_id_71 { get; set; }
        public string puh_h_srt_how_received_71 { get; set; }
        public string puh_h_srt_store_id_72 { get; set; }
        public string puh_h_srt_how_received_72 { get; set; }
        public string puh_h_srt_store_id_73 { get; set; }
        public string puh_h_srt_how_received_73 { get; set; }
        public string puh_h_srt_store_id_74 { get; set; }
        public string puh_h_srt_how_received_74 { get; set; }
        public string puh_h_srt_store_id_75 { get; set; }
        public string puh_h_srt_how_received_75 { get; set; }
        public string puh_h_srt_store_id_76 { get; set; }
        public string puh_h_srt_how_received_76 { get; set; }
        public string puh_h_srt_store_id_77 { get; set; }
        public string puh_h_srt_how_received_77 { get; set; }
        public string puh_h_srt_store_id_78 { get; set; }
        public string puh_h_srt_how_received_78 { get; set; }
        public string puh_h_srt_store_id_79 { get; set; }
        public string puh_h_srt_how_received_79 { get; set; }
        public string puh_h_srt_store_id_80 { get; set; }
        public string puh_h_srt_how_received_80 { get; set; }
        public string puh_h_srt_store_id_81 { get; set; }
        public string puh_h_srt_how_received_81 { get; set; }
        public string puh_h_srt_store_id_82 { get; set; }
        public string puh_h_srt_how_received_82 { get; set; }
        public string puh_h_srt_store_id_83 { get; set; }
        public string puh_h_srt_how_received_83 { get; set; }
        public string puh_h_srt_store_id_84 { get; set; }
        public string puh_h_srt_how_received_84 { get; set; }
        public string puh_h_srt_store_id_85 { get; set; }
        public string puh_h_srt_how_received_85 { get; set; }
        public string puh_h_srt_store_id_86 { get; set; }
        public string puh_h_srt_how_received_86 { get; set; }
        public string puh_h_srt_store_id_87 { get; set; }
        public string puh_h_srt_how_received_87 { get; set; }
        public string puh_h_srt_store_id_88 { get; set; }
        public string puh_h_srt_how_received_88 { get; set; }
        public string puh_h_srt_store_id_89 { get; set; }
        public string puh_h_srt_how_received_89 { get; set; }
        public string puh_h_srt_store_id_90 { get; set; }
        public string puh_h_srt_how_received_90 { get; set; }
        public string puh_h_srt_store_id_91 { get; set; }
        public string puh_h_srt_how_received_91 { get; set; }
        public string puh_h_srt_store_id_92 { get; set; }
        public string puh_h_srt_how_received_92 { get; set; }
        public string puh_h_srt_store_id_93 { get; set; }
        public string puh_h_srt_how_received_93 { get; set; }
        public string puh_h_srt_store_id_94 { get; set; }
        public string puh_h_srt_how_received_94 { get; set; }
        public string puh_h_srt_store_id_95 { get; set; }
        public string puh_h_srt_how_received_95 { get; set; }
        public string puh_h_srt_store_id_96 { get; set; }
        public string puh_h_srt_how_received_96 { get; set; }
        public string puh_h_srt_store_id_97 { get; set; }
        public string puh_h_srt_how_received_97 { get; set; }
        public string puh_h_srt_store_id_98 { get; set; }
        public string puh_h_srt_how_received_98 { get; set; }
        public string puh_h_srt_store_id_99 { get; set; }
        public string puh_h_srt_how_received_99 { get; set; }
        /// <summary>
        /// Past 99 the suffixes have three digits, so any fixed-width assumption about these names
        /// breaks at this point. "puh_h_srt_store_id_9" is 20 characters, "puh_h_srt_store_id_99"
        /// is 21, and "puh_h_srt_store_id_100" is 22.
        /// </summary>
        public string puh_h_srt_store_id_100 { get; set; }
        public string puh_h_srt_how_received_100 { get; set; }
        public string puh_h_srt_store_id_101 { get; set; }
        public string puh_h_srt_how_received_101 { get; set; }
        public string puh_h_srt_store_id_102 { get; set; }
        public string puh_h_srt_how_received_102 { get; set; }
        public string puh_h_srt_store_id_103 { get; set; }
        public string puh_h_srt_how_received_103 { get; set; }
        public string puh_h_srt_store_id_104 { get; set; }
        public string puh_h_srt_how_received_104 { get; set; }
        public string puh_h_srt_store_id_105 { get; set; }
        public string puh_h_srt_how_received_105 { get; set; }
        public string puh_h_srt_store_id_106 { get; set; }
        public string puh_h_srt_how_received_106 { get; set; }
        public string puh_h_srt_store_id_107 { get; set; }
        public string puh_h_srt_how_received_107 { get; set; }
        public string puh_h_srt_store_id_108 { get; set; }
        public string puh_h_srt_how_received_108 { get; set; }
        public string puh_h_srt_store_id_109 { get; set; }
        public string puh_h_srt_how_received_109 { get; set; }
        public string puh_h_srt_store_id_110 { get; set; }
        public string puh_h_srt_how_received_110 { get; set; }
        public string puh_h_srt_store_id_111 { get; set; }
        public string puh_h_srt_how_received_111 { get; set; }
        public string puh_h_srt_store_id_112 { get; set; }
        public string puh_h_srt_how_received_112 { get; set; }
        public string puh_h_srt_store_id_113 { get; set; }
        public string puh_h_srt_how_received_113 { get; set; }
        public string puh_h_srt_store_id_114 { get; set; }
        public string puh_h_srt_how_received_114 { get; set; }
        public string puh_h_srt_store_id_115 { get; set; }
        public string puh_h_srt_how_received_115 { get; set; }
        public string puh_h_srt_store_id_116 { get; set; }
        public string puh_h_srt_how_received_116 { get; set; }
        public string puh_h_srt_store_id_117 { get; set; }
        public string puh_h_srt_how_received_117 { get; set; }
        public string puh_h_srt_store_id_118 { get; set; }
        public string puh_h_srt_how_received_118 { get; set; }
        public string puh_h_srt_store_id_119 { get; set; }
        public string puh_h_srt_how_received_119 { get; set; }
        public string puh_h_srt_store_id_120 { get; set; }
        public string puh_h_srt_how_received_120 { get; set; }
        public string puh_h_srt_store_id_121 { get; set; }
        public string puh_h_srt_how_received_121 { get; set; }
        public string puh_h_srt_store_id_122 { get; set; }
        public string puh_h_srt_how_received_122 { get; set; }
        public string puh_h_srt_store_id_123 { get; set; }
        public string puh_h_srt_how_received_123 { get; set; }
        public string puh_h_srt_store_id_124 { get; set; }
        public string puh_h_srt_how_received_124 { get; set; }
        public string puh_h_srt_store_id_125 { get; set; }
        public string puh_h_srt_how_received_125 { get; set; }
        public string puh_h_srt_store_id_126 { get; set; }
        public string puh_h_srt_how_received_126 { get; set; }
        public string puh_h_srt_store_id_127 { get; set; }
        public string puh_h_srt_how_received_127 { get; set; }
        public string puh_h_srt_store_id_128 { get; set; }
        public string puh_h_srt_how_received_128 { get; set; }
        public string puh_h_srt_store_id_129 { get; set; }
        public string puh_h_srt_how_received_129 { get; set; }
        public string puh_h_srt_store_id_130 { get; set; }
        public string puh_h_srt_how_received_130 { get; set; }
        public string puh_h_srt_store_id_131 { get; set; }
        public string puh_h_srt_how_received_131 { get; set; }
        public string puh_h_srt_store_id_132 { get; set; }
        public string puh_h_srt_how_received_132 { get; set; }
        public string puh_h_srt_store_id_133 { get; set; }
        public string puh_h_srt_how_received_133 { get; set; }
        public string puh_h_srt_store_id_134 { get; set; }
        public string puh_h_srt_how_received_134 { get; set; }
        public string puh_h_srt_store_id_135 { get; set; }
        public string puh_h_srt_how_received_135 { get; set; }
        public string puh_h_srt_store_id_136 { get; set; }
        public string puh_h_srt_how_received_136 { get; set; }
        public string puh_h_srt_store_id_137 { get; set; }
        public string puh_h_srt_how_received_137 { get; set; }
        public string puh_h_srt_store_id_138 { get; set; }
        public string puh_h_srt_how_received_138 { get; set; }
        public string puh_h_srt_store_id_139 { get; set; }
        public string puh_h_srt_how_received_139 { get; set; }
        public string puh_h_srt_store_id_140 { get; set; }
        public string puh_h_srt_how_received_140 { get; set; }
        public string puh_h_srt_store_id_141 { get; set; }
        public string puh_h_srt_how_received_141 { get; set; }
        public string puh_h_srt_store_id_142 { get; set; }
        public string puh_h_srt_how_received_142 { get; set; }
        public string puh_h_srt_store_id_143 { get; set; }
        public string puh_h_srt_how_received_143 { get; set; }
        public string puh_h_srt_store_id_144 { get; set; }
        public string puh_h_srt_how_received_144 { get; set; }
        public string puh_h_srt_store_id_145 { get; set; }
        public string puh_h_srt_how_received_145 { get; set; }
        public string puh_h_srt_store_id_146 { get; set; }
        public string puh_h_srt_how_received_146 { get; set; }
        public string puh_h_srt_store_id_147 { get; set; }
        public string puh_h_srt_how_received_147 { get; set; }
        public string puh_h_srt_store_id_148 { get; set; }
        public string puh_h_srt_how_received_148 { get; set; }
        public string puh_h_srt_store_id_149 { get; set; }
        public string puh_h_srt_how_received_149 { get; set; }
        /// <summary>
        /// The class records no count of slots in use. Code that needs the filled slots must scan
        /// all 250 and decide for itself what counts as empty: only null, or also empty or
        /// whitespace text.
        /// </summary>
        public string puh_h_srt_store_id_150 { get; set; }
        public string puh_h_srt_how_received_150 { get; set; }
        public string puh_h_srt_store_id_151 { get; set; }
        public string puh_h_srt_how_received_151 { get; set; }
        public string puh_h_srt_store_id_152 { get; set; }
        public string puh_h_srt_how_received_152 { get; set; }
        public string puh_h_srt_store_id_153 { get; set; }
        public string puh_h_srt_how_received_153 { get; set; }
        public string puh_h_srt_store_id_154 { get; set; }
        public string puh_h_srt_how_received_154 { get; set; }
        public string puh_h_srt_store_id_155 { get; set; }
        public string puh_h_srt_how_received_155 { get; set; }
        public string puh_h_srt_store_id_156 { get; set; }
        public string puh_h_srt_how_received_156 { get; set; }
        public string puh_h_srt_store_id_157 { get; set; }
        public string puh_h_srt_how_received_157 { get; set; }
        public string puh_h_srt_store_id_158 { get; set; }
        public string puh_h_srt_how_received_158 { get; set; }
        public string puh_h_srt_store_id_159 { get; set; }
        public string puh_h_srt_how_received_159 { get; set; }
        public string puh_h_srt_store_id_160 { get; set; }
        public string puh_h_srt_how_received_160 { get; set; }
        public string puh_h_srt_store_id_161 { get; set; }
        public string puh_h_srt_how_received_161 { get; set; }
        public string puh_h_srt_store_id_162 { get; set; }
        public string puh_h_srt_how_received_162 { get; set; }
        public string puh_h_srt_store_id_163 { get; set; }
        public string puh_h_srt_how_received_163 { get; set; }
        public string puh_h_srt_store_id_164 { get; set; }
        public string puh_h_srt_how_received_164 { get; set; }
        public string puh_h_srt_store_id_165 { get; set; }
        public string puh_h_srt_how_received_165 { get; set; }
        public string puh_h_srt_store_id_166 { get; set; }
        public string puh_h_srt_how_received_166 { get; set; }
        public string puh_h_srt_store_id_167 { get; set; }
        public string puh_h_srt_how_received_167 { get; set; }
        public string puh_h_srt_store_id_168 { get; set; }
        public string puh_h_srt_how_received_168 { get; set; }
        public string puh_h_srt_store_id_169 { get; set; }
        public string puh_h_srt_how_received_169 { get; set; }
        public string puh_h_srt_store_id_170 { get; set; }
        public string puh_h_srt_how_received_170 { get; set; }
        public string puh_h_srt_store_id_171 { get; set; }
        public string puh_h_srt_how_received_171 { get; set; }
        public string puh_h_srt_store_id_172 { get; set; }
        public string puh_h_srt_how_received_172 { get; set; }
        public string puh_h_srt_store_id_173 { get; set; }
        public string puh_h_srt_how_received_173 { get; set; }
        public string puh_h_srt_store_id_174 { get; set; }
        public string puh_h_srt_how_received_174 { get; set; }
        public string puh_h_srt_store_id_175 { get; set; }
        public string puh_h_srt_how_received_175 { get; set; }
        public string puh_h_srt_store_id_176 { get; set; }
        public string puh_h_srt_how_received_176 { get; set; }
        public string puh_h_srt_store_id_177 { get; set; }
        public string puh_h_srt_how_received_177 { get; set; }
        public string puh_h_srt_store_id_178 { get; set; }
        public string puh_h_srt_how_received_178 { get; set; }
        public string puh_h_srt_store_id_179 { get; set; }
        public string puh_h_srt_how_received_179 { get; set; }
        public string puh_h_srt_store_id_180 { get; set; }
        public string puh_h_srt_how_received_180 { get; set; }
        public string puh_h_srt_store_id_181 { get; set; }
        public string puh_h_srt_how_received_181 { get; set; }
        public string puh_h_srt_store_id_182 { get; set; }
        public string puh_h_srt_how_received_182 { get; set; }
        public string puh_h_srt_store_id_183 { get; set; }
        public string puh_h_srt_how_received_183 { get; set; }
        public string puh_h_srt_store_id_184 { get; set; }
        public string puh_h_srt_how_received_184 { get; set; }
        public string puh_h_srt_store_id_185 { get; set; }
        public string puh_h_srt_how_received_185 { get; set; }
        public string puh_h_srt_store_id_186 { get; set; }
        public string puh_h_srt_how_received_186 { get; set; }
        public string puh_h_srt_store_id_187 { get; set; }
        public string puh_h_srt_how_received_187 { get; set; }
        public string puh_h_srt_store_id_188 { get; set; }
        public string puh_h_srt_how_received_188 { get; set; }
        public string puh_h_srt_store_id_189 { get; set; }
        public string puh_h_srt_how_received_189 { get; set; }
        public string puh_h_srt_store_id_190 { get; set; }
        public string puh_h_srt_how_received_190 { get; set; }
        public string puh_h_srt_store_id_191 { get; set; }
        public string puh_h_srt_how_received_191 { get; set; }
        public string puh_h_srt_store_id_192 { get; set; }
        public string puh_h_srt_how_received_192 { get; set; }
        public string puh_h_srt_store_id_193 { get; set; }
        public string puh_h_srt_how_received_193 { get; set; }
        public string puh_h_srt_store_id_194 { get; set; }
        public string puh_h_srt_how_received_194 { get; set; }
        public string puh_h_srt_store_id_195 { get; set; }
        public string puh_h_srt_how_received_195 { get; set; }
        public string puh_h_srt_store_id_196 { get; set; }
        public string puh_h_srt_how_received_196 { get; set; }
        public string puh_h_srt_store_id_197 { get; set; }
        public string puh_h_srt_how_received_197 { get; set; }
        public string puh_h_srt_store_id_198 { get; set; }
        public string puh_h_srt_how_received_198 { get; set; }
        public string puh_h_srt_store_id_199 { get; set; }
        public string puh_h_srt_how_received_199 { get; set; }
        /// <summary>
        /// Every slot can be set on its own, so filled slots need not be contiguous. Slot 3 can
        /// hold a value while slots 1 and 2 are null, which means a scan that stops at the first
        /// empty slot can miss later ones.
        /// </summary>
        public string puh_h_srt_store_id_200 { get; set; }
        public string puh_h_srt_how_received_200 { get; set; }
        public string puh_h_srt_store_id_201 { get; set; }
        public string puh_h_srt_how_received_201 { get; set; }
        public string puh_h_srt_store_id_202 { get; set; }
        public string puh_h_srt_how_received_202 { get; set; }
        public string puh_h_srt_store_id_203 { get; set; }
        public string puh_h_srt_how_received_203 { get; set; }
        public string puh_h_srt_store_id_204 { get; set; }
        public string puh_h_srt_how_received_204 { get; set; }
        public string puh_h_srt_store_id_205 { get; set; }
        public string puh_h_srt_how_received_205 { get; set; }
        public string puh_h_srt_store_id_206 { get; set; }
        public string puh_h_srt_how_received_206 { get; set; }
        public string puh_h_srt_store_id_207 { get; set; }
        public string puh_h_srt_how_received_207 { get; set; }
        public string puh_h_srt_store_id_208 { get; set; }
        public string puh_h_srt_how_received_208 { get; set; }
        public string puh_h_srt_store_id_209 { get; set; }
        public string puh_h_srt_how_received_209 { get; set; }
        public string puh_h_srt_store_id_210 { get; set; }
        public string puh_h_srt_how_received_210 { get; set; }
        public string puh_h_srt_store_id_211 { get; set; }
        public string puh_h_srt_how_received_211 { get; set; }
        public string puh_h_srt_store_id_212 { get; set; }
        public string puh_h_srt_how_received_212 { get; set; }
        public string puh_h_srt_store_id_213 { get; set; }
        public string puh_h_srt_how_received_213 { get; set; }
        public string puh_h_srt_store_id_214 { get; set; }
        public string puh_h_srt_how_received_214 { get; set; }
        public string puh_h_srt_store_id_215 { get; set; }
        public string puh_h_srt_how_received_215 { get; set; }
        public string puh_h_srt_store_id_216 { get; set; }
        public string puh_h_srt_how_received_216 { get; set; }
        public string puh_h_srt_store_id_217 { get; set; }
        public string puh_h_srt_how_received_217 { get; set; }
        public string puh_h_srt_store_id_218 { get; set; }
        public string puh_h_srt_how_received_218 { get; set; }
        public string puh_h_srt_store_id_219 { get; set; }
        public string puh_h_srt_how_received_219 { get; set; }
        public string puh_h_srt_store_id_220 { get; set; }
        public string puh_h_srt_how_received_220 { get; set; }
        public string puh_h_srt_store_id_221 { get; set; }
        public string puh_h_srt_how_received_221 { get; set; }
        public string puh_h_srt_store_id_222 { get; set; }
        public string puh_h_srt_how_received_222 { get; set; }
        public string puh_h_srt_store_id_223 { get; set; }
        public string puh_h_srt_how_received_223 { get; set; }
        public string puh_h_srt_store_id_224 { get; set; }
        public string puh_h_srt_how_received_224 { get; set; }
        public string puh_h_srt_store_id_225 { get; set; }
        public string puh_h_srt_how_received_225 { get; set; }
        public string puh_h_srt_store_id_226 { get; set; }
        public string puh_h_srt_how_received_226 { get; set; }
        public string puh_h_srt_store_id_227 { get; set; }
        public string puh_h_srt_how_received_227 { get; set; }
        public string puh_h_srt_store_id_228 { get; set; }
        public string puh_h_srt_how_received_228 { get; set; }
        public string puh_h_srt_store_id_229 { get; set; }
        public string puh_h_srt_how_received_229 { get; set; }
        public string puh_h_srt_store_id_230 { get; set; }
        public string puh_h_srt_how_received_230 { get; set; }
        public string puh_h_srt_store_id_231 { get; set; }
        public string puh_h_srt_how_received_231 { get; set; }
        public string puh_h_srt_store_id_232 { get; set; }
        public string puh_h_srt_how_received_232 { get; set; }
        public string puh_h_srt_store_id_233 { get; set; }
        public string puh_h_srt_how_received_233 { get; set; }
        public string puh_h_srt_store_id_234 { get; set; }
        public string puh_h_srt_how_received_234 { get; set; }
        public string puh_h_srt_store_id_235 { get; set; }
        public string puh_h_srt_how_received_235 { get; set; }
        public string puh_h_srt_store_id_236 { get; set; }
        public string puh_h_srt_how_received_236 { get; set; }
        public string puh_h_srt_store_id_237 { get; set; }
        public string puh_h_srt_how_received_237 { get; set; }
        public string puh_h_srt_store_id_238 { get; set; }
        public string puh_h_srt_how_received_238 { get; set; }
        public string puh_h_srt_store_id_239 { get; set; }
        public string puh_h_srt_how_received_239 { get; set; }
        public string puh_h_srt_store_id_240 { get; set; }
        public string puh_h_srt_how_received_240 { get; set; }
        public string puh_h_srt_store_id_241 { get; set; }
        public string puh_h_srt_how_received_241 { get; set; }
        public string puh_h_srt_store_id_242 { get; set; }
        public string puh_h_srt_how_received_242 { get; set; }
        public string puh_h_srt_store_id_243 { get; set; }
        public string puh_h_srt_how_received_243 { get; set; }
        public string puh_h_srt_store_id_244 { get; set; }
        public string puh_h_srt_how_received_244 { get; set; }
        public string puh_h_srt_store_id_245 { get; set; }
        public string puh_h_srt_how_received_245 { get; set; }
        public string puh_h_srt_store_id_246 { get; set; }
        public string puh_h_srt_how_received_246 { get; set; }
        public string puh_h_srt_store_id_247 { get; set; }
        public string puh_h_srt_how_received_247 { get; set; }
        public string puh_h_srt_store_id_248 { get; set; }
        public string puh_h_srt_how_received_248 { get; set; }
        public string puh_h_srt_store_id_249 { get; set; }
        public string puh_h_srt_how_received_249 { get; set; }
        /// <summary>
        /// Slot 250 is the last, and there is no overflow property. A source with more than 250
        /// store entries cannot be held in full by this class, and code that assigns by computed
        /// name will find no property for suffix 251.
        /// </summary>
        public string puh_h_srt_store_id_250 { get; set; }
        public string puh_h_srt_how_received_250 { get; set; }
        /// <summary>
        /// The name is plural, but the property is a single string. The class holds the text as
        /// assigned and does no splitting or checking of its contents.
        /// </summary>
        public string puh_h_user_codes { get; set; }
        /// <summary>
        /// This flag, puh_h_date_transmitted and puh_h_ok_to_transmit_flag are three separate
        /// properties that the class never checks against each other. They can disagree, for
        /// example a transmitted date with a flag that is null.
        /// </summary>
        public string puh_h_transmitted_flag { get; set; }
        /// <summary>
        /// Totals are decimal?, so 0.1m + 0.2m is exactly 0.3m with no binary floating-point error.
        /// The class does not recompute any total from other fields, so a total keeps whatever was
        /// assigned even after related properties change.
        /// </summary>
        public decimal? puh_h_total_cost_dollars { get; set; }
        /// <summary>
        /// Adding nullable totals gives null if any operand is null: 100.00m + null is null, not
        /// 100.00m. A sum of cost, freight and other charges therefore needs ?? 0m or
        /// GetValueOrDefault() on each operand wherever a missing value should count as zero.
        /// </summary>
        public decimal? puh_h_total_freight { get; set; }
        public decimal? puh_h_total_other_charges { get; set; }
        public decimal? puh_h_total_weight { get; set; }
        public decimal? puh_h_total_stocking_units { get; set; }
        public string puh_h_rrp_update_flag { get; set; }
        public string puh_h_alt_po_number { get; set; }
        public string puh_h_kooymans_transfer_status { get; set; }
        public string puh_h_relay_type_flag { get; set; }
        /// <summary>
        /// This is a separate string from puh_h_terms above, and nothing in the class keeps the two
        /// in step.
        /// </summary>
        public string puh_h_terms_code { get; set; }
        public string puh_h_adder_type { get; set; }
        public string puh_h_affiliate { get; set; }
        public string puh_h_event_relay { get; set; }
        /// <summary>
        /// This is a string, while puh_h_oc_ship_window_num below is int?, so comparing them needs
        /// a conversion. int.Parse("07") gives 7, so the two match only after parsing. Text that is
        /// not a number makes int.Parse throw FormatException, whereas int.TryParse returns false
        /// instead.
        /// </summary>
        public string puh_h_ship_window_number { get; set; }
        public string puh_h_central_rcvng_po_flag { get; set; }
        public string puh_h_user_who_did_t2f { get; set; }
        /// <summary>
        /// This is linked by name with puh_h_user_who_did_t2f above. Setting one does not set the
        /// other, so callers must assign both together to keep them matching.
        /// </summary>
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_date_changed_t2f { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_billing_due_date { get; set; }
        /// <summary>
        /// This is a string, so the text is kept exactly as assigned, including any leading zeros.
        /// The class does not combine it with puh_h_invoice_nbr_big or any other invoice property.
        /// </summary>
        public string puh_invoice_nbr_suffix { get; set; }
        public decimal? puh_h_total_core { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_date_transmitted { get; set; }
        public string puh_h_xmit_method { get; set; }
        public string puh_h_receipt_status { get; set; }
        /// <summary>
        /// Code that divides this by puh_h_total_stocking_units gets 0.25m from 30m / 120m and null
        /// if either side is null. A total of 0m with a non-null numerator throws
        /// DivideByZeroException, because decimal division does not return infinity, so the zero
        /// case needs its own guard.
        /// </summary>
        public decimal? puh_h_received_stocking_units { get; set; }
        /// <summary>
        /// This is an int? count held apart from the decimal? stocking-unit figures above. The
        /// class does not relate the two, so one can be set while the other is null.
        /// </summary>
        public int? puh_h_received_items { get; set; }
        public string puh_h_update_lead_time { get; set; }
        public string puh_h_ok_to_transmit_flag { get; set; }
        public string puh_h_order_creation_method { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_date_last_received { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_oc_cur_date { get; set; }
        /// <summary>
        /// The time is an int? kept apart from the date above. The class does not define how the
        /// integer maps to a time of day or combine it with puh_h_oc_cur_date, so code joining them
        /// must know the encoding used by whatever fills it, and either half may be null while the
        /// other is set.
        /// </summary>
        public int? puh_h_oc_cur_time { get; set; }
        /// <summary>
        /// This count is independent of puh_h_last_detail_line, and nothing in the class keeps the
        /// two consistent.
        /// </summary>
        public int? puh_h_oc_num_lines { get; set; }
        public string puh_h_oc_po_type { get; set; }
        public int? puh_h_oc_promo_num { get; set; }
        /// <summary>
        /// As with the ship window, this is an int? while puh_h_event_relay above is a string, so
        /// comparing the two needs parsing or formatting first.
        /// </summary>
        public int? puh_h_oc_relay_num { get; set; }
        public int? puh_h_oc_ship_window_num { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_date_start_receipt { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_cancel_date { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_first_release_date { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_second_release_date { get; set; }
        /// <summary>
        /// puh_h_ship_date_when near the end of the class is a string, not a date, and the class
        /// draws no link between it and this property.
        /// </summary>
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_ship_date { get; set; }
        /// <summary>
        /// The factor is decimal?, while its base and unit, the next two properties, are strings.
        /// The class does no computation with the three, so how they combine is left to the code
        /// that reads them, and a null factor alongside set base and unit text can be represented.
        /// </summary>
        public decimal? puh_h_freight_factor { get; set; }
        public string puh_h_freight_factor_base { get; set; }
        public string puh_h_freight_factor_um { get; set; }
        public string puh_h_header_discount_code { get; set; }
        public decimal? puh_h_total_cubes { get; set; }
        public decimal? puh_h_total_vendors_uom { get; set; }
        public string puh_h_sybefen_po_number { get; set; }
        public string puh_h_member_number { get; set; }
        public string puh_h_dc_store { get; set; }
        public string puh_h_billing_store { get; set; }
        public string puh_h_line_discount_code { get; set; }
        public string puh_h_invoice_nbr_big { get; set; }
        /// <summary>
        /// This is a second cost total beside puh_h_total_cost_dollars, and one of the five members
        /// without the h in its prefix. The class stores both totals without comparing them, so
        /// they may differ.
        /// </summary>
        public decimal? puh_edi_tot_cost_dollars_invc { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_edi_invoice_date { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_edi_invoice_due_date { get; set; }
        public string puh_h_create_reg_ap_voucher { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_atw_invoice_due_date { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_atw_invoice_disc_date { get; set; }
        /// <summary>
        /// The two locked-flag strings sit beside the due and discount dates, but the class
        /// enforces no locking. The date setters work whatever these flags hold.
        /// </summary>
        public string puh_h_atw_est_pmt_dt_locked_fg { get; set; }
        public string puh_h_atw_est_dsc_dt_locked_fg { get; set; }
        public decimal? puh_h_base_freight { get; set; }
        public string puh_h_shipment_tracking_number { get; set; }
        public decimal? puh_h_ttl_spcl_fee { get; set; }
        public string puh_h_first_posted_sf_type { get; set; }
        public string puh_h_first_posted_sf_desc { get; set; }
        public string puh_h_completely_allocate_flag { get; set; }
        /// <summary>
        /// Like the other flags, this is free text with no link to the receipt properties above.
        /// The class does not set it when any of them change.
        /// </summary>
        public string puh_h_split_rec_done_flag { get; set; }
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_h_invoice_disc_date { get; set; }
        public string puh_h_itr_passoff_flag { get; set; }
        /// <summary>
        /// Nothing in the class applies this override to any other property. It is stored as plain
        /// text and has effect only where other code reads it.
        /// </summary>
        public string puh_h_landing_method_override { get; set; }
        public string puh_h_national_central_code { get; set; }
        public string puh_h_ship_date_when { get; set; }
        /// <summary>
        /// This is not updated automatically when other properties are set, because the
        /// auto-properties have no setter logic. It holds only what was last assigned, and like
        /// puh_po_number it lacks the h in its prefix.
        /// </summary>
        public AlveTro.Models.EpicorCompass.NullableDateTime puh_db_update_datetime { get; set; }
    }
}
