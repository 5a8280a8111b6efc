/*
 * Holds one flat row of Sales, Cogs, GrossProfit and InventoryOnHand figures for a store, tagged
 * with the table it came from and optionally narrowed by Dept, Class and ProductGroup. The figures
 * come as an unsuffixed set followed by fifteen numbered sets, 1 to 15, each spelled out as its
 * own properties rather than a list. No member computes anything, so every total and every
 * relationship between columns is whatever the loader wrote.
 */
namespace AlveTro.Common.Models.EntitiesOld
{
    public  class Marginalysi
    {
        /// <summary>
        /// SourceTableName and StoreNumber are non-nullable strings initialised with null!, which
        /// only silences the compiler's nullable warning; a new instance still holds null in both
        /// until they are assigned.
        /// </summary>
        public string SourceTableName { get; set; } = null!;

        public string StoreNumber { get; set; } = null!;

        /// <summary>
        /// Dept, Class and ProductGroup are nullable, so a row may carry figures without some or
        /// all of these grouping columns.
        /// </summary>
        public string? Dept { get; set; }

        public string? Class { get; set; }

        public string? ProductGroup { get; set; }

        /// <summary>
        /// The unsuffixed set has no SkuCount, unlike each numbered set, so code that loops over
        /// all the sets must treat this one separately.
        /// </summary>
        public decimal? Sales { get; set; }

        public decimal? Cogs { get; set; }

        /// <summary>
        /// GrossProfit is stored rather than computed from Sales and Cogs here, so the three can
        /// disagree if the loader wrote them that way.
        /// </summary>
        public decimal? GrossProfit { get; set; }

        public decimal? InventoryOnHand { get; set; }

        public decimal? Sales1 { get; set; }

        public decimal? Cogs1 { get; set; }

        public decimal? GrossProfit1 { get; set; }

        public decimal? InventoryOnHand1 { get; set; }

        /// <summary>
        /// The SkuCount columns are int? while the money and inventory columns are decimal?, so
        /// averages across them need a conversion.
        /// </summary>
        public int? SkuCount1 { get; set; }

        public decimal? Sales2 { get; set; }

        public decimal? Cogs2 { get; set; }

        public decimal? GrossProfit2 { get; set; }

        public decimal? InventoryOnHand2 { get; set; }

        public int? SkuCount2 { get; set; }

        public decimal? Sales3 { get; set; }

        public decimal? Cogs3 { get; set; }

        public decimal? GrossProfit3 { get; set; }

        public decimal? InventoryOnHand3 { get; set; }

        public int? SkuCount3 { get; set; }

        public decimal? Sales4 { get; set; }

        public decimal? Cogs4 { get; set; }

        public decimal? GrossProfit4 { get; set; }

        public decimal? InventoryOnHand4 { get; set; }

        public int? SkuCount4 { get; set; }

        public decimal? Sales5 { get; set; }

        public decimal? Cogs5 { get; set; }

        public decimal? GrossProfit5 { get; set; }

        public decimal? InventoryOnHand5 { get; set; }

        public int? SkuCount5 { get; set; }

        public decimal? Sales6 { get; set; }

        public decimal? Cogs6 { get; set; }

        public decimal? GrossProfit6 { get; set; }

        public decimal? InventoryOnHand6 { get; set; }

        public int? SkuCount6 { get; set; }

        public decimal? Sales7 { get; set; }

        public decimal? Cogs7 { get; set; }

        public decimal? GrossProfit7 { get; set; }

        public decimal? InventoryOnHand7 { get; set; }

        public int? SkuCount7 { get; set; }

        public decimal? Sales8 { get; set; }

        public decimal? Cogs8 { get; set; }

        public decimal? GrossProfit8 { get; set; }

        public decimal? InventoryOnHand8 { get; set; }

        public int? SkuCount8 { get; set; }

        public decimal? Sales9 { get; set; }

        public decimal? Cogs9 { get; set; }

        public decimal? GrossProfit9 { get; set; }

        public decimal? InventoryOnHand9 { get; set; }

        public int? SkuCount9 { get; set; }

        public decimal? Sales10 { get; set; }

        public decimal? Cogs10 { get; set; }

        public decimal? GrossProfit10 { get; set; }

        public decimal? InventoryOnHand10 { get; set; }

        public int? SkuCount10 { get; set; }

        public decimal? Sales11 { get; set; }

        public decimal? Cogs11 { get; set; }

        public decimal? GrossProfit11 { get; set; }

        public decimal? InventoryOnHand11 { get; set; }

        public int? SkuCount11 { get; set; }

        public decimal? Sales12 { get; set; }

        public decimal? Cogs12 { get; set; }

        public decimal? GrossProfit12 { get; set; }

        public decimal? InventoryOnHand12 { get; set; }

        public int? SkuCount12 { get; set; }

        public decimal? Sales13 { get; set; }

        public decimal? Cogs13 { get; set; }

        public decimal? GrossProfit13 { get; set; }

        public decimal? InventoryOnHand13 { get; set; }

        public int? SkuCount13 { get; set; }

        public decimal? Sales14 { get; set; }

        public decimal? Cogs14 { get; set; }

        public decimal? GrossProfit14 { get; set; }

        public decimal? InventoryOnHand14 { get; set; }

        public int? SkuCount14 { get; set; }

        public decimal? Sales15 { get; set; }

        public decimal? Cogs15 { get; set; }

        public decimal? GrossProfit15 { get; set; }

        public decimal? InventoryOnHand15 { get; set; }

        /// <summary>
        /// Set 15 is the last one; there is no indexer, so reaching set n means naming properties
        /// such as Sales15 or using reflection.
        /// </summary>
        public int? SkuCount15 { get; set; }
    }
}
