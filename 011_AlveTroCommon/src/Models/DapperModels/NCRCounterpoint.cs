/*
 * Describes one row of the NCRCounterpoint table: an item's store, codes, vendor and barcode, its
 * cost and price figures, on-hand quantity, maintenance and sale dates, and history buckets H0 to
 * H12. ID is an identity column generated by the database, so an insert does not need to set it.
 * The class holds no logic.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    [Table("NCRCounterpoint")]
    public class NCRCounterpoint
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }
        public string StoreID { get; set; }
        public string ItemNumber { get; set; }
        public string SKUNumber { get; set; }
        public string ItemDescription { get; set; }
        public string ItemType { get; set; }
        public string CategoryCode { get; set; }
        public string SubcategoryCode { get; set; }
        public string AccountCode { get; set; }
        public string StockUnit { get; set; }
        public string VendorNumber { get; set; }
        public string Barcode { get; set; }
        public bool IsECommerceItem { get; set; }
        /// <summary>
        /// Holds raw bytes rather than a DateTime. Nothing in this class reads or compares them.
        /// </summary>
        public byte[] LastRowTimestamp { get; set; }
        public decimal LastCost { get; set; }
        public decimal RegularPrice { get; set; }
        public decimal Price1 { get; set; }
        public string LocationID { get; set; }
        public decimal QuantityOnHand { get; set; }
        public decimal LastAverageCost { get; set; }
        public decimal AverageCost { get; set; }
        /// <summary>
        /// Only these two dates are nullable. A decimal that is absent reads as zero, so a zero
        /// cost or quantity cannot be told apart from a missing one.
        /// </summary>
        public DateTime? LastMaintenanceDate { get; set; }
        public DateTime? LastSaleDate { get; set; }
        /// <summary>
        /// H0 to H12 give thirteen values, the same count as MainTable's History0 to History12.
        /// </summary>
        public decimal H0 { get; set; }
        public decimal H1 { get; set; }
        public decimal H2 { get; set; }
        public decimal H3 { get; set; }
        public decimal H4 { get; set; }
        public decimal H5 { get; set; }
        public decimal H6 { get; set; }
        public decimal H7 { get; set; }
        public decimal H8 { get; set; }
        public decimal H9 { get; set; }
        public decimal H10 { get; set; }
        public decimal H11 { get; set; }
        public decimal H12 { get; set; }
    }
}
