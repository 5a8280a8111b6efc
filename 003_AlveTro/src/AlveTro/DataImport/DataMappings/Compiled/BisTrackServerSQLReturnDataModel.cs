/*
 * Holds one returned row as plain settable properties: text columns as strings, prices, costs,
 * quantities and measures as decimals, and identifiers as integers. Nothing is computed here, and
 * each property only carries a value. Three integer properties carry the DataAnnotations Key
 * attribute: BranchID, ProductID and SupplierID. Together they mark the row's identity, rather
 * than any one of them alone.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace AlveTro.DataImport.DataMappings.Compiled
{
    public class BisTrackServerSQLReturnDataModel
    {
        public String AltSku { get; set; }
        public String AVendor { get; set; }
        /// <summary>
        /// This is the first of three Key properties. A row is identified by BranchID, ProductID
        /// and SupplierID together, so two rows that share a BranchID are still distinct when
        /// either other key differs.
        /// </summary>
        [Key]
        public int BranchID { get; set; }
        public int BuyPerID { get; set; }
        public String Class { get; set; }
        public decimal Comp1 { get; set; }
        public decimal Comp2 { get; set; }
        public decimal Comp3 { get; set; }
        public decimal Comp4 { get; set; }
        public decimal Comp5 { get; set; }
        public String CompA { get; set; }
        public String CompMemo { get; set; }
        public decimal Cost { get; set; }
        public decimal CurrentPrice { get; set; }
        public String Dept { get; set; }
        public String Desc2 { get; set; }
        public String Description { get; set; }
        /// <summary>
        /// The H properties are declared in text order (H0, H1, H10, H11, H12, H2 and so on), not
        /// numeric order. Look them up by name, not by position.
        /// </summary>
        public decimal H0 { get; set; }
        public decimal H1 { get; set; }
        public decimal H10 { get; set; }
        public decimal H11 { get; set; }
        public decimal H12 { get; set; }
        public decimal H2 { get; set; }
        public decimal H3 { get; set; }
        public decimal H4 { get; set; }
        public decimal H5 { get; set; }
        public decimal H6 { get; set; }
        public decimal H7 { get; set; }
        public decimal H8 { get; set; }
        public decimal H9 { get; set; }
        public int Imperial { get; set; }
        public decimal Length { get; set; }
        public String Location { get; set; }
        public decimal OM { get; set; }
        public decimal OnHand { get; set; }
        public String PG { get; set; }
        public String PrimeVendor { get; set; }
        [Key]
        public int ProductID { get; set; }
        public decimal RU { get; set; }
        public int SellPerID { get; set; }
        public String Sku { get; set; }
        public int StockPerID { get; set; }
        public String Store { get; set; }
        [Key]
        public int SupplierID { get; set; }
        public String SVelocity { get; set; }
        public decimal Thickness { get; set; }
        public decimal Weight { get; set; }
        public decimal Width { get; set; }
    }
}
