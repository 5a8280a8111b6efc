namespace AlveTro.ViewModels
{
    //used with the Catalog edit screen, when sku's are added
    public class CatalogAddItemSkuDetail
    {
        /// <summary>
        /// Every field defaults to an empty string, so bindings never get null.
        /// </summary>
        public string Description { get; set; } = "";

        public string SKU { get; set; } = "";

        public string Store { get; set; } = "";
    }
}
