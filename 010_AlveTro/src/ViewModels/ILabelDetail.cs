namespace AlveTro.ViewModels
{
    /// <summary>
    /// Interface for label detail models that contain label generation information.
    /// All properties match MasterData fields or are from DRAVEZA/other sources.
    /// </summary>
    public interface ILabelDetail
    {
        /// <summary>
        /// Lower-case names match MasterData fields as they are spelled there; rename them only
        /// together with that mapping.
        /// </summary>
        string arinvoicedate { get; set; }
        decimal Cost { get; set; }
        string CostCode { get; set; }
        string Description { get; set; }
        string DRAVEZA_Mult1 { get; set; }
        string DRAVEZA_Mult2 { get; set; }
        string DRAVEZA_Mult3 { get; set; }
        /// <summary>
        /// Margins and label price are held as text, not numbers.
        /// </summary>
        string DRAVEZAMargin { get; set; }
        int filekey { get; set; }
        string GTIN { get; set; }
        string itemnumber { get; set; }
        string LabelPrice { get; set; }
        string Location { get; set; }
        string MMMargin { get; set; }
        string shippedproductcode { get; set; }
        string Sku { get; set; }
        string StoreNumber { get; set; }
    }
}
