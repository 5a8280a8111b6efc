/*
 * Holds one PUH_EXT record as plain auto-properties with no methods or validation: a puh_po_number
 * string, fifty numbered puhext_ext_ strings, then typed pallet, weight, date, carrier, broker and
 * flag fields. The using directive brings AlveTro.Models.EpicorCompass into scope next to the
 * declaring namespace.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class PUH_EXT
    {
        /// <summary>
        /// puh_po_number is the only member without the puhext_ prefix, and the class does not tie
        /// it to any other type's number property.
        /// </summary>
        public string? puh_po_number { get; set; }

        /// <summary>
        /// The fifty puhext_ext_N strings, with N from 1 to 50, are individual properties rather
        /// than a list, so each must be read or written by its own name, and none of them has a
        /// type or format imposed.
        /// </summary>
        public string? puhext_ext_1 { get; set; }
        public string? puhext_ext_2 { get; set; }
        public string? puhext_ext_3 { get; set; }
        public string? puhext_ext_4 { get; set; }
        public string? puhext_ext_5 { get; set; }
        public string? puhext_ext_6 { get; set; }
        public string? puhext_ext_7 { get; set; }
        public string? puhext_ext_8 { get; set; }
        public string? puhext_ext_9 { get; set; }
        public string? puhext_ext_10 { get; set; }
        public string? puhext_ext_11 { get; set; }
        public string? puhext_ext_12 { get; set; }
        public string? puhext_ext_13 { get; set; }
        public string? puhext_ext_14 { get; set; }
        public string? puhext_ext_15 { get; set; }
        public string? puhext_ext_16 { get; set; }
        public string? puhext_ext_17 { get; set; }
        public string? puhext_ext_18 { get; set; }
        public string? puhext_ext_19 { get; set; }
        public string? puhext_ext_20 { get; set; }
        public string? puhext_ext_21 { get; set; }
        public string? puhext_ext_22 { get; set; }
        public string? puhext_ext_23 { get; set; }
        public string? puhext_ext_24 { get; set; }
        public string? puhext_ext_25 { get; set; }
        public string? puhext_ext_26 { get; set; }
        public string? puhext_ext_27 { get; set; }
        public string? puhext_ext_28 { get; set; }
        public string? puhext_ext_29 { get; set; }
        public string? puhext_ext_30 { get; set; }
        public string? puhext_ext_31 { get; set; }
        public string? puhext_ext_32 { get; set; }
        public string? puhext_ext_33 { get; set; }
        public string? puhext_ext_34 { get; set; }
        public string? puhext_ext_35 { get; set; }
        public string? puhext_ext_36 { get; set; }
        public string? puhext_ext_37 { get; set; }
        public string? puhext_ext_38 { get; set; }
        public string? puhext_ext_39 { get; set; }
        public string? puhext_ext_40 { get; set; }
        public string? puhext_ext_41 { get; set; }
        public string? puhext_ext_42 { get; set; }
        public string? puhext_ext_43 { get; set; }
        public string? puhext_ext_44 { get; set; }
        public string? puhext_ext_45 { get; set; }
        public string? puhext_ext_46 { get; set; }
        public string? puhext_ext_47 { get; set; }
        public string? puhext_ext_48 { get; set; }
        public string? puhext_ext_49 { get; set; }
        public string? puhext_ext_50 { get; set; }

        /// <summary>
        /// These three are non-nullable, so an unassigned instance reports 0 pallets, 0 weight and
        /// 0 freight class, which cannot be told apart from explicit zeros. puhext_freight_class is
        /// a decimal, so it also accepts a fractional value such as 1.5.
        /// </summary>
        public int puhext_number_of_pallets { get; set; }
        public decimal puhext_weight { get; set; }
        public decimal puhext_freight_class { get; set; }

        /// <summary>
        /// The pick-up, ready and delivery dates default to null and have no order enforced between
        /// them.
        /// </summary>
        public NullableDateTime? puhext_pick_up_date { get; set; }

        public NullableDateTime? puhext_ready_date { get; set; }

        public NullableDateTime? puhext_delivery_date { get; set; }

        public string? puhext_carrier_info { get; set; }
        /// <summary>
        /// puhext_floor_loaded and puhext_ltl are plain bool, so a new instance reports false for
        /// both and cannot express an unknown state.
        /// </summary>
        public bool puhext_floor_loaded { get; set; }
        public string? puhext_broker_info { get; set; }
        public string? puhext_special_treatment { get; set; }
        public bool puhext_ltl { get; set; }
        public string? puhext_pick_up_number { get; set; }

    }

}
