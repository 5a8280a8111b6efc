namespace AlveTro.DataImport.Models;

/// <summary>A store's SKU with its count.</summary>
public class StoreSkuDuplicateModel
{
    /// <summary>
    /// Number of times this SKU occurs for the store.
    /// </summary>
    public int Count { get; set; }

    public string Sku { get; set; }

    public string Store { get; set; }
}
