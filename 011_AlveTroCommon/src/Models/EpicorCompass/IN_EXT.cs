/*
 * Holds one item-and-store row with fifty numbered string extension values and a segment code, as
 * plain settable properties with no logic. Every value is a string, so any number or date kept in
 * an extension stays as text, and converting it falls to the code that reads it.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_EXT
    {
        /// <summary>
        /// in_item_number and in_store use the same names as the properties in IN_deletes, while
        /// the extension members use the inext_ prefix.
        /// </summary>
        public string in_item_number { get; set; }
        public string in_store { get; set; }
        /// <summary>
        /// inext_ext_1 through inext_ext_50 are fifty separate properties, not a collection. Code
        /// that goes by index has to build each name, for example "inext_ext_" plus 7, or list them
        /// one by one.
        /// </summary>
        public string inext_ext_1 { get; set; }
        public string inext_ext_2 { get; set; }
        public string inext_ext_3 { get; set; }
        public string inext_ext_4 { get; set; }
        public string inext_ext_5 { get; set; }
        public string inext_ext_6 { get; set; }
        public string inext_ext_7 { get; set; }
        public string inext_ext_8 { get; set; }
        public string inext_ext_9 { get; set; }
        public string inext_ext_10 { get; set; }
        public string inext_ext_11 { get; set; }
        public string inext_ext_12 { get; set; }
        public string inext_ext_13 { get; set; }
        public string inext_ext_14 { get; set; }
        public string inext_ext_15 { get; set; }
        public string inext_ext_16 { get; set; }
        public string inext_ext_17 { get; set; }
        public string inext_ext_18 { get; set; }
        public string inext_ext_19 { get; set; }
        public string inext_ext_20 { get; set; }
        public string inext_ext_21 { get; set; }
        public string inext_ext_22 { get; set; }
        public string inext_ext_23 { get; set; }
        public string inext_ext_24 { get; set; }
        public string inext_ext_25 { get; set; }
        public string inext_ext_26 { get; set; }
        public string inext_ext_27 { get; set; }
        public string inext_ext_28 { get; set; }
        public string inext_ext_29 { get; set; }
        public string inext_ext_30 { get; set; }
        public string inext_ext_31 { get; set; }
        public string inext_ext_32 { get; set; }
        public string inext_ext_33 { get; set; }
        public string inext_ext_34 { get; set; }
        public string inext_ext_35 { get; set; }
        public string inext_ext_36 { get; set; }
        public string inext_ext_37 { get; set; }
        public string inext_ext_38 { get; set; }
        public string inext_ext_39 { get; set; }
        public string inext_ext_40 { get; set; }
        public string inext_ext_41 { get; set; }
        public string inext_ext_42 { get; set; }
        public string inext_ext_43 { get; set; }
        public string inext_ext_44 { get; set; }
        public string inext_ext_45 { get; set; }
        public string inext_ext_46 { get; set; }
        public string inext_ext_47 { get; set; }
        public string inext_ext_48 { get; set; }
        public string inext_ext_49 { get; set; }
        public string inext_ext_50 { get; set; }
        /// <summary>
        /// inext_pp_segment_code follows the numbered slots but is not one of them.
        /// </summary>
        public string inext_pp_segment_code { get; set; }
    }
}
