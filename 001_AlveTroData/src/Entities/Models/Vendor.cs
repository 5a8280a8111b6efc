/*
 * Vendor entity keyed by VendorId, with three optional name forms, an optional RSVendorID and a
 * nullable DeleteDate like the one behind Rsc.Deleted.
 */
namespace AlveTro.Data.Entities.Models;

/// <summary>
/// Vendor Model. Used by SybefenCatalogRecord and SybefenCurrent
/// </summary>
public class Vendor
{
    public int VendorId { get; set; }
    public string? Name { get; set; }
    public string? NameShort { get; set; }
    public string? NameLong { get; set; }
    public int? RSVendorID { get; set; }
    public string? Icon80x80URL { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime LastUpdate { get; set; }
    public DateTime? DeleteDate { get; set; }
}
