/*
 * Holds a minimum margin per SKU and store, stored as text, so callers must parse it.
 */
namespace AlveTro.Common.Models.EntitiesOld
{
    public  class MinimumMargin
    {
        public string Sku { get; set; } = null!;

        public string StoreNumber { get; set; } = null!;

        public string? SkuMinMargin { get; set; }
    }
}
