/*
 * Describes one current item row keyed by Sku and Rsc, combining descriptive strings, prices, cost
 * figures, status flags and timestamps in one flat object with no behavior. Every property is
 * nullable, so a missing value reads as null rather than a default, and the class leaves all
 * validation to its users.
 */
using System;

namespace AlveTro.Data.Entities.Models
{
    public class SybefenCurrent
    {
        public string? Sku { get; set; }
        public string? Rsc { get; set; }
        public string? Description { get; set; }
        public decimal? SybefenRetail { get; set; }
        public decimal? Level1 { get; set; }
        public decimal? Level2 { get; set; }
        public string? VendorNumber { get; set; }
        public string? VendorName { get; set; }
        public string? Department { get; set; }
        public string? MC { get; set; }
        public string? PG { get; set; }
        /// <summary>
        /// DOM, RDOM, DealerCost and HC are double while the retail and level prices are decimal;
        /// C# has no implicit conversion between the two, so mixing them in arithmetic needs an
        /// explicit cast.
        /// </summary>
        public double? DOM { get; set; }
        public int? RU { get; set; }
        public double? RDOM { get; set; }
        public double? DealerCost { get; set; }
        public double? HC { get; set; }
        public string? PrivateLabel { get; set; }
        public string? PricingStrategy { get; set; }
        public string? VC { get; set; }
        public string? Conv { get; set; }
        public string? Nbr { get; set; }
        public string? Sup { get; set; }
        public string? Ult { get; set; }
        public string? MfgNumber { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? LastUpdate { get; set; }
        public DateTime? LastPriceChange { get; set; }
        /// <summary>
        /// These flags are nullable bools, so null stays distinct from false and any check must
        /// handle all three states.
        /// </summary>
        public bool? InUpdate { get; set; }
        public bool? Active { get; set; }
        public int? RSCCount { get; set; }
        public string? ParentRSC { get; set; }
        public DateTime? MSUChangeDate { get; set; }
        public decimal? MSURetail { get; set; }
        public decimal? MSURetailPrior { get; set; }
        /// <summary>
        /// The New fields sit beside SybefenRetail, Level1 and Level2 as a separate set of prices.
        /// </summary>
        public decimal? SybefenRetailNew { get; set; }
        public decimal? Level1New { get; set; }
        public decimal? Level2New { get; set; }
        public bool? KVISku { get; set; }
        public bool? KVCSku { get; set; }
        public bool? Discontinued { get; set; }
        public DateTime? DiscontinuedDate { get; set; }
        public byte[]? RowVersion { get; set; }
        public bool? IsDeleted { get; set; }
        public DateTime? DeleteDate { get; set; }
    }
}
