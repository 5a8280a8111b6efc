/*
 * Carries one row of a cost-break query for a store and level. It holds the band's from and to
 * amounts, minimum and maximum cost, SKU counts split by sold and unsold, and totals for sales and
 * cost of goods.
 */
namespace AlveTro.Models
{
    public class CostBreakSqlResult
    {
        public decimal COGS { get; set; }
        public decimal FromAmount { get; set; }
        public int Level { get; set; }
        public decimal MaximumCost { get; set; }
        public decimal MinimumCost { get; set; }
        public int NoSaleSkuCount { get; set; }
        public int SalesSkuCount { get; set; }
        public string StoreNumber { get; set; } = string.Empty;
        public decimal ToAmount { get; set; }
        public decimal TotalSales { get; set; }
        public int TotalSkuCount { get; set; }
    }
}
