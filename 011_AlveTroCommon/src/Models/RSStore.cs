/*
 * Holds one store record as plain settable properties: store identifiers, organization and vendor
 * links, billing and status flags, DRAVEZA mailbox name and password, address and contact fields,
 * and optional coordinates. No property is checked or derived from another, so whoever fills the
 * object keeps the values consistent.
 */
using AlveTro.Common.Extensions;
using System;

namespace AlveTro.Common.Models
{
    public class RSStore
    {
        public bool BillDirect { get; set; }
        public int? BillingMethodId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpDate { get; set; }
        public string? Manager { get; set; }
        public string? Name { get; set; }
        public int OrganizationID { get; set; }
        public string? Owner { get; set; }
        /// <summary>
        /// Typed as object rather than string or int, so callers must check the runtime type before
        /// using it.
        /// </summary>
        public object? ParentStoreNumber { get; set; }
        public string? POSStoreNumber { get; set; }
        public bool PrimaryStore { get; set; }
        public string? RSC { get; set; }
        public int StoreId { get; set; }
        public string? StoreNumber { get; set; }
        public int? StoreStatus { get; set; }
        public int VendorId { get; set; }
        public bool UseDRAVEZAMailbox { get; set; }
        public string? DRAVEZAMailboxName { get; set; }
        public string? DRAVEZAMailboxPassword { get; set; }
        /// <summary>
        /// Stored separately; nothing in this class computes it from StoreNumber.
        /// </summary>
        public string? StoreNumberFormatted { get; set; }
        public string? Address1 { get; set; }
        public string? Address2 { get; set; }
        public string? City { get; set; }
        public string? StateID { get; set; }
        public string State { get; set; }
        public string? Zip { get; set; }
        public string? PhoneNumber { get; set; }
        public string CountryID { get; set; }
        public string Country { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
    }

}
