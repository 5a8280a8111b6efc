/*
 * Holds one label's data as a plain record. Only Cost (decimal) and filekey (int) are typed; every
 * other field, including the invoice date, price and margins, is text that starts as an empty
 * string rather than null.
 */
namespace AlveTro.ViewModels;

public class LabelDetail : ILabelDetail
{
    public decimal Cost { get; set; }
    public int filekey { get; set; }
    public string arinvoicedate { get; set; } = string.Empty;
    public string CostCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DRAVEZA_Mult1 { get; set; } = string.Empty;
    public string DRAVEZA_Mult2 { get; set; } = string.Empty;
    public string DRAVEZA_Mult3 { get; set; } = string.Empty;
    public string DRAVEZAMargin { get; set; } = string.Empty;
    public string GTIN { get; set; } = string.Empty;
    public string itemnumber { get; set; } = string.Empty;
    /// <summary>
    /// LabelPrice and the margin and multiplier fields are strings, so any arithmetic on them
    /// requires parsing first.
    /// </summary>
    public string LabelPrice { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string MMMargin { get; set; } = string.Empty;
    public string shippedproductcode { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string StoreNumber { get; set; } = string.Empty;
}
