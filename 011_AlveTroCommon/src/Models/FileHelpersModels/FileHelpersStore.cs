/*
 * Describes one line of the tab-delimited store file for the FileHelpers library. The library
 * splits each line on tabs and fills the properties in declaration order, so the 89 properties
 * must stay in the same order as the file's columns. Each value is converted to its property's
 * type as it is read. The properties match DapperStore one for one except that DapperStore adds
 * ID, so a parsed record and a database row share their column names.
 */
using FileHelpers;

namespace AlveTro.Common.Models.FileHelpersModels
{
    /// <summary>
    /// Represents a tab-delimited retail store export row.
    /// The first line is ignored (IgnoreFirstAttribute skips one line).
    /// </summary>
    [IgnoreFirst(1)]
    [DelimitedRecord("\t")]
    public class FileHelpersStore
    {
        /// <summary>
        /// SKU is the first column and StoreNumber the second; inserting or moving a property
        /// shifts every later column.
        /// </summary>
        public string? SKU { get; set; }
        public string? StoreNumber { get; set; }
        public string? Dept { get; set; }
        public string? Class { get; set; }
        public string? Description { get; set; }
        public string? UPC { get; set; }
        public string? Location { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal FuturePrice { get; set; }
        public decimal OnHand { get; set; }
        public string? ProductGroup { get; set; }
        /// <summary>
        /// OrderMultiple, column 12, is the only nullable number in the record, so it alone can
        /// hold no value instead of a number.
        /// </summary>
        public decimal? OrderMultiple { get; set; }
        public int RetailUnits { get; set; }
        /// <summary>
        /// History0 to History12 take thirteen consecutive columns, the 14th through the 26th.
        /// </summary>
        public decimal History0 { get; set; }
        public decimal History1 { get; set; }
        public decimal History2 { get; set; }
        public decimal History3 { get; set; }
        public decimal History4 { get; set; }
        public decimal History5 { get; set; }
        public decimal History6 { get; set; }
        public decimal History7 { get; set; }
        public decimal History8 { get; set; }
        public decimal History9 { get; set; }
        public decimal History10 { get; set; }
        public decimal History11 { get; set; }
        public decimal History12 { get; set; }
        public string? sVelocity { get; set; }
        /// <summary>
        /// Locked, column 28, and InUpdate, column 44, are read as booleans, so their text must
        /// convert to bool.
        /// </summary>
        public bool Locked { get; set; }
        public decimal StartPrice { get; set; }
        public decimal COST { get; set; }
        public decimal Comp1 { get; set; }
        public decimal Comp2 { get; set; }
        public decimal Comp3 { get; set; }
        public decimal Comp4 { get; set; }
        public decimal Comp5 { get; set; }
        public int YTDPromoU { get; set; }
        public decimal YTDPromoD { get; set; }
        public int LYPromoU { get; set; }
        public int LYUnits { get; set; }
        public string? PrimeVendor { get; set; }
        public string? AVendor { get; set; }
        public string? CompA { get; set; }
        public string? Description2 { get; set; }
        public bool InUpdate { get; set; }
        public string? CompMemo { get; set; }
        public int Plugged { get; set; }
        public string? PL { get; set; }
        public decimal PLV { get; set; }
        public string? PSRule { get; set; }
        public string? PSRuleHistory { get; set; }
        public string? AltSku { get; set; }
        /// <summary>
        /// p2 to p10 take columns 52 through 60.
        /// </summary>
        public decimal p2 { get; set; }
        public decimal p3 { get; set; }
        public decimal p4 { get; set; }
        public decimal p5 { get; set; }
        public decimal p6 { get; set; }
        public decimal p7 { get; set; }
        public decimal p8 { get; set; }
        public decimal p9 { get; set; }
        public decimal p10 { get; set; }
        public string? PlugAmount { get; set; }
        public decimal TaxOver1 { get; set; }
        /// <summary>
        /// LastUpdate and Created, columns 63 and 64, start at the local time when the object is
        /// built, where DapperStore leaves them null.
        /// </summary>
        public DateTime? LastUpdate { get; set; } = DateTime.Now;
        public DateTime? Created { get; set; } = DateTime.Now;
        public string? OrderMultipleSKU { get; set; }
        public decimal TaxRate { get; set; }
        public decimal ReplacementCost { get; set; }
        public decimal ManufacturerCost { get; set; }
        public decimal AverageCost { get; set; }
        public string? User1 { get; set; }
        public string? User2 { get; set; }
        public string? User3 { get; set; }
        public string? User4 { get; set; }
        public string? User5 { get; set; }
        public string? UserM { get; set; }
        public string? UserS { get; set; }
        public string? UserO { get; set; }
        public string? UserP { get; set; }
        public string? UserE1 { get; set; }
        public string? UserE2 { get; set; }
        public string? UserE3 { get; set; }
        public string? UserE4 { get; set; }
        public string? UserE5 { get; set; }
        /// <summary>
        /// RetailZone and Level1Zone to Level5Zone are the last six columns, 84 through 89.
        /// </summary>
        public decimal RetailZone { get; set; }
        public decimal Level1Zone { get; set; }
        public decimal Level2Zone { get; set; }
        public decimal Level3Zone { get; set; }
        public decimal Level4Zone { get; set; }
        public decimal Level5Zone { get; set; }
    }
}
