/*
 * Pairs a group number with one SKU and an optional description.
 */
namespace AlveTro.Data.Entities.Models;

public class CustomGroupSku
{
    public int GroupId { get; set; }           // PK
    /// <summary>
    /// The null! initializer only silences the nullable warning, so Sku still holds null until it
    /// is assigned.
    /// </summary>
    public string Sku { get; set; } = null!;   // PK
    public string? Description { get; set; }
}
