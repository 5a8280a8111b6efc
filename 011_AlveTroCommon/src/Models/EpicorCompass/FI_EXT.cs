/*
 * Holds fifty free-form string columns for one store and fineline pair, plus the same two
 * identifying names FI uses, so an extension row can be matched to an FI row. Every member is a
 * nullable auto-property with no logic, so slots that are not filled stay null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Every member is a string, so numbers or dates kept in these slots arrive as text and must be
    /// parsed by whoever reads them.
    /// </summary>
    public class FI_EXT
    {
        /// <summary>
        /// Declared the same as FI.fi_store_number and FI.fi_fineline_code; renaming or retyping
        /// either one here breaks the match with FI by name or type.
        /// </summary>
        public string? fi_store_number { get; set; }
        public string? fi_fineline_code { get; set; }
        /// <summary>
        /// The slots run from fiext_ext_1 to fiext_ext_50 with no gaps, and nothing in the class
        /// records what any slot means; slot 12 is just the twelfth text column.
        /// </summary>
        public string? fiext_ext_1 { get; set; }
        public string? fiext_ext_2 { get; set; }
        public string? fiext_ext_3 { get; set; }
        public string? fiext_ext_4 { get; set; }
        public string? fiext_ext_5 { get; set; }
        public string? fiext_ext_6 { get; set; }
        public string? fiext_ext_7 { get; set; }
        public string? fiext_ext_8 { get; set; }
        public string? fiext_ext_9 { get; set; }
        public string? fiext_ext_10 { get; set; }
        public string? fiext_ext_11 { get; set; }
        public string? fiext_ext_12 { get; set; }
        public string? fiext_ext_13 { get; set; }
        public string? fiext_ext_14 { get; set; }
        public string? fiext_ext_15 { get; set; }
        public string? fiext_ext_16 { get; set; }
        public string? fiext_ext_17 { get; set; }
        public string? fiext_ext_18 { get; set; }
        public string? fiext_ext_19 { get; set; }
        public string? fiext_ext_20 { get; set; }
        public string? fiext_ext_21 { get; set; }
        public string? fiext_ext_22 { get; set; }
        public string? fiext_ext_23 { get; set; }
        public string? fiext_ext_24 { get; set; }
        public string? fiext_ext_25 { get; set; }
        public string? fiext_ext_26 { get; set; }
        public string? fiext_ext_27 { get; set; }
        public string? fiext_ext_28 { get; set; }
        public string? fiext_ext_29 { get; set; }
        public string? fiext_ext_30 { get; set; }
        public string? fiext_ext_31 { get; set; }
        public string? fiext_ext_32 { get; set; }
        public string? fiext_ext_33 { get; set; }
        public string? fiext_ext_34 { get; set; }
        public string? fiext_ext_35 { get; set; }
        public string? fiext_ext_36 { get; set; }
        public string? fiext_ext_37 { get; set; }
        public string? fiext_ext_38 { get; set; }
        public string? fiext_ext_39 { get; set; }
        public string? fiext_ext_40 { get; set; }
        public string? fiext_ext_41 { get; set; }
        public string? fiext_ext_42 { get; set; }
        public string? fiext_ext_43 { get; set; }
        public string? fiext_ext_44 { get; set; }
        public string? fiext_ext_45 { get; set; }
        public string? fiext_ext_46 { get; set; }
        public string? fiext_ext_47 { get; set; }
        public string? fiext_ext_48 { get; set; }
        public string? fiext_ext_49 { get; set; }
        /// <summary>
        /// This is the last slot and there is no fiext_ext_51, so a fifty-first extension value has
        /// no property to go in.
        /// </summary>
        public string? fiext_ext_50 { get; set; }
    }
}
