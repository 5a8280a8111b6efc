/*
 * Holds one SKU's prices in a numbered zone: retail, two levels and an MSU retail. All are
 * non-nullable decimals that start at zero.
 */
namespace AlveTro.Data.Entities.Models
{
    public class SybefenZoneRecord
    {
        public int Zone { get; set; }
        public string Sku { get; set; }
        public decimal Retail { get; set; }
        public decimal Level1 { get; set; }
        public decimal Level2 { get; set; }
        public decimal MSURetail { get; set; }

        /// <summary>
        /// The non-nullable dates have no defaults, so they read as DateTime.MinValue until set.
        /// </summary>
        public DateTime CreateDate { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime? DeleteDate { get; set; }

        public byte[]? RowVersion { get; set; }
    }
}
