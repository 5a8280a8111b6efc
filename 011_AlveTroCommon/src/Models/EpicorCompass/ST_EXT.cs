/*
 * Row shape for the store extension table ST_EXT: a single-character store number, fifty free-text
 * extension columns, and five decimal figures. The strings can hold null, while the decimals
 * cannot and read as 0 on a new instance.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass;

[Table("ST_EXT")]
public class ST_EXT
{
    /// <summary>
    /// A single char, the same type as st_store_number in ST_Model, so rows from the two can be
    /// matched on it.
    /// </summary>
    public char st_store_number { get; set; }

    /// <summary>
    /// The fifty numbered columns are all untyped strings; any meaning or number format inside them
    /// is left to the code that reads them.
    /// </summary>
    public string stext_ext_1 { get; set; }
    public string stext_ext_2 { get; set; }
    public string stext_ext_3 { get; set; }
    public string stext_ext_4 { get; set; }
    public string stext_ext_5 { get; set; }
    public string stext_ext_6 { get; set; }
    public string stext_ext_7 { get; set; }
    public string stext_ext_8 { get; set; }
    public string stext_ext_9 { get; set; }
    public string stext_ext_10 { get; set; }

    public string stext_ext_11 { get; set; }
    public string stext_ext_12 { get; set; }
    public string stext_ext_13 { get; set; }
    public string stext_ext_14 { get; set; }
    public string stext_ext_15 { get; set; }
    public string stext_ext_16 { get; set; }
    public string stext_ext_17 { get; set; }
    public string stext_ext_18 { get; set; }
    public string stext_ext_19 { get; set; }
    public string stext_ext_20 { get; set; }

    public string stext_ext_21 { get; set; }
    public string stext_ext_22 { get; set; }
    public string stext_ext_23 { get; set; }
    public string stext_ext_24 { get; set; }
    public string stext_ext_25 { get; set; }
    public string stext_ext_26 { get; set; }
    public string stext_ext_27 { get; set; }
    public string stext_ext_28 { get; set; }
    public string stext_ext_29 { get; set; }
    public string stext_ext_30 { get; set; }

    public string stext_ext_31 { get; set; }
    public string stext_ext_32 { get; set; }
    public string stext_ext_33 { get; set; }
    public string stext_ext_34 { get; set; }
    public string stext_ext_35 { get; set; }
    public string stext_ext_36 { get; set; }
    public string stext_ext_37 { get; set; }
    public string stext_ext_38 { get; set; }
    public string stext_ext_39 { get; set; }
    public string stext_ext_40 { get; set; }

    public string stext_ext_41 { get; set; }
    public string stext_ext_42 { get; set; }
    public string stext_ext_43 { get; set; }
    public string stext_ext_44 { get; set; }
    public string stext_ext_45 { get; set; }
    public string stext_ext_46 { get; set; }
    public string stext_ext_47 { get; set; }
    public string stext_ext_48 { get; set; }
    public string stext_ext_49 { get; set; }
    public string stext_ext_50 { get; set; }

    /// <summary>
    /// Unlike the numbered columns these are non-nullable decimals, so a new instance holds 0 in
    /// each rather than null.
    /// </summary>
    public decimal stext_ext_tpi_sales { get; set; }
    public decimal stext_ext_tpi_margin { get; set; }
    public decimal stext_ext_tpi_ticket { get; set; }
    public decimal stext_ext_tpi_customer { get; set; }

    /// <summary>
    /// Also a non-nullable decimal, holding 0 until set.
    /// </summary>
    public decimal stext_ext_target_inventory_turns { get; set; }
}
