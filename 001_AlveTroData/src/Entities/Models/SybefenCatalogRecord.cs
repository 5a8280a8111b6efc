/*
 * Carries one catalog row per Sku as a flat set of nullable strings, plus create, update, change
 * and delete timestamps and a byte-array row version; it holds no logic, so all checks on its
 * values are left to callers.
 */
using System;

namespace AlveTro.Data.Entities.Models
{
    public class SybefenCatalogRecord
    {
        public string? Sku { get; set; }
        public string? Description { get; set; }
        public string? MC { get; set; }
        public string? PG { get; set; }
        public string? PricingStrategy { get; set; }
        public string? VendorNumber { get; set; }
        public string? VendorName { get; set; }
        public string? RDOM { get; set; }
        public string? DOM { get; set; }
        public string? VC { get; set; }
        public string? Conv { get; set; }
        public string? Nbr { get; set; }
        public string? Sup { get; set; }
        public string? Ult { get; set; }
        public string? ParentRSC { get; set; }
        public string? Department { get; set; }
        /// <summary>
        /// CreateDate and LastUpdate are not nullable, so an unassigned record carries
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime? ChangeDate { get; set; }
        public DateTime? DeleteDate { get; set; }
        public byte[]? RowVersion { get; set; }
    }
}
