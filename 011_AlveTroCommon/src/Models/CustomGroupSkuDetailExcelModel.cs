/*
 * Holds a SKU and its description as two plain strings.
 */
namespace AlveTro.Common.Models
{
    public class CustomGroupSkuDetailExcelModel
    {
        public string Sku { get; set; }
        public string Description { get; set; }
    }
}
