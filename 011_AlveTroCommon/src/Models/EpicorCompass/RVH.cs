/*
 * Holds one record's worth of values as public read-write auto-properties, with no constructor,
 * methods, computed members or validation, so each value is exactly what a caller last assigned or
 * its initial default. Nothing in the class links one property to another: the numbered pairs 1
 * through 250, the _prev companions, the _o variants and the totals are all independent. Keeping
 * them consistent is the job of whatever code fills or reads the object. Non-nullable string
 * properties start as null, plain int properties start at 0, nullable numeric ones start at null,
 * and NullableDateTime properties start at that type's default value.
 */
using AlveTro.Models.EpicorCompass;

namespace  AlveTro.Common.Models.EpicorCompass;
/// <summary>
/// The class is public and not sealed, and it declares no constructor, so the compiler supplies a
/// public parameterless one. Instances are therefore built empty and filled through the property
/// setters or an object initializer. No setter checks its input, so any value, including an empty
/// or oversized string, is stored as given.
/// </summary>
public class RVH
    {
        /// <summary>
        /// The null-forgiving initializer only silences the nullable-reference warning for a
        /// non-nullable string. At run time the value is still null until something assigns it, so
        /// code reading a new or partly filled instance must not call string members on it without
        /// a null check. The same applies to every string property below that ends in = null!.
        /// </summary>
        public string rvh_po_number { get; set; } = null!;
        /// <summary>
        /// NullableDateTime is not a framework type, and its behaviour is defined outside this
        /// class. This class only stores and returns it, with no conversion or range check. It
        /// resolves either from the enclosing namespace chain or from the namespace imported by the
        /// using directive.
        /// </summary>
        public NullableDateTime rvh_h_creation_date_key { get; set; }
        /// <summary>
        /// A plain int cannot hold null. An instance that was never given this value reads 0, which
        /// looks the same as a value explicitly set to 0.
        /// </summary>
        public int rvh_po_number_seq { get; set; }
        public int rvh_line_number { get; set; }
        /// <summary>
        /// This is the first of several string properties that no member of the class reads. Any
        /// format or length rule for such values has to be enforced by the code that sets them.
        /// </summary>
        public string rvh_vendor_code { get; set; } = null!;
        public string rvh_vkey_po_number { get; set; } = null!;
        public string rvh_h_creation_store_id { get; set; } = null!;
        /// <summary>
        /// This date is stored separately from the key date above and from the creation time
        /// further down. No member keeps them in step or combines them, so changing one leaves the
        /// others as they were.
        /// </summary>
        public NullableDateTime rvh_h_creation_date { get; set; }
        public NullableDateTime rvh_h_date_expected { get; set; }
        public NullableDateTime rvh_h_date_closed { get; set; }
        public string rvh_h_terms { get; set; } = null!;
        public string rvh_h_ship_via { get; set; } = null!;
        public string rvh_h_fob_point { get; set; } = null!;
        public string rvh_h_special_order_ref_num { get; set; } = null!;
        public string rvh_h_buyers_initials { get; set; } = null!;
        /// <summary>
        /// The nullable int lets an unset value read as null rather than 0, unlike the plain int
        /// sequence and line number above. Code comparing or adding it must handle null first, for
        /// example with ?? or HasValue.
        /// </summary>
        public int? rvh_h_last_detail_line { get; set; }
        /// <summary>
        /// Status and order type are free strings, not enums. Any value can be stored, and
        /// comparing them is case-sensitive by default in C# unless the caller picks a different
        /// comparison.
        /// </summary>
        public string rvh_h_status_code { get; set; } = null!;
        public string rvh_h_order_type { get; set; } = null!;
        public string rvh_h_backorder_flag { get; set; } = null!;
        /// <summary>
        /// The store-id and how-received properties form 250 numbered pairs, written out one by
        /// one, and nothing but the shared number ties store_id_n to how_received_n. There is no
        /// array or indexer, so code that walks the pairs must list each property or use
        /// reflection. Adding a pair, or removing one, means editing two properties by hand here
        /// and in every place that lists them.
        /// </summary>
        public string rvh_h_srt_store_id_1 { get; set; } = null!;
        /// <summary>
        /// This is the partner of store_id_1 by number only. Setting one member of a pair never
        /// sets, clears or checks the other, so a pair can hold a store id with a null how-received
        /// value or the reverse.
        /// </summary>
        public string rvh_h_srt_how_received_1 { get; set; } = null!;
        public string rvh_h_srt_store_id_2 { get; set; } = null!;
        public string rvh_h_srt_how_received_2 { get; set; } = null!;
        public string rvh_h_srt_store_id_3 { get; set; } = null!;
        public string rvh_h_srt_how_received_3 { get; set; } = null!;
        public string rvh_h_srt_store_id_4 { get; set; } = null!;
        public string rvh_h_srt_how_received_4 { get; set; } = null!;
        public string rvh_h_srt_store_id_5 { get; set; } = null!;
        public string rvh_h_srt_how_received_5 { get; set; } = null!;
        public string rvh_h_srt_store_id_6 { get; set; } = null!;
        public string rvh_h_srt_how_received_6 { get; set; } = null!;
        public string rvh_h_srt_store_id_7 { get; set; } = null!;
        public string rvh_h_srt_how_received_7 { get; set; } = null!;
        public string rvh_h_srt_store_id_8 { get; set; } = null!;
        public string rvh_h_srt_how_received_8 { get; set; } = null!;
        public string rvh_h_srt_store_id_9 { get; set; } = null!;
        public string rvh_h_srt_how_received_9 { get; set; } = null!;
        /// <summary>
        /// Pair 10 behaves like every other pair. Each slot is independent, and nothing requires
        /// the slots to be filled in order, so a filled slot can follow an empty one.
        /// </summary>
        public string rvh_h_srt_store_id_10 { get; set; } = null!;
        public string rvh_h_srt_how_received_10 { get; set; } = null!;
        public string rvh_h_srt_store_id_11 { get; set; } = null!;
        public string rvh_h_srt_how_received_11 { get; set; } = null!;
        public string rvh_h_srt_store_id_12 { get; set; } = null!;
        public string rvh_h_srt_how_received_12 { get; set; } = null!;
        public string rvh_h_srt_store_id_13 { get; set; } = null!;
        public string rvh_h_srt_how_received_13 { get; set; } = null!;
        public string rvh_h_srt_store_id_14 { get; set; } = null!;
        public string rvh_h_srt_how_received_14 { get; set; } = null!;
        public string rvh_h_srt_store_id_15 { get; set; } = null!;
        public string rvh_h_srt_how_received_15 { get; set; } = null!;
        public string rvh_h_srt_store_id_16 { get; set; } = null!;
        public string rvh_h_srt_how_received_16 { get; set; } = null!;
        public string rvh_h_srt_store_id_17 { get; set; } = null!;
        public string rvh_h_srt_how_received_17 { get; set; } = null!;
        public string rvh_h_srt_store_id_18 { get; set; } = null!;
        public string rvh_h_srt_how_received_18 { get; set; } = null!;
        public string rvh_h_srt_store_id_19 { get; set; } = null!;
        public string rvh_h_srt_how_received_19 { get; set; } = null!;
        public string rvh_h_srt_store_id_20 { get; set; } = null!;
        public string rvh_h_srt_how_received_20 { get; set; } = null!;
        public string rvh_h_srt_store_id_21 { get; set; } = null!;
        public string rvh_h_srt_how_received_21 { get; set; } = null!;
        public string rvh_h_srt_store_id_22 { get; set; } = null!;
        public string rvh_h_srt_how_received_22 { get; set; } = null!;
        public string rvh_h_srt_store_id_23 { get; set; } = null!;
        public string rvh_h_srt_how_received_23 { get; set; } = null!;
        public string rvh_h_srt_store_id_24 { get; set; } = null!;
        public string rvh_h_srt_how_received_24 { get; set; } = null!;
        public string rvh_h_srt_store_id_25 { get; set; } = null!;
        public string rvh_h_srt_how_received_25 { get; set; } = null!;
        public string rvh_h_srt_store_id_26 { get; set; } = null!;
        public string rvh_h_srt_how_received_26 { get; set; } = null!;
        public string rvh_h_srt_store_id_27 { get; set; } = null!;
        public string rvh_h_srt_how_received_27 { get; set; } = null!;
        public string rvh_h_srt_store_id_28 { get; set; } = null!;
        public string rvh_h_srt_how_received_28 { get; set; } = null!;
        public string rvh_h_srt_store_id_29 { get; set; } = null!;
        public string rvh_h_srt_how_received_29 { get; set; } = null!;
        public string rvh_h_srt_store_id_30 { get; set; } = null!;
        public string rvh_h_srt_how_received_30 { get; set; } = null!;
        public string rvh_h_srt_store_id_31 { get; set; } = null!;
        public string rvh_h_srt_how_received_31 { get; set; } = null!;
        public string rvh_h_srt_store_id_32 { get; set; } = null!;
        public string rvh_h_srt_how_received_32 { get; set; } = null!;
        public string rvh_h_srt_store_id_33 { get; set; } = null!;
        public string rvh_h_srt_how_received_33 { get; set; } = null!;
        public string rvh_h_srt_store_id_34 { get; set; } = null!;
        public string rvh_h_srt_how_received_34 { get; set; } = null!;
        public string rvh_h_srt_store_id_35 { get; set; } = null!;
        public string rvh_h_srt_how_received_35 { get; set; } = null!;
        public string rvh_h_srt_store_id_36 { get; set; } = null!;
        public string rvh_h_srt_how_received_36 { get; set; } = null!;
        public string rvh_h_srt_store_id_37 { get; set; } = null!;
        public string rvh_h_srt_how_received_37 { get; set; } = null!;
        /// <summary>
        /// From pair 38 onward the pattern is the same, with no grouping or cap beyond the fixed
        /// 250 slots. A caller that needs more entries than slots has no place to store them in
        /// this class.
        /// </summary>
        public string rvh_h_srt_store_id_38 { get; set; } = null!;
        public string rvh_h_srt_how_received_38 { get; set; } = null!;
        public string rvh_h_srt_store_id_39 { get; set; } = null!;
        public string rvh_h_srt_how_received_39 { get; set; } = null!;
        public string rvh_h_srt_store_id_40 { get; set; } = null!;
        public string rvh_h_srt_how_received_40 { get; set; } = null!;
        public string rvh_h_srt_store_id_41 { get; set; } = null!;
        public string rvh_h_srt_how_received_41 { get; set; } = null!;
        public string rvh_h_srt_store_id_42 { get; set; } = null!;
        public string rvh_h_srt_how_received_42 { get; set; } = null!;
        public string rvh_h_srt_store_id_43 { get; set; } = null!;
        public string rvh_h_srt_how_received_43 { get; set; } = null!;
        public string rvh_h_srt_store_id_44 { get; set; } = null!;
        public string rvh_h_srt_how_received_44 { get; set; } = null!;
        public string rvh_h_srt_store_id_45 { get; set; } = null!;
        public string rvh_h_srt_how_received_45 { get; set; } = null!;
        public string rvh_h_srt_store_id_46 { get; set; } = null!;
        public string rvh_h_srt_how_received_46 { get; set; } = null!;
        public string rvh_h_srt_store_id_47 { get; set; } = null!;
        public string rvh_h_srt_how_received_47 { get; set; } = null!;
        public string rvh_h_srt_store_id_48 { get; set; } = null!;
        public string rvh_h_srt_how_received_48 { get; set; } = null!;
        public string rvh_h_srt_store_id_49 { get; set; } = null!;
        public string rvh_h_srt_how_received_49 { get; set; } = null!;
        public string rvh_h_srt_store_id_50 { get; set; } = null!;
        public string rvh_h_srt_how_received_50 { get; set; } = null!;
        public string rvh_h_srt_store_id_51 { get; set; } = null!;
        public string rvh_h_srt_how_received_51 { get; set; } = null!;
        public string rvh_h_srt_store_id_52 { get; set; } = null!;
        public string rvh_h_srt_how_received_52 { get; set; } = null!;
        public string rvh_h_srt_store_id_53 { get; set; } = null!;
        public string rvh_h_srt_how_received_53 { get; set; } = null!;
        public string rvh_h_srt_store_id_54 { get; set; } = null!;
        public string rvh_h_srt_how_received_54 { get; set; } = null!;
        public string rvh_h_srt_store_id_55 { get; set; } = null!;
        public string rvh_h_srt_how_received_55 { get; set; } = null!;
        public string rvh_h_srt_store_id_56 { get; set; } = null!;
        public string rvh_h_srt_how_received_56 { get; set; } = null!;
        public string rvh_h_srt_store_id_57 { get; set; } = null!;
        public string rvh_h_srt_how_received_57 { get; set; } = null!;
        public string rvh_h_srt_store_id_58 { get; set; } = null!;
        public string rvh_h_srt_how_received_58 { get; set; } = null!;
        public string rvh_h_srt_store_id_59 { get; set; } = null!;
        public string rvh_h_srt_how_received_59 { get; set; } = null!;
        public string rvh_h_srt_store_id_60 { get; set; } = null!;
        public string rvh_h_srt_how_received_60 { get; set; } = null!;
        public string rvh_h_srt_store_id_61 { get; set; } = null!;
        public string rvh_h_srt_how_received_61 { get; set; } = null!;
        public string rvh_h_srt_store_id_62 { get; set; } = null!;
        public string rvh_h_srt_how_received_62 { get; set; } = null!;
        /// <summary>
        /// Pair 63 sits in the middle of the run. As for the other pairs, the property names carry
        /// no meaning the class checks, and only position in the name links the pair.
        /// </summary>
        public string rvh_h_srt_store_id_63 { get; set; } = null!;
        public string rvh_h_srt_how_received_63 { get; set; } = null!;
        public string rvh_h_srt_store_id_64 { get; set; } = null!;
        public string rvh_h_srt_how_received_64 { get; set; } = null!;
        public string rvh_h_srt_store_id_65 { get; set; } = null!;
        public string rvh_h_srt_how_received_65 { get; set; } = null!;
        public string rvh_h_srt_store_id_66 { get; set; } = null!;
        public string rvh_h_srt_how_received_66 { get; set; } = null!;
        public string rvh_h_srt_store_id_67 { get; set; } = null!;
        public string rvh_h_srt_how_received_67 { get; set; } = null!;
        public string rvh_h_srt_store_id_68 { get; set; } = null!;
        public string rvh_h_srt_how_received_68 { get; set; } = null!;
        public string rvh_h_srt_store_id_69 { get; set; } = null!;
        public string rvh_h_srt_how_received_69 { get; set; } = null!;
        public string rvh_h_srt_store_id_70 { get; set; } = null!;
        public string rvh_h_srt_how_received_70 { get; set; } = null!;
        public string rvh_h_srt_store_id_71 { get; set; } = null!;
        public string rvh_h_srt_how_received_71 { get; set; } = null!;
        public string rvh_h_srt_store_id_72 { get; set; } = null!;
        public string rvh_h_srt_how_received_72 { get; set; } = null!;
        public string rvh_h_srt_store_id_73 { get; set; } = null!;
        public string rvh_h_srt_how_received_73 { get; set; } = null!;
        public string rvh_h_srt_store_id_74 { get; set; } = null!;
        public string rvh_h_srt_how_received_74 { get; set; } = null!;
        public string rvh_h_srt_store_id_75 { get; set; } = null!;
        public string rvh_h_srt_how_received_75 { get; set; } = null!;
        public string rvh_h_srt_store_id_76 { get; set; } = null!;
        public string rvh_h_srt_how_received_76 { get; set; } = null!;
        public string rvh_h_srt_store_id_77 { get; set; } = null!;
        public string rvh_h_srt_how_received_77 { get; set; } = null!;
        public string rvh_h_srt_store_id_78 { get; set; } = null!;
        public string rvh_h_srt_how_received_78 { get; set; } = null!;
        public string rvh_h_srt_store_id_79 { get; set; } = null!;
        public string rvh_h_srt_how_received_79 { get; set; } = null!;
        public string rvh_h_srt_store_id_80 { get; set; } = null!;
        public string rvh_h_srt_how_received_80 { get; set; } = null!;
        public string rvh_h_srt_store_id_81 { get; set; } = null!;
        public string rvh_h_srt_how_received_81 { get; set; } = null!;
        public string rvh_h_srt_store_id_82 { get; set; } = null!;
        public string rvh_h_srt_how_received_82 { get; set; } = null!;
        public string rvh_h_srt_store_id_83 { get; set; } = null!;
        public string rvh_h_srt_how_received_83 { get; set; } = null!;
        public string rvh_h_srt_store_id_84 { get; set; } = null!;
        public string rvh_h_srt_how_received_84 { get; set; } = null!;
        public string rvh_h_srt_store_id_85 { get; set; } = null!;
        public string rvh_h_srt_how_received_85 { get; set; } = null!;
        public string rvh_h_srt_store_id_86 { get; set; } = null!;
        public string rvh_h_srt_how_received_86 { get; set; } = null!;
        public string rvh_h_srt_store_id_87 { get; set; } = null!;
        public string rvh_h_srt_how_received_87 { get; set; } = null!;
        public string rvh_h_srt_store_id_88 { get; set; } = null!;
        public string rvh_h_srt_how_received_88 { get; set; } = null!;
        public string rvh_h_srt_store_id_89 { get; set; } = null!;
        public string rvh_h_srt_how_received_89 { get; set; } = null!;
        public string rvh_h_srt_store_id_90 { get; set; } = null!;
        public string rvh_h_srt_how_received_90 { get; set; } = null!;
        public string rvh_h_srt_store_id_91 { get; set; } = null!;
        public string rvh_h_srt_how_received_91 { get; set; } = null!;
        public string rvh_h_srt_store_id_92 { get; set; } = null!;
        public string rvh_h_srt_how_received_92 { get; set; } = null!;
        public string rvh_h_srt_store_id_93 { get; set; } = null!;
        public string rvh_h_srt_how_received_93 { get; set; } = null!;
        public string rvh_h_srt_store_id_94 { get; set; } = null!;
        public string rvh_h_srt_how_received_94 { get; set; } = null!;
        public string rvh_h_srt_store_id_95 { get; set; } = null!;
        public string rvh_h_srt_how_received_95 { get; set; } = null!;
        public string rvh_h_srt_store_id_96 { get; set; } = null!;
        public string rvh_h_srt_how_received_96 { get; set; } = null!;
        public string rvh_h_srt_store_id_97 { get; set; } = null!;
        public string rvh_h_srt_how_received_97 { get; set; } = null!;
        public string rvh_h_srt_store_id_98 { get; set; } = null!;
        public string rvh_h_srt_how_received_98 { get; set; } = null!;
        public string rvh_h_srt_store_id_99 { get; set; } = null!;
        public string rvh_h_srt_how_received_99 { get; set; } = null!;
        /// <summary>
        /// Pair 100 has the same shape as pair 1. Code that builds property names by pattern, such
        /// as "rvh_h_srt_store_id_" plus a number, finds a match for every number from 1 to 250 and
        /// for no other.
        /// </summary>
        public string rvh_h_srt_store_id_100 { get; set; } = null!;
        public string rvh_h_srt_how_received_100 { get; set; } = null!;
        public string rvh_h_srt_store_id_101 { get; set; } = null!;
        public string rvh_h_srt_how_received_101 { get; set; } = null!;
        public string rvh_h_srt_store_id_102 { get; set; } = null!;
        public string rvh_h_srt_how_received_102 { get; set; } = null!;
        public string rvh_h_srt_store_id_103 { get; set; } = null!;
        public string rvh_h_srt_how_received_103 { get; set; } = null!;
        public string rvh_h_srt_store_id_104 { get; set; } = null!;
        public string rvh_h_srt_how_received_104 { get; set; } = null!;
        public string rvh_h_srt_store_id_105 { get; set; } = null!;
        public string rvh_h_srt_how_received_105 { get; set; } = null!;
        public string rvh_h_srt_store_id_106 { get; set; } = null!;
        public string rvh_h_srt_how_received_106 { get; set; } = null!;
        public string rvh_h_srt_store_id_107 { get; set; } = null!;
        public string rvh_h_srt_how_received_107 { get; set; } = null!;
        public string rvh_h_srt_store_id_108 { get; set; } = null!;
        public string rvh_h_srt_how_received_108 { get; set; } = null!;
        public string rvh_h_srt_store_id_109 { get; set; } = null!;
        public string rvh_h_srt_how_received_109 { get; set; } = null!;
        public string rvh_h_srt_store_id_110 { get; set; } = null!;
        public string rvh_h_srt_how_received_110 { get; set; } = null!;
        public string rvh_h_srt_store_id_111 { get; set; } = null!;
        public string rvh_h_srt_how_received_111 { get; set; } = null!;
        public string rvh_h_srt_store_id_112 { get; set; } = null!;
        public string rvh_h_srt_how_received_112 { get; set; } = null!;
        public string rvh_h_srt_store_id_113 { get; set; } = null!;
        public string rvh_h_srt_how_received_113 { get; set; } = null!;
        public string rvh_h_srt_store_id_114 { get; set; } = null!;
        public string rvh_h_srt_how_received_114 { get; set; } = null!;
        public string rvh_h_srt_store_id_115 { get; set; } = null!;
        public string rvh_h_srt_how_received_115 { get; set; } = null!;
        public string rvh_h_srt_store_id_116 { get; set; } = null!;
        public string rvh_h_srt_how_received_116 { get; set; } = null!;
        public string rvh_h_srt_store_id_117 { get; set; } = null!;
        public string rvh_h_srt_how_received_117 { get; set; } = null!;
        public string rvh_h_srt_store_id_118 { get; set; } = null!;
        public string rvh_h_srt_how_received_118 { get; set; } = null!;
        public string rvh_h_srt_store_id_119 { get; set; } = null!;
        public string rvh_h_srt_how_received_119 { get; set; } = null!;
        public string rvh_h_srt_store_id_120 { get; set; } = null!;
        public string rvh_h_srt_how_received_120 { get; set; } = null!;
        public string rvh_h_srt_store_id_121 { get; set; } = null!;
        public string rvh_h_srt_how_received_121 { get; set; } = null!;
        public string rvh_h_srt_store_id_122 { get; set; } = null!;
        public string rvh_h_srt_how_received_122 { get; set; } = null!;
        public string rvh_h_srt_store_id_123 { get; set; } = null!;
        public string rvh_h_srt_how_received_123 { get; set; } = null!;
        public string rvh_h_srt_store_id_124 { get; set; } = null!;
        public string rvh_h_srt_how_received_124 { get; set; } = null!;
        public string rvh_h_srt_store_id_125 { get; set; } = null!;
        public string rvh_h_srt_how_received_125 { get; set; } = null!;
        public string rvh_h_srt_store_id_126 { get; set; } = null!;
        public string rvh_h_srt_how_received_126 { get; set; } = null!;
        public string rvh_h_srt_store_id_127 { get; set; } = null!;
        public string rvh_h_srt_how_received_127 { get; set; } = null!;
        public string rvh_h_srt_store_id_128 { get; set; } = null!;
        public string rvh_h_srt_how_received_128 { get; set; } = null!;
        public string rvh_h_srt_store_id_129 { get; set; } = null!;
        public string rvh_h_srt_how_received_129 { get; set; } = null!;
        public string rvh_h_srt_store_id_130 { get; set; } = null!;
        public string rvh_h_srt_how_received_130 { get; set; } = null!;
        public string rvh_h_srt_store_id_131 { get; set; } = null!;
        public string rvh_h_srt_how_received_131 { get; set; } = null!;
        public string rvh_h_srt_store_id_132 { get; set; } = null!;
        public string rvh_h_srt_how_received_132 { get; set; } = null!;
        public string rvh_h_srt_store_id_133 { get; set; } = null!;
        public string rvh_h_srt_how_received_133 { get; set; } = null!;
        public string rvh_h_srt_store_id_134 { get; set; } = null!;
        public string rvh_h_srt_how_received_134 { get; set; } = null!;
        public string rvh_h_srt_store_id_135 { get; set; } = null!;
        public string rvh_h_srt_how_received_135 { get; set; } = null!;
        public string rvh_h_srt_store_id_136 { get; set; } = null!;
        public string rvh_h_srt_how_received_136 { get; set; } = null!;
        public string rvh_h_srt_store_id_137 { get; set; } = null!;
        public string rvh_h_srt_how_received_137 { get; set; } = null!;
        /// <summary>
        /// Pair 138 behaves like the others. Each string here starts as null from its initializer,
        /// so a reader that loops over all 250 slots meets null in every slot that was never set.
        /// </summary>
        public string rvh_h_srt_store_id_138 { get; set; } = null!;
        public string rvh_h_srt_how_received_138 { get; set; } = null!;
        public string rvh_h_srt_store_id_139 { get; set; } = null!;
        public string rvh_h_srt_how_received_139 { get; set; } = null!;
        public string rvh_h_srt_store_id_140 { get; set; } = null!;
        public string rvh_h_srt_how_received_140 { get; set; } = null!;
        public string rvh_h_srt_store_id_141 { get; set; } = null!;
        public string rvh_h_srt_how_received_141 { get; set; } = null!;
        public string rvh_h_srt_store_id_142 { get; set; } = null!;
        public string rvh_h_srt_how_received_142 { get; set; } = null!;
        public string rvh_h_srt_store_id_143 { get; set; } = null!;
        public string rvh_h_srt_how_received_143 { get; set; } = null!;
        public string rvh_h_srt_store_id_144 { get; set; } = null!;
        public string rvh_h_srt_how_received_144 { get; set; } = null!;
        public string rvh_h_srt_store_id_145 { get; set; } = null!;
        public string rvh_h_srt_how_received_145 { get; set; } = null!;
        public string rvh_h_srt_store_id_146 { get; set; } = null!;
        public string rvh_h_srt_how_received_146 { get; set; } = null!;
        public string rvh_h_srt_store_id_147 { get; set; } = null!;
        public string rvh_h_srt_how_received_147 { get; set; } = null!;
        public string rvh_h_srt_store_id_148 { get; set; } = null!;
        public string rvh_h_srt_how_received_148 { get; set; } = null!;
        public string rvh_h_srt_store_id_149 { get; set; } = null!;
        public string rvh_h_srt_how_received_149 { get; set; } = null!;
        public string rvh_h_srt_store_id_150 { get; set; } = null!;
        public string rvh_h_srt_how_received_150 { get; set; } = null!;
        public string rvh_h_srt_store_id_151 { get; set; } = null!;
        public string rvh_h_srt_how_received_151 { get; set; } = null!;
        public string rvh_h_srt_store_id_152 { get; set; } = null!;
        public string rvh_h_srt_how_received_152 { get; set; } = null!;
        public string rvh_h_srt_store_id_153 { get; set; } = null!;
        public string rvh_h_srt_how_received_153 { get; set; } = null!;
        public string rvh_h_srt_store_id_154 { get; set; } = null!;
        public string rvh_h_srt_how_received_154 { get; set; } = null!;
        public string rvh_h_srt_store_id_155 { get; set; } = null!;
        public string rvh_h_srt_how_received_155 { get; set; } = null!;
        public string rvh_h_srt_store_id_156 { get; set; } = null!;
        public string rvh_h_srt_how_received_156 { get; set; } = null!;
        public string rvh_h_srt_store_id_157 { get; set; } = null!;
        public string rvh_h_srt_how_received_157 { get; set; } = null!;
        public string rvh_h_srt_store_id_158 { get; set; } = null!;
        public string rvh_h_srt_how_received_158 { get; set; } = null!;
        public string rvh_h_srt_store_id_159 { get; set; } = null!;
        public string rvh_h_srt_how_received_159 { get; set; } = null!;
        public string rvh_h_srt_store_id_160 { get; set; } = null!;
        public string rvh_h_srt_how_received_160 { get; set; } = null!;
        public string rvh_h_srt_store_id_161 { get; set; } = null!;
        public string rvh_h_srt_how_received_161 { get; set; } = null!;
        public string rvh_h_srt_store_id_162 { get; set; } = null!;
        public string rvh_h_srt_how_received_162 { get; set; } = null!;
        public string rvh_h_srt_store_id_163 { get; set; } = null!;
        public string rvh_h_srt_how_received_163 { get; set; } = null!;
        public string rvh_h_srt_store_id_164 { get; set; } = null!;
        public string rvh_h_srt_how_received_164 { get; set; } = null!;
        public string rvh_h_srt_store_id_165 { get; set; } = null!;
        public string rvh_h_srt_how_received_165 { get; set; } = null!;
        public string rvh_h_srt_store_id_166 { get; set; } = null!;
        public string rvh_h_srt_how_received_166 { get; set; } = null!;
        public string rvh_h_srt_store_id_167 { get; set; } = null!;
        public string rvh_h_srt_how_received_167 { get; set; } = null!;
        public string rvh_h_srt_store_id_168 { get; set; } = null!;
        public string rvh_h_srt_how_received_168 { get; set; } = null!;
        public string rvh_h_srt_store_id_169 { get; set; } = null!;
        public string rvh_h_srt_how_received_169 { get; set; } = null!;
        public string rvh_h_srt_store_id_170 { get; set; } = null!;
        public string rvh_h_srt_how_received_170 { get; set; } = null!;
        public string rvh_h_srt_store_id_171 { get; set; } = null!;
        public string rvh_h_srt_how_received_171 { get; set; } = null!;
        public string rvh_h_srt_store_id_172 { get; set; } = null!;
        public string rvh_h_srt_how_received_172 { get; set; } = null!;
        public string rvh_h_srt_store_id_173 { get; set; } = null!;
        public string rvh_h_srt_how_received_173 { get; set; } = null!;
        public string rvh_h_srt_store_id_174 { get; set; } = null!;
        public string rvh_h_srt_how_received_174 { get; set; } = null!;
        public string rvh_h_srt_store_id_175 { get; set; } = null!;
        public string rvh_h_srt_how_received_175 { get; set; } = null!;
        public string rvh_h_srt_store_id_176 { get; set; } = null!;
        public string rvh_h_srt_how_received_176 { get; set; } = null!;
        public string rvh_h_srt_store_id_177 { get; set; } = null!;
        public string rvh_h_srt_how_received_177 { get; set; } = null!;
        public string rvh_h_srt_store_id_178 { get; set; } = null!;
        public string rvh_h_srt_how_received_178 { get; set; } = null!;
        public string rvh_h_srt_store_id_179 { get; set; } = null!;
        public string rvh_h_srt_how_received_179 { get; set; } = null!;
        public string rvh_h_srt_store_id_180 { get; set; } = null!;
        public string rvh_h_srt_how_received_180 { get; set; } = null!;
        public string rvh_h_srt_store_id_181 { get; set; } = null!;
        public string rvh_h_srt_how_received_181 { get; set; } = null!;
        public string rvh_h_srt_store_id_182 { get; set; } = null!;
        public string rvh_h_srt_how_received_182 { get; set; } = null!;
        public string rvh_h_srt_store_id_183 { get; set; } = null!;
        public string rvh_h_srt_how_received_183 { get; set; } = null!;
        public string rvh_h_srt_store_id_184 { get; set; } = null!;
        public string rvh_h_srt_how_received_184 { get; set; } = null!;
        public string rvh_h_srt_store_id_185 { get; set; } = null!;
        public string rvh_h_srt_how_received_185 { get; set; } = null!;
        public string rvh_h_srt_store_id_186 { get; set; } = null!;
        public string rvh_h_srt_how_received_186 { get; set; } = null!;
        public string rvh_h_srt_store_id_187 { get; set; } = null!;
        public string rvh_h_srt_how_received_187 { get; set; } = null!;
        public string rvh_h_srt_store_id_188 { get; set; } = null!;
        public string rvh_h_srt_how_received_188 { get; set; } = null!;
        public string rvh_h_srt_store_id_189 { get; set; } = null!;
        public string rvh_h_srt_how_received_189 { get; set; } = null!;
        public string rvh_h_srt_store_id_190 { get; set; } = null!;
        public string rvh_h_srt_how_received_190 { get; set; } = null!;
        public string rvh_h_srt_store_id_191 { get; set; } = null!;
        public string rvh_h_srt_how_received_191 { get; set; } = null!;
        public string rvh_h_srt_store_id_192 { get; set; } = null!;
        public string rvh_h_srt_how_received_192 { get; set; } = null!;
        public string rvh_h_srt_store_id_193 { get; set; } = null!;
        public string rvh_h_srt_how_received_193 { get; set; } = null!;
        public string rvh_h_srt_store_id_194 { get; set; } = null!;
        public string rvh_h_srt_how_received_194 { get; set; } = null!;
        public string rvh_h_srt_store_id_195 { get; set; } = null!;
        public string rvh_h_srt_how_received_195 { get; set; } = null!;
        public string rvh_h_srt_store_id_196 { get; set; } = null!;
        public string rvh_h_srt_how_received_196 { get; set; } = null!;
        public string rvh_h_srt_store_id_197 { get; set; } = null!;
        public string rvh_h_srt_how_received_197 { get; set; } = null!;
        public string rvh_h_srt_store_id_198 { get; set; } = null!;
        public string rvh_h_srt_how_received_198 { get; set; } = null!;
        public string rvh_h_srt_store_id_199 { get; set; } = null!;
        public string rvh_h_srt_how_received_199 { get; set; } = null!;
        /// <summary>
        /// Pair 200 is part of the same fixed list. Code that counts used slots has to decide for
        /// itself whether null and empty string both mean empty, because the class makes no such
        /// rule.
        /// </summary>
        public string rvh_h_srt_store_id_200 { get; set; } = null!;
        public string rvh_h_srt_how_received_200 { get; set; } = null!;
        public string rvh_h_srt_store_id_201 { get; set; } = null!;
        public string rvh_h_srt_how_received_201 { get; set; } = null!;
        public string rvh_h_srt_store_id_202 { get; set; } = null!;
        public string rvh_h_srt_how_received_202 { get; set; } = null!;
        public string rvh_h_srt_store_id_203 { get; set; } = null!;
        public string rvh_h_srt_how_received_203 { get; set; } = null!;
        public string rvh_h_srt_store_id_204 { get; set; } = null!;
        public string rvh_h_srt_how_received_204 { get; set; } = null!;
        public string rvh_h_srt_store_id_205 { get; set; } = null!;
        public string rvh_h_srt_how_received_205 { get; set; } = null!;
        public string rvh_h_srt_store_id_206 { get; set; } = null!;
        public string rvh_h_srt_how_received_206 { get; set; } = null!;
        public string rvh_h_srt_store_id_207 { get; set; } = null!;
        public string rvh_h_srt_how_received_207 { get; set; } = null!;
        public string rvh_h_srt_store_id_208 { get; set; } = null!;
        public string rvh_h_srt_how_received_208 { get; set; } = null!;
        public string rvh_h_srt_store_id_209 { get; set; } = null!;
        public string rvh_h_srt_how_received_209 { get; set; } = null!;
        public string rvh_h_srt_store_id_210 { get; set; } = null!;
        public string rvh_h_srt_how_received_210 { get; set; } = null!;
        public string rvh_h_srt_store_id_211 { get; set; } = null!;
        public string rvh_h_srt_how_received_211 { get; set; } = null!;
        public string rvh_h_srt_store_id_212 { get; set; } = null!;
        public string rvh_h_srt_how_received_212 { get; set; } = null!;
        public string rvh_h_srt_store_id_213 { get; set; } = null!;
        public string rvh_h_srt_how_received_213 { get; set; } = null!;
        public string rvh_h_srt_store_id_214 { get; set; } = null!;
        public string rvh_h_srt_how_received_214 { get; set; } = null!;
        public string rvh_h_srt_store_id_215 { get; set; } = null!;
        public string rvh_h_srt_how_received_215 { get; set; } = null!;
        public string rvh_h_srt_store_id_216 { get; set; } = null!;
        public string rvh_h_srt_how_received_216 { get; set; } = null!;
        public string rvh_h_srt_store_id_217 { get; set; } = null!;
        public string rvh_h_srt_how_received_217 { get; set; } = null!;
        public string rvh_h_srt_store_id_218 { get; set; } = null!;
        public string rvh_h_srt_how_received_218 { get; set; } = null!;
        public string rvh_h_srt_store_id_219 { get; set; } = null!;
        public string rvh_h_srt_how_received_219 { get; set; } = null!;
        public string rvh_h_srt_store_id_220 { get; set; } = null!;
        public string rvh_h_srt_how_received_220 { get; set; } = null!;
        public string rvh_h_srt_store_id_221 { get; set; } = null!;
        public string rvh_h_srt_how_received_221 { get; set; } = null!;
        public string rvh_h_srt_store_id_222 { get; set; } = null!;
        public string rvh_h_srt_how_received_222 { get; set; } = null!;
        public string rvh_h_srt_store_id_223 { get; set; } = null!;
        public string rvh_h_srt_how_received_223 { get; set; } = null!;
        public string rvh_h_srt_store_id_224 { get; set; } = null!;
        public string rvh_h_srt_how_received_224 { get; set; } = null!;
        public string rvh_h_srt_store_id_225 { get; set; } = null!;
        public string rvh_h_srt_how_received_225 { get; set; } = null!;
        public string rvh_h_srt_store_id_226 { get; set; } = null!;
        public string rvh_h_srt_how_received_226 { get; set; } = null!;
        public string rvh_h_srt_store_id_227 { get; set; } = null!;
        public string rvh_h_srt_how_received_227 { get; set; } = null!;
        public string rvh_h_srt_store_id_228 { get; set; } = null!;
        public string rvh_h_srt_how_received_228 { get; set; } = null!;
        public string rvh_h_srt_store_id_229 { get; set; } = null!;
        public string rvh_h_srt_how_received_229 { get; set; } = null!;
        public string rvh_h_srt_store_id_230 { get; set; } = null!;
        public string rvh_h_srt_how_received_230 { get; set; } = null!;
        public string rvh_h_srt_store_id_231 { get; set; } = null!;
        public string rvh_h_srt_how_received_231 { get; set; } = null!;
        public string rvh_h_srt_store_id_232 { get; set; } = null!;
        public string rvh_h_srt_how_received_232 { get; set; } = null!;
        public string rvh_h_srt_store_id_233 { get; set; } = null!;
        public string rvh_h_srt_how_received_233 { get; set; } = null!;
        public string rvh_h_srt_store_id_234 { get; set; } = null!;
        public string rvh_h_srt_how_received_234 { get; set; } = null!;
        public string rvh_h_srt_store_id_235 { get; set; } = null!;
        public string rvh_h_srt_how_received_235 { get; set; } = null!;
        public string rvh_h_srt_store_id_236 { get; set; } = null!;
        public string rvh_h_srt_how_received_236 { get; set; } = null!;
        public string rvh_h_srt_store_id_237 { get; set; } = null!;
        public string rvh_h_srt_how_received_237 { get; set; } = null!;
        public string rvh_h_srt_store_id_238 { get; set; } = null!;
        public string rvh_h_srt_how_received_238 { get; set; } = null!;
        public string rvh_h_srt_store_id_239 { get; set; } = null!;
        public string rvh_h_srt_how_received_239 { get; set; } = null!;
        public string rvh_h_srt_store_id_240 { get; set; } = null!;
        public string rvh_h_srt_how_received_240 { get; set; } = null!;
        public string rvh_h_srt_store_id_241 { get; set; } = null!;
        public string rvh_h_srt_how_received_241 { get; set; } = null!;
        public string rvh_h_srt_store_id_242 { get; set; } = null!;
        public string rvh_h_srt_how_received_242 { get; set; } = null!;
        public string rvh_h_srt_store_id_243 { get; set; } = null!;
        public string rvh_h_srt_how_received_243 { get; set; } = null!;
        public string rvh_h_srt_store_id_244 { get; set; } = null!;
        public string rvh_h_srt_how_received_244 { get; set; } = null!;
        public string rvh_h_srt_store_id_245 { get; set; } = null!;
        public string rvh_h_srt_how_received_245 { get; set; } = null!;
        public string rvh_h_srt_store_id_246 { get; set; } = null!;
        public string rvh_h_srt_how_received_246 { get; set; } = null!;
        public string rvh_h_srt_store_id_247 { get; set; } = null!;
        public string rvh_h_srt_how_received_247 { get; set; } = null!;
        public string rvh_h_srt_store_id_248 { get; set; } = null!;
        public string rvh_h_srt_how_received_248 { get; set; } = null!;
        public string rvh_h_srt_store_id_249 { get; set; } = null!;
        public string rvh_h_srt_how_received_249 { get; set; } = null!;
        /// <summary>
        /// Store id 250 is the last numbered slot. The how-received property on the next line
        /// closes the run, and the properties after it are single values, not numbered pairs.
        /// </summary>
        public string rvh_h_srt_store_id_250 { get; set; } = null!;
        /// <summary>
        /// This is the final how-received slot. A loop over the pairs should stop at 250, because a
        /// lookup by name for 251 finds no property.
        /// </summary>
        public string rvh_h_srt_how_received_250 { get; set; } = null!;
        /// <summary>
        /// The AP-prefixed group starts here. These values are stored as given, and no member
        /// derives any of them from the totals or dates.
        /// </summary>
        public string rvh_h_ap_remit_to_vend { get; set; } = null!;
        public string rvh_h_ap_trx_type { get; set; } = null!;
        public string rvh_h_ap_invoice_no_atmu { get; set; } = null!;
        /// <summary>
        /// This invoice date is held apart from the invoice number strings. The class does not
        /// require both or neither to be present.
        /// </summary>
        public NullableDateTime rvh_h_ap_invoice_date { get; set; }
        /// <summary>
        /// Each money amount is a nullable decimal, so null (never set) and 0 are different states.
        /// A sum written as a + b yields null when either side is null, so totals built from these
        /// need ?? 0 or an explicit check.
        /// </summary>
        public decimal? rvh_h_ap_non_disc_amt { get; set; }
        public decimal? rvh_h_ap_misc_chgs { get; set; }
        /// <summary>
        /// The flag is a separate string with no link to the amount above it. Changing the amount
        /// leaves the flag unchanged, and the class never reads the flag when returning the amount.
        /// </summary>
        public string rvh_h_ap_misc_chgs_flag { get; set; } = null!;
        public decimal? rvh_h_ap_sales_tax { get; set; }
        /// <summary>
        /// This follows the amount-and-flag pattern of the miscellaneous charges: the decimal and
        /// its flag are set independently.
        /// </summary>
        public string rvh_h_ap_sales_tax_flag { get; set; } = null!;
        public decimal? rvh_h_ap_freight { get; set; }
        /// <summary>
        /// The freight flag and freight amount follow the same unlinked pattern.
        /// </summary>
        public string rvh_h_ap_freight_flag { get; set; } = null!;
        /// <summary>
        /// The main and sub account values are two separate strings. The class does not join them
        /// or check that they belong together.
        /// </summary>
        public string rvh_h_main_ap_acct { get; set; } = null!;
        public string rvh_h_sub_ap_acct { get; set; } = null!;
        public string rvh_h_ap_terms_code { get; set; } = null!;
        /// <summary>
        /// Days and the matching date are separate properties. Setting due days does not compute
        /// the due date, so a caller that changes one must update the other itself, or the two will
        /// disagree.
        /// </summary>
        public int? rvh_h_ap_due_days { get; set; }
        public NullableDateTime rvh_h_ap_due_date { get; set; }
        /// <summary>
        /// The discount days and discount date have the same split as the due values above. The
        /// discount percent and amount below are also unrelated inside the class, so setting a
        /// percent does not produce an amount.
        /// </summary>
        public int? rvh_h_ap_discount_days { get; set; }
        public NullableDateTime rvh_h_ap_discount_date { get; set; }
        /// <summary>
        /// Both are nullable decimals with no range check. A percent of 0, a negative value or a
        /// value over 100 is stored unchanged.
        /// </summary>
        public decimal? rvh_h_ap_discount_percent { get; set; }
        public decimal? rvh_h_ap_discount_amount { get; set; }
        public string rvh_h_ap_ref { get; set; } = null!;
        public string rvh_h_user_codes { get; set; } = null!;
        public string rvh_h_transmitted_flag { get; set; } = null!;
        /// <summary>
        /// The header totals are stored values, not computed ones. No member adds up freight, other
        /// charges or anything else into them, so they stay as last assigned even after related
        /// fields change.
        /// </summary>
        public decimal? rvh_h_total_cost_dollars { get; set; }
        public decimal? rvh_h_total_freight { get; set; }
        public decimal? rvh_h_total_other_charges { get; set; }
        /// <summary>
        /// Weight and stocking units are decimals, so fractional quantities can be stored. Like the
        /// other totals, they start as null.
        /// </summary>
        public decimal? rvh_h_total_weight { get; set; }
        public decimal? rvh_h_total_stocking_units { get; set; }
        public string rvh_h_rrp_update_flag { get; set; } = null!;
        public string rvh_h_alt_po_number { get; set; } = null!;
        /// <summary>
        /// The voucher number is a nullable int. The invoice number on the next line is a string,
        /// so the two cannot be compared without a conversion by the caller.
        /// </summary>
        public int? rvh_h_ap_voucher_no { get; set; }
        public string rvh_h_ap_invoice_no { get; set; } = null!;
        /// <summary>
        /// The invoice amount is independent of the non-discount, misc, tax and freight amounts
        /// above. The class does not check that it equals their sum.
        /// </summary>
        public decimal? rvh_h_ap_invoice_amount { get; set; }
        /// <summary>
        /// The check number uses long? rather than int?, so it can hold values above int.MaxValue
        /// (2,147,483,647). Code copying it into an int risks overflow for large numbers.
        /// </summary>
        public long? rvh_h_ap_check_number { get; set; }
        public decimal? rvh_h_extra_variance { get; set; }
        /// <summary>
        /// Each _o property is a separate nullable decimal beside its non-suffixed counterpart.
        /// Setting one never updates the other.
        /// </summary>
        public decimal? rvh_h_extra_variance_o { get; set; }
        /// <summary>
        /// The _o freight value is held apart from the total freight above, with no copying in
        /// either direction.
        /// </summary>
        public decimal? rvh_h_total_freight_o { get; set; }
        public decimal? rvh_h_total_other_charges_o { get; set; }
        /// <summary>
        /// This flag is stored as a string, not a bool. Tests against it depend on the exact
        /// characters stored, including case and padding.
        /// </summary>
        public string rvh_h_session_is_last { get; set; } = null!;
        public decimal? rvh_h_total_core { get; set; }
        /// <summary>
        /// Received items is a nullable count, while received stocking units is a nullable decimal.
        /// They can disagree, because nothing ties one to the other.
        /// </summary>
        public int? rvh_h_received_items { get; set; }
        public decimal? rvh_h_received_stocking_units { get; set; }
        /// <summary>
        /// The last-received date is stored as given. Nothing compares it with the creation or
        /// closed dates, so it may come before them.
        /// </summary>
        public NullableDateTime rvh_h_date_last_received { get; set; }
        /// <summary>
        /// The dollar slots numbered 2 to 5 each have a _prev companion further down. Assigning a
        /// new current value does not move the old one into _prev, so code that wants a
        /// before-and-after record must copy it itself, in that order.
        /// </summary>
        public decimal? rvh_h_other_dollar_2 { get; set; }
        public decimal? rvh_h_other_dollar_3 { get; set; }
        public decimal? rvh_h_other_dollar_4 { get; set; }
        public decimal? rvh_h_other_dollar_5 { get; set; }
        /// <summary>
        /// These _prev values only change when assigned directly, and they keep whatever was last
        /// set even after the current values change.
        /// </summary>
        public decimal? rvh_h_other_dollar_2_prev { get; set; }
        public decimal? rvh_h_other_dollar_3_prev { get; set; }
        public decimal? rvh_h_other_dollar_4_prev { get; set; }
        public decimal? rvh_h_other_dollar_5_prev { get; set; }
        public decimal? rvh_h_other_dollar_unused { get; set; }
        /// <summary>
        /// The vendor slots 2 to 5 and their _prev forms parallel the dollar slots by number only.
        /// No member checks that slot 3 here matches dollar slot 3.
        /// </summary>
        public string rvh_h_other_vendor_2 { get; set; } = null!;
        public string rvh_h_other_vendor_3 { get; set; } = null!;
        public string rvh_h_other_vendor_4 { get; set; } = null!;
        public string rvh_h_other_vendor_5 { get; set; } = null!;
        public string rvh_h_other_vendor_2_prev { get; set; } = null!;
        public string rvh_h_other_vendor_3_prev { get; set; } = null!;
        public string rvh_h_other_vendor_4_prev { get; set; } = null!;
        public string rvh_h_other_vendor_5_prev { get; set; } = null!;
        public string rvh_h_other_vendor_unused { get; set; } = null!;
        /// <summary>
        /// The landed slots are strings numbered 1 to 5, so they start at 1 while the dollar and
        /// vendor slots start at 2. Code that walks the three groups together must allow for that
        /// offset.
        /// </summary>
        public string rvh_h_other_landed_1 { get; set; } = null!;
        public string rvh_h_other_landed_2 { get; set; } = null!;
        public string rvh_h_other_landed_3 { get; set; } = null!;
        public string rvh_h_other_landed_4 { get; set; } = null!;
        public string rvh_h_other_landed_5 { get; set; } = null!;
        /// <summary>
        /// The landed _prev strings follow the same rule as the other _prev fields: they are
        /// updated only by direct assignment.
        /// </summary>
        public string rvh_h_other_landed_1_prev { get; set; } = null!;
        public string rvh_h_other_landed_2_prev { get; set; } = null!;
        public string rvh_h_other_landed_3_prev { get; set; } = null!;
        public string rvh_h_other_landed_4_prev { get; set; } = null!;
        public string rvh_h_other_landed_5_prev { get; set; } = null!;
        /// <summary>
        /// The invoice suffix is its own string and is never appended to either invoice number
        /// property by this class.
        /// </summary>
        public string rvh_h_ap_invoice_suffix { get; set; } = null!;
        public string rvh_h_central_receive_po_flag { get; set; } = null!;
        /// <summary>
        /// Creation time is a nullable int kept apart from the creation date, and the class never
        /// combines them into a single moment. The numeric format of the time is not defined here.
        /// </summary>
        public int? rvh_h_creation_time { get; set; }
        public string rvh_h_freight_orig_flag { get; set; } = null!;
        /// <summary>
        /// The freight invoice number is separate from the main invoice numbers above. Setting it
        /// has no effect on them.
        /// </summary>
        public string rvh_h_ap_freight_invoice_no { get; set; } = null!;
        public string rvh_h_itr_passoff_flag { get; set; } = null!;
        /// <summary>
        /// The accumulated freight and other charges are stored independently of the totals and _o
        /// values above. No member accumulates anything into them.
        /// </summary>
        public decimal? rvh_h_accum_freight { get; set; }
        public decimal? rvh_h_accum_other_charges { get; set; }
        /// <summary>
        /// This is another string flag. The class gives it no fixed set of allowed values, so
        /// readers should compare it the same way the writers store it.
        /// </summary>
        public string rvh_h_ready_to_process_flag { get; set; } = null!;
        /// <summary>
        /// The last-update date is never set automatically when another property changes. It holds
        /// only what a caller assigns.
        /// </summary>
        public NullableDateTime rvh_h_last_update_date { get; set; }
        /// <summary>
        /// Like the last-update date, this NullableDateTime is not stamped by the class. It keeps
        /// its default until set, and a setter call on any other property leaves it untouched.
        /// </summary>
        public NullableDateTime rvh_db_update_datetime { get; set; }
        
    }
