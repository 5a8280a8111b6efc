/*
 * Carries fifty plain string properties, ohext_ext_1 through ohext_ext_50, next to the
 * oh_store_number and oh_transaction_num properties that OH also declares with identical names and
 * types, so an instance can be matched to an OH on those two values. There are no methods or
 * checks, and the numbered properties are separate members rather than an array, so code that
 * reads them by position has to name each one or use reflection.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class OH_EXT
    {
        public string oh_store_number { get; set; }
        /// <summary>
        /// A non-nullable int as in OH, so an unset instance reports 0 and would line up with an OH
        /// whose oh_transaction_num is also 0.
        /// </summary>
        public int oh_transaction_num { get; set; }
        /// <summary>
        /// Every ext property is a plain string that defaults to null; no type, length or format is
        /// enforced, so any meaning comes from the code that fills or reads it.
        /// </summary>
        public string ohext_ext_1 { get; set; }
        public string ohext_ext_2 { get; set; }
        public string ohext_ext_3 { get; set; }
        public string ohext_ext_4 { get; set; }
        public string ohext_ext_5 { get; set; }
        public string ohext_ext_6 { get; set; }
        public string ohext_ext_7 { get; set; }
        public string ohext_ext_8 { get; set; }
        public string ohext_ext_9 { get; set; }
        public string ohext_ext_10 { get; set; }
        public string ohext_ext_11 { get; set; }
        public string ohext_ext_12 { get; set; }
        public string ohext_ext_13 { get; set; }
        public string ohext_ext_14 { get; set; }
        public string ohext_ext_15 { get; set; }
        public string ohext_ext_16 { get; set; }
        public string ohext_ext_17 { get; set; }
        public string ohext_ext_18 { get; set; }
        public string ohext_ext_19 { get; set; }
        public string ohext_ext_20 { get; set; }
        public string ohext_ext_21 { get; set; }
        public string ohext_ext_22 { get; set; }
        public string ohext_ext_23 { get; set; }
        public string ohext_ext_24 { get; set; }
        public string ohext_ext_25 { get; set; }
        public string ohext_ext_26 { get; set; }
        public string ohext_ext_27 { get; set; }
        public string ohext_ext_28 { get; set; }
        public string ohext_ext_29 { get; set; }
        public string ohext_ext_30 { get; set; }
        public string ohext_ext_31 { get; set; }
        public string ohext_ext_32 { get; set; }
        public string ohext_ext_33 { get; set; }
        public string ohext_ext_34 { get; set; }
        public string ohext_ext_35 { get; set; }
        public string ohext_ext_36 { get; set; }
        public string ohext_ext_37 { get; set; }
        public string ohext_ext_38 { get; set; }
        public string ohext_ext_39 { get; set; }
        public string ohext_ext_40 { get; set; }
        public string ohext_ext_41 { get; set; }
        public string ohext_ext_42 { get; set; }
        public string ohext_ext_43 { get; set; }
        public string ohext_ext_44 { get; set; }
        public string ohext_ext_45 { get; set; }
        public string ohext_ext_46 { get; set; }
        public string ohext_ext_47 { get; set; }
        public string ohext_ext_48 { get; set; }
        public string ohext_ext_49 { get; set; }
        public string ohext_ext_50 { get; set; }
    }
}
