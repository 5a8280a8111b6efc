/*
 * Carries a vendor code and a store, fifty numbered extension strings and three named contact and
 * address strings, all as plain auto-properties with no logic. Every property is a string, so each
 * starts null, and any number or date kept in one must be parsed by whoever reads it. Unlike most
 * classes here, it uses no NullableDateTime and imports nothing.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class VM_EXT
    {
        /// <summary>
        /// VM_deletes opens with the same two property names, vm_vendor_code and vm_store, so
        /// records of both classes carry the same pair of values.
        /// </summary>
        public string vm_vendor_code { get; set; }
        public string vm_store { get; set; }
        /// <summary>
        /// The extension strings run from 1 through 50 with no gaps; code that reaches them by
        /// building the name from a number must stay in that range, because vmext_ext_51 does not
        /// exist.
        /// </summary>
        public string vmext_ext_1 { get; set; }
        public string vmext_ext_2 { get; set; }
        public string vmext_ext_3 { get; set; }
        public string vmext_ext_4 { get; set; }
        public string vmext_ext_5 { get; set; }
        public string vmext_ext_6 { get; set; }
        public string vmext_ext_7 { get; set; }
        public string vmext_ext_8 { get; set; }
        public string vmext_ext_9 { get; set; }
        public string vmext_ext_10 { get; set; }
        public string vmext_ext_11 { get; set; }
        public string vmext_ext_12 { get; set; }
        public string vmext_ext_13 { get; set; }
        public string vmext_ext_14 { get; set; }
        public string vmext_ext_15 { get; set; }
        public string vmext_ext_16 { get; set; }
        public string vmext_ext_17 { get; set; }
        public string vmext_ext_18 { get; set; }
        public string vmext_ext_19 { get; set; }
        public string vmext_ext_20 { get; set; }
        public string vmext_ext_21 { get; set; }
        public string vmext_ext_22 { get; set; }
        public string vmext_ext_23 { get; set; }
        public string vmext_ext_24 { get; set; }
        public string vmext_ext_25 { get; set; }
        public string vmext_ext_26 { get; set; }
        public string vmext_ext_27 { get; set; }
        public string vmext_ext_28 { get; set; }
        public string vmext_ext_29 { get; set; }
        public string vmext_ext_30 { get; set; }
        public string vmext_ext_31 { get; set; }
        public string vmext_ext_32 { get; set; }
        public string vmext_ext_33 { get; set; }
        public string vmext_ext_34 { get; set; }
        public string vmext_ext_35 { get; set; }
        public string vmext_ext_36 { get; set; }
        public string vmext_ext_37 { get; set; }
        public string vmext_ext_38 { get; set; }
        public string vmext_ext_39 { get; set; }
        public string vmext_ext_40 { get; set; }
        public string vmext_ext_41 { get; set; }
        public string vmext_ext_42 { get; set; }
        public string vmext_ext_43 { get; set; }
        public string vmext_ext_44 { get; set; }
        public string vmext_ext_45 { get; set; }
        public string vmext_ext_46 { get; set; }
        public string vmext_ext_47 { get; set; }
        public string vmext_ext_48 { get; set; }
        public string vmext_ext_49 { get; set; }
        public string vmext_ext_50 { get; set; }

        /// <summary>
        /// These three names use PascalCase, unlike the lowercase prefixed names above, which
        /// matters to any code that matches properties by exact name.
        /// </summary>
        public string Shipping_Email { get; set; }
        public string Shipping_Phone { get; set; }
        public string Pick_Up_Address { get; set; }
    }
}
