namespace AlveTro.Data.Entities.Models;

public class VendorGTIN
{
    /// <summary>
    /// Vendor number, not a navigation to Vendor; no relationship is configured here.
    /// </summary>
    public int Vendor { get; set; }            // pka_pka
    public string Sku { get; set; } = null!;           // sku
    public string Gtin { get; set; } = null!;          // gtin

    // Used by INSERT / UPDATE with OUTPUT
    public byte[]? Rowversion { get; set; }    // rowversion
}
