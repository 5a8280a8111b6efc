/*
 * Holds one DE_EXT record as a mutable property bag with no methods or validation: two identifying
 * strings plus fifty free-text slots. Every property is string? with no initializer, so a new
 * instance starts with all fifty-two values null.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Shares only de_store_number and de_department with DE by name; nothing here links an
    /// instance to a DE, so pairing the two is up to callers.
    /// </summary>
    public class DE_EXT
    {
        public string? de_store_number { get; set; }
        public string? de_department { get; set; }
        /// <summary>
        /// Slots run from deext_ext_1 to deext_ext_50, with no _0 and no collection behind them.
        /// Slot n is the property ending in _n, so reading slot 50 means naming deext_ext_50
        /// directly or using reflection. All slots are text, so numbers or dates stored here stay
        /// unparsed.
        /// </summary>
        public string? deext_ext_1 { get; set; }
        public string? deext_ext_2 { get; set; }
        public string? deext_ext_3 { get; set; }
        public string? deext_ext_4 { get; set; }
        public string? deext_ext_5 { get; set; }
        public string? deext_ext_6 { get; set; }
        public string? deext_ext_7 { get; set; }
        public string? deext_ext_8 { get; set; }
        public string? deext_ext_9 { get; set; }
        public string? deext_ext_10 { get; set; }
        public string? deext_ext_11 { get; set; }
        public string? deext_ext_12 { get; set; }
        public string? deext_ext_13 { get; set; }
        public string? deext_ext_14 { get; set; }
        public string? deext_ext_15 { get; set; }
        public string? deext_ext_16 { get; set; }
        public string? deext_ext_17 { get; set; }
        public string? deext_ext_18 { get; set; }
        public string? deext_ext_19 { get; set; }
        public string? deext_ext_20 { get; set; }
        public string? deext_ext_21 { get; set; }
        public string? deext_ext_22 { get; set; }
        public string? deext_ext_23 { get; set; }
        public string? deext_ext_24 { get; set; }
        public string? deext_ext_25 { get; set; }
        public string? deext_ext_26 { get; set; }
        public string? deext_ext_27 { get; set; }
        public string? deext_ext_28 { get; set; }
        public string? deext_ext_29 { get; set; }
        public string? deext_ext_30 { get; set; }
        public string? deext_ext_31 { get; set; }
        public string? deext_ext_32 { get; set; }
        public string? deext_ext_33 { get; set; }
        public string? deext_ext_34 { get; set; }
        public string? deext_ext_35 { get; set; }
        public string? deext_ext_36 { get; set; }
        public string? deext_ext_37 { get; set; }
        public string? deext_ext_38 { get; set; }
        public string? deext_ext_39 { get; set; }
        public string? deext_ext_40 { get; set; }
        public string? deext_ext_41 { get; set; }
        public string? deext_ext_42 { get; set; }
        public string? deext_ext_43 { get; set; }
        public string? deext_ext_44 { get; set; }
        public string? deext_ext_45 { get; set; }
        public string? deext_ext_46 { get; set; }
        public string? deext_ext_47 { get; set; }
        public string? deext_ext_48 { get; set; }
        public string? deext_ext_49 { get; set; }
        public string? deext_ext_50 { get; set; }
    }
}
