/*
 * Ties a SKU and a store number to a minimum margin kept as a nullable string.
 */
namespace AlveTro.Common.Models
{
    public class BackupMinimumMargin
    {
        public string Sku { get; set; } = string.Empty;
        public string StoreNumber { get; set; } = string.Empty;
        public string? SkuMinMargin { get; set; }
    }
}
