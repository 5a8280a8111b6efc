/*
 * Carries fifty plain string properties, opext_ext_1 through opext_ext_50, next to op_trx_store
 * and op_document_number, which repeat OP's names and types so an instance can be matched to an OP
 * on those two values. It has the same shape as OH_EXT, except that both of its matching
 * properties are strings where OH_EXT has an int transaction number. There are no methods or
 * checks, and the numbered properties are separate members rather than an array.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class OP_EXT
    {
        /// <summary>
        /// Both matching properties are strings that default to null, and under ordinal equality
        /// "A1" does not equal "a1", so matching on them is exact text matching.
        /// </summary>
        public string op_trx_store { get; set; }
        public string op_document_number { get; set; }
        /// <summary>
        /// No ext property is typed, sized or validated; each accepts any string or null.
        /// </summary>
        public string opext_ext_1 { get; set; }
        public string opext_ext_2 { get; set; }
        public string opext_ext_3 { get; set; }
        public string opext_ext_4 { get; set; }
        public string opext_ext_5 { get; set; }
        public string opext_ext_6 { get; set; }
        public string opext_ext_7 { get; set; }
        public string opext_ext_8 { get; set; }
        public string opext_ext_9 { get; set; }
        public string opext_ext_10 { get; set; }
        public string opext_ext_11 { get; set; }
        public string opext_ext_12 { get; set; }
        public string opext_ext_13 { get; set; }
        public string opext_ext_14 { get; set; }
        public string opext_ext_15 { get; set; }
        public string opext_ext_16 { get; set; }
        public string opext_ext_17 { get; set; }
        public string opext_ext_18 { get; set; }
        public string opext_ext_19 { get; set; }
        public string opext_ext_20 { get; set; }
        public string opext_ext_21 { get; set; }
        public string opext_ext_22 { get; set; }
        public string opext_ext_23 { get; set; }
        public string opext_ext_24 { get; set; }
        public string opext_ext_25 { get; set; }
        public string opext_ext_26 { get; set; }
        public string opext_ext_27 { get; set; }
        public string opext_ext_28 { get; set; }
        public string opext_ext_29 { get; set; }
        public string opext_ext_30 { get; set; }
        public string opext_ext_31 { get; set; }
        public string opext_ext_32 { get; set; }
        public string opext_ext_33 { get; set; }
        public string opext_ext_34 { get; set; }
        public string opext_ext_35 { get; set; }
        public string opext_ext_36 { get; set; }
        public string opext_ext_37 { get; set; }
        public string opext_ext_38 { get; set; }
        public string opext_ext_39 { get; set; }
        public string opext_ext_40 { get; set; }
        public string opext_ext_41 { get; set; }
        public string opext_ext_42 { get; set; }
        public string opext_ext_43 { get; set; }
        public string opext_ext_44 { get; set; }
        public string opext_ext_45 { get; set; }
        public string opext_ext_46 { get; set; }
        public string opext_ext_47 { get; set; }
        public string opext_ext_48 { get; set; }
        public string opext_ext_49 { get; set; }
        public string opext_ext_50 { get; set; }
    }
}
