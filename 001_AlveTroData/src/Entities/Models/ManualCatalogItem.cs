/*
 * Records one manually added catalog item for a store, with vendor type, description and a
 * creation date.
 */
namespace AlveTro.Data.Entities.Models;

public class ManualCatalogItem
{
    public int Id { get; set; }
    public string? Sku { get; set; }
    public string? Store { get; set; }
    public string? VendorType { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// CreateDate is not nullable and has no default, so it reads as DateTime.MinValue until set.
    /// </summary>
    public DateTime CreateDate { get; set; }
}
