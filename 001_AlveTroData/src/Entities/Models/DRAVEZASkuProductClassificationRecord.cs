namespace AlveTro.Data.Entities.Models;

/// <summary>
/// Links a SKU to a classification ID.
/// </summary>
public class DRAVEZASkuProductClassificationRecord
{
    // Classification identifiers
    public string? Sku { get; set; }
    /// <summary>
    /// This value matches the ID of a DRAVEZAProductClassificationRecord row.
    /// </summary>
    public string? ProductClassificationID { get; set; }

    public DateTime? LoadDate { get; set; }

    public DateTime? CreateDate { get; set; }

    /// <summary>
    /// A set DeleteDate marks the row as deleted while the row itself is kept.
    /// </summary>
    public DateTime? DeleteDate { get; set; }

    public byte[]? RowVersion { get; set; }
}
