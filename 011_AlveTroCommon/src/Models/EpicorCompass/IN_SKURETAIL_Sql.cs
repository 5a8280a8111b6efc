namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Narrow projection of item, store and retail price only; in_store is text here rather than
    /// char.
    /// </summary>
    public class IN_SKURETAIL_Sql
    {
        public string in_item_number { get; set; } // VARCHAR (nullable)
        public string in_store { get; set; } // VARCHAR (nullable)
        public decimal? in_retail_price { get; set; } // DECIMAL (nullable)
    }
}
