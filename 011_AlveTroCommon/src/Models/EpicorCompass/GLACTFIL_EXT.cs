/*
 * Holds fifty free-form string columns for one chart-of-accounts entry, identified by the same
 * company and account number names and types that GLACTFIL declares. Every slot is a nullable
 * auto-property with no logic, so slots that are not filled stay null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// No slot is typed beyond string, so numeric or date values kept here must be parsed by the
    /// reader.
    /// </summary>
    public class GLACTFIL_EXT
    {
        /// <summary>
        /// These two members are declared without ? and match GLACTFIL's identifying pair exactly;
        /// an entry needs both to line up, because one company can hold many account numbers.
        /// </summary>
        public string chart_of_accts_company { get; set; }
        public string chart_of_accts_account_no { get; set; }
        /// <summary>
        /// The slots run from chartext_ext_1 to chartext_ext_50 with no gaps, and the class records
        /// no meaning for any slot.
        /// </summary>
        public string? chartext_ext_1 { get; set; }
        public string? chartext_ext_2 { get; set; }
        public string? chartext_ext_3 { get; set; }
        public string? chartext_ext_4 { get; set; }
        public string? chartext_ext_5 { get; set; }
        public string? chartext_ext_6 { get; set; }
        public string? chartext_ext_7 { get; set; }
        public string? chartext_ext_8 { get; set; }
        public string? chartext_ext_9 { get; set; }
        public string? chartext_ext_10 { get; set; }
        public string? chartext_ext_11 { get; set; }
        public string? chartext_ext_12 { get; set; }
        public string? chartext_ext_13 { get; set; }
        public string? chartext_ext_14 { get; set; }
        public string? chartext_ext_15 { get; set; }
        public string? chartext_ext_16 { get; set; }
        public string? chartext_ext_17 { get; set; }
        public string? chartext_ext_18 { get; set; }
        public string? chartext_ext_19 { get; set; }
        public string? chartext_ext_20 { get; set; }
        public string? chartext_ext_21 { get; set; }
        public string? chartext_ext_22 { get; set; }
        public string? chartext_ext_23 { get; set; }
        public string? chartext_ext_24 { get; set; }
        public string? chartext_ext_25 { get; set; }
        public string? chartext_ext_26 { get; set; }
        public string? chartext_ext_27 { get; set; }
        public string? chartext_ext_28 { get; set; }
        public string? chartext_ext_29 { get; set; }
        public string? chartext_ext_30 { get; set; }
        public string? chartext_ext_31 { get; set; }
        public string? chartext_ext_32 { get; set; }
        public string? chartext_ext_33 { get; set; }
        public string? chartext_ext_34 { get; set; }
        public string? chartext_ext_35 { get; set; }
        public string? chartext_ext_36 { get; set; }
        public string? chartext_ext_37 { get; set; }
        public string? chartext_ext_38 { get; set; }
        public string? chartext_ext_39 { get; set; }
        public string? chartext_ext_40 { get; set; }
        public string? chartext_ext_41 { get; set; }
        public string? chartext_ext_42 { get; set; }
        public string? chartext_ext_43 { get; set; }
        public string? chartext_ext_44 { get; set; }
        public string? chartext_ext_45 { get; set; }
        public string? chartext_ext_46 { get; set; }
        public string? chartext_ext_47 { get; set; }
        public string? chartext_ext_48 { get; set; }
        public string? chartext_ext_49 { get; set; }
        /// <summary>
        /// This is the last slot and there is no chartext_ext_51, so a fifty-first value has no
        /// property to go in.
        /// </summary>
        public string? chartext_ext_50 { get; set; }
    }
}
