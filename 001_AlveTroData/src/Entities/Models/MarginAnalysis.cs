/*
 * Holds one margin summary row: identifying text for source, store, department, class and product
 * group, then one unnumbered block of sales, cost of goods, gross profit and inventory, followed
 * by fifteen numbered blocks that each add a SKU count. Every figure is nullable and stored as
 * given, and no property is derived from another.
 */
namespace AlveTro.Data.Entities.Models;

public class MarginAnalysis
{
    /// <summary>
    /// Free text kept with the row; the class does not check it against any table.
    /// </summary>
    public string SourceTableName { get; set; }

    public string StoreNumber { get; set; }

    public string Dept { get; set; }

    public string Class { get; set; }

    public string ProductGroup { get; set; }

    /// <summary>
    /// The unnumbered block has no SkuCount, unlike blocks 1 to 15, so code looping over blocks
    /// must handle it separately.
    /// </summary>
    public decimal? Sales { get; set; }

    public decimal? Cogs { get; set; }

    /// <summary>
    /// GrossProfit is not computed from Sales and Cogs: with Sales 100 and Cogs 60 it stays null
    /// unless whoever fills the row sets it to 40, and stored values may disagree.
    /// </summary>
    public decimal? GrossProfit { get; set; }

    public decimal? InventoryOnHand { get; set; }

    /// <summary>
    /// Numbered blocks start here and run to 15, each in the order Sales, Cogs, GrossProfit,
    /// InventoryOnHand, SkuCount.
    /// </summary>
    public decimal? Sales1 { get; set; }

    public decimal? Cogs1 { get; set; }

    public decimal? GrossProfit1 { get; set; }

    public decimal? InventoryOnHand1 { get; set; }

    /// <summary>
    /// SkuCount is int? while its sibling figures are decimal?, so a per-SKU average such as Sales1
    /// of 50 over SkuCount1 of 4 gives 12.5 only after conversion, and a null or zero count must be
    /// caught before dividing.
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
    /// SkuCount15 closes the last block; a sixteenth block would need all five properties added.
    /// </summary>
    public int? SkuCount15 { get; set; }
}
