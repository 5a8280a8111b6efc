/*
 * Carries fifty numbered extension text values for a dw_itr2 row. It is keyed by the same six
 * properties, with the same names and types as in dw_itr2, so each instance can be paired with its
 * dw_itr2 record by comparing all six. The class has no logic and no constructor, so an unset int
 * key reads 0 and every string starts as null.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_itr2_EXT
    {
        /// <summary>
        /// Five of the six key parts are non-nullable ints and one is a string, in the same order
        /// as in dw_itr2; a change to the key there must be mirrored here for the pairing to keep
        /// working.
        /// </summary>
        public int dwit2_key_file_yy { get; set; }
        public int dwit2_key_file_mm { get; set; }
        public string dwit2_key_store { get; set; }
        public int dwit2_key_relative { get; set; }
        public int dwit2_key_batch_number { get; set; }
        public int dwit2_key_sequence { get; set; }
        /// <summary>
        /// All fifty extension slots are strings with no typed counterpart, so any number, date or
        /// flag stored in one must be parsed by the code that reads it. Slots are known only by
        /// their position, so callers must agree on which slot holds what.
        /// </summary>
        public string dwit2ext_ext_1 { get; set; }
        public string dwit2ext_ext_2 { get; set; }
        public string dwit2ext_ext_3 { get; set; }
        public string dwit2ext_ext_4 { get; set; }
        public string dwit2ext_ext_5 { get; set; }
        public string dwit2ext_ext_6 { get; set; }
        public string dwit2ext_ext_7 { get; set; }
        public string dwit2ext_ext_8 { get; set; }
        public string dwit2ext_ext_9 { get; set; }
        public string dwit2ext_ext_10 { get; set; }
        public string dwit2ext_ext_11 { get; set; }
        public string dwit2ext_ext_12 { get; set; }
        public string dwit2ext_ext_13 { get; set; }
        public string dwit2ext_ext_14 { get; set; }
        public string dwit2ext_ext_15 { get; set; }
        public string dwit2ext_ext_16 { get; set; }
        public string dwit2ext_ext_17 { get; set; }
        public string dwit2ext_ext_18 { get; set; }
        public string dwit2ext_ext_19 { get; set; }
        public string dwit2ext_ext_20 { get; set; }
        public string dwit2ext_ext_21 { get; set; }
        public string dwit2ext_ext_22 { get; set; }
        public string dwit2ext_ext_23 { get; set; }
        public string dwit2ext_ext_24 { get; set; }
        public string dwit2ext_ext_25 { get; set; }
        public string dwit2ext_ext_26 { get; set; }
        public string dwit2ext_ext_27 { get; set; }
        public string dwit2ext_ext_28 { get; set; }
        public string dwit2ext_ext_29 { get; set; }
        public string dwit2ext_ext_30 { get; set; }
        public string dwit2ext_ext_31 { get; set; }
        public string dwit2ext_ext_32 { get; set; }
        public string dwit2ext_ext_33 { get; set; }
        public string dwit2ext_ext_34 { get; set; }
        public string dwit2ext_ext_35 { get; set; }
        public string dwit2ext_ext_36 { get; set; }
        public string dwit2ext_ext_37 { get; set; }
        public string dwit2ext_ext_38 { get; set; }
        public string dwit2ext_ext_39 { get; set; }
        public string dwit2ext_ext_40 { get; set; }
        public string dwit2ext_ext_41 { get; set; }
        public string dwit2ext_ext_42 { get; set; }
        public string dwit2ext_ext_43 { get; set; }
        public string dwit2ext_ext_44 { get; set; }
        public string dwit2ext_ext_45 { get; set; }
        public string dwit2ext_ext_46 { get; set; }
        public string dwit2ext_ext_47 { get; set; }
        public string dwit2ext_ext_48 { get; set; }
        public string dwit2ext_ext_49 { get; set; }
        /// <summary>
        /// This is the last slot; holding more values means adding a property here, because there
        /// is no collection that can grow.
        /// </summary>
        public string dwit2ext_ext_50 { get; set; }
    }
}
