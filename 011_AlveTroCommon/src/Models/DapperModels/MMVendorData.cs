/*
 * Describes one row of the MMVendorData table: a vendor item with its description, retail price
 * and five price levels, cost, status flags, dates, and two groups of prefixed columns, Sybefen_
 * and DRAVEZA_. The class holds no logic. A query or stored procedure sets only the properties
 * whose names match the columns it returns. Every other property keeps its type's default: 0,
 * false, null or DateTime.MinValue. Several columns also appear in MainTable with different types,
 * so values moved between the two shapes need converting.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    // Allows for a single class to be used and populated from multiple passthrough queries and/or stored procedures.

    [Table("MMVendorData")]
    public class MMVendorData
    {
        /// <summary>
        /// Vendor, RSC and SKU each carry [Key], so a row is identified by all three values
        /// together. The same SKU can appear once for each Vendor and RSC pair.
        /// </summary>
        [Key]
        public int Vendor { get; set; }
        [Key]
        public string RSC { get; set; }
        [Key]
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal Retail { get; set; }
        public decimal Level1 { get; set; }
        public decimal Level2 { get; set; }
        public decimal Level3 { get; set; }
        public decimal Level4 { get; set; }
        public decimal Level5 { get; set; }
        public string VendorNumber { get; set; }
        public string VendorName { get; set; }
        public string Dept { get; set; }
        public string Class { get; set; }
        public string ProductGroup { get; set; }
        /// <summary>
        /// DOM and RDOM are decimal here but double in MainTable, and Cost is double there too.
        /// Copying a value into MainTable can therefore lose exact decimal digits.
        /// </summary>
        public decimal DOM { get; set; }
        /// <summary>
        /// RU is an int and has no matching column in MainTable or Mi9PointOfSaleData.
        /// </summary>
        public int RU { get; set; }
        public decimal RDOM { get; set; }
        public decimal Cost { get; set; }
        public string PrivateLabel { get; set; }
        public string PricingStrategy { get; set; }
        public string VelocityCode { get; set; }
        public string MfgNumber { get; set; }
        /// <summary>
        /// This is a non-nullable DateTime, so a query that leaves the column out produces
        /// DateTime.MinValue rather than null. DiscontinuedDate and LastPriceChange behave the same
        /// way, although all three are nullable in MainTable.
        /// </summary>
        public DateTime Sybefen_MSUChangeDate { get; set; }
        public decimal Sybefen_MSURetail { get; set; }
        public decimal Sybefen_MSURetailPrior { get; set; }
        public decimal Sybefen_SybefenRetailNew { get; set; }
        public bool Sybefen_KVISku { get; set; }
        public bool Sybefen_KVCSku { get; set; }
        public string Sybefen_Conv { get; set; }
        public string Sybefen_Nbr { get; set; }
        public string Sybefen_Sup { get; set; }
        public string Sybefen_Ult { get; set; }
        public decimal DRAVEZA_Classic3Cost { get; set; }
        public decimal DRAVEZA_Vision1Cost { get; set; }
        public decimal DRAVEZA_PAR1Cost { get; set; }
        public decimal DRAVEZA_SuggestedRetail { get; set; }
        public decimal DRAVEZA_SuggClassicMargin { get; set; }
        public decimal DRAVEZA_SuggVisionMargin { get; set; }
        public decimal DRAVEZA_SuggPARMargin { get; set; }
        public string DRAVEZA_SubstituteItem { get; set; }
        public string DRAVEZA_SubstituteItem2 { get; set; }
        public string DRAVEZA_StatusCode { get; set; }
        public string DRAVEZA_Taxonomy1 { get; set; }
        public string DRAVEZA_Taxonomy2 { get; set; }
        public string DRAVEZA_Taxonomy3 { get; set; }
        public string DRAVEZA_Taxonomy4 { get; set; }
        public string DRAVEZA_Taxonomy1Desc { get; set; }
        public string DRAVEZA_Taxonomy2Desc { get; set; }
        public string DRAVEZA_Taxonomy3Desc { get; set; }
        public string DRAVEZA_Taxonomy4Desc { get; set; }
        /// <summary>
        /// Discontinued, InUpdate and Active are plain bools, so they read as false when a query
        /// does not return them.
        /// </summary>
        public bool Discontinued { get; set; }
        public DateTime DiscontinuedDate { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime LastPriceChange { get; set; }
        public bool InUpdate { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// DRAVEZA_Mult1 to DRAVEZA_Mult3 are int, while MainTable's OrderMultiple is a string.
        /// </summary>
        public int DRAVEZA_Mult1 { get; set; }
        public int DRAVEZA_Mult2 { get; set; }
        public int DRAVEZA_Mult3 { get; set; }
        /// <summary>
        /// Holds the row's version bytes as a query returns them. Nothing in this class sets or
        /// compares them.
        /// </summary>
        public byte[] ROWVERSION { get; set; }
    }
}
