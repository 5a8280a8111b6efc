/*
 * Holds one store row with a name, codes, a vendor type, an exclusion flag, assigned and override
 * zone numbers, a group name, and create, update and delete dates.
 */
using System;

namespace AlveTro.Data.Entities.Models;

public class Mi9StoreManager
{
    public int Mi9StoreManagerId { get; set; }

    public string Name { get; set; }

    public string BranchCode { get; set; }

    public string VendorStoreNumber { get; set; }

    public int VendorType { get; set; }

    public bool? Excluded { get; set; }

    public string Rsccode { get; set; }

    public int? ZoneNumberAssigned { get; set; }

    public int? ZoneNumberOverride { get; set; }

    public string GroupName { get; set; }

    public DateTime? CreateDate { get; set; }

    public DateTime? LastUpdate { get; set; }

    public DateTime? DeleteDate { get; set; }
}
