/*
 * Holds fifty free-form string columns for one card, keyed by the same gch_card_number name and
 * type that GCH declares. Each slot is a nullable auto-property with no logic, so slots that are
 * not filled stay null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Every extension slot is a string, so any number or date kept in one arrives as text and must
    /// be parsed by the reader.
    /// </summary>
    public class GCH_EXT
    {
        /// <summary>
        /// This is declared without ?, unlike the slots, and matches GCH.gch_card_number exactly;
        /// changing its name or type here breaks that match.
        /// </summary>
        public string gch_card_number { get; set; }
        /// <summary>
        /// The slots run from gchext_ext_1 to gchext_ext_50 with no gaps, and nothing in the class
        /// assigns a meaning to any slot number.
        /// </summary>
        public string? gchext_ext_1 { get; set; }
        public string? gchext_ext_2 { get; set; }
        public string? gchext_ext_3 { get; set; }
        public string? gchext_ext_4 { get; set; }
        public string? gchext_ext_5 { get; set; }
        public string? gchext_ext_6 { get; set; }
        public string? gchext_ext_7 { get; set; }
        public string? gchext_ext_8 { get; set; }
        public string? gchext_ext_9 { get; set; }
        public string? gchext_ext_10 { get; set; }
        public string? gchext_ext_11 { get; set; }
        public string? gchext_ext_12 { get; set; }
        public string? gchext_ext_13 { get; set; }
        public string? gchext_ext_14 { get; set; }
        public string? gchext_ext_15 { get; set; }
        public string? gchext_ext_16 { get; set; }
        public string? gchext_ext_17 { get; set; }
        public string? gchext_ext_18 { get; set; }
        public string? gchext_ext_19 { get; set; }
        public string? gchext_ext_20 { get; set; }
        public string? gchext_ext_21 { get; set; }
        public string? gchext_ext_22 { get; set; }
        public string? gchext_ext_23 { get; set; }
        public string? gchext_ext_24 { get; set; }
        public string? gchext_ext_25 { get; set; }
        public string? gchext_ext_26 { get; set; }
        public string? gchext_ext_27 { get; set; }
        public string? gchext_ext_28 { get; set; }
        public string? gchext_ext_29 { get; set; }
        public string? gchext_ext_30 { get; set; }
        public string? gchext_ext_31 { get; set; }
        public string? gchext_ext_32 { get; set; }
        public string? gchext_ext_33 { get; set; }
        public string? gchext_ext_34 { get; set; }
        public string? gchext_ext_35 { get; set; }
        public string? gchext_ext_36 { get; set; }
        public string? gchext_ext_37 { get; set; }
        public string? gchext_ext_38 { get; set; }
        public string? gchext_ext_39 { get; set; }
        public string? gchext_ext_40 { get; set; }
        public string? gchext_ext_41 { get; set; }
        public string? gchext_ext_42 { get; set; }
        public string? gchext_ext_43 { get; set; }
        public string? gchext_ext_44 { get; set; }
        public string? gchext_ext_45 { get; set; }
        public string? gchext_ext_46 { get; set; }
        public string? gchext_ext_47 { get; set; }
        public string? gchext_ext_48 { get; set; }
        public string? gchext_ext_49 { get; set; }
        /// <summary>
        /// This is the last slot and there is no gchext_ext_51, so a fifty-first value has nowhere
        /// to go.
        /// </summary>
        public string? gchext_ext_50 { get; set; }
    }
}
