/*
 * Item-at-store record in which every property is nullable, a narrower counterpart of Store that
 * shares many of its property names. Here Cost is decimal rather than double, and AVendor and
 * Velocity differ from Store's Avendor and SVelocity, so mapping between the two cannot rely on
 * names alone.
 */
namespace AlveTro.Data.Entities.Models;

public class TransactPosRecord
{
    // Primary Key / Keys
    public string? SKU { get; set; }
    /// <summary>
    /// SKU and StoreNumber are nullable, so the type itself allows a record without its key values.
    /// </summary>
    public string? StoreNumber { get; set; }

    // Basic Info
    public string? Dept { get; set; }
    public string? Class { get; set; }
    public string? Description { get; set; }
    public string? Description2 { get; set; }
    public string? Location { get; set; }

    // Pricing & Inventory
    public decimal? CurrentPrice { get; set; }
    public decimal? OnHand { get; set; }
    public string? PrimeVendor { get; set; }
    public string? AVendor { get; set; }          // Secondary/Alternate Vendor
    public string? ProductGroup { get; set; }

    // Sales History (last 13 periods)
    public decimal? History0 { get; set; }
    public decimal? History1 { get; set; }
    public decimal? History2 { get; set; }
    public decimal? History3 { get; set; }
    public decimal? History4 { get; set; }
    public decimal? History5 { get; set; }
    public decimal? History6 { get; set; }
    public decimal? History7 { get; set; }
    public decimal? History8 { get; set; }
    public decimal? History9 { get; set; }
    public decimal? History10 { get; set; }
    public decimal? History11 { get; set; }
    public decimal? History12 { get; set; }

    // Other Fields
    public decimal? Cost { get; set; }
    public string? Velocity { get; set; }
    public string? AltSku { get; set; }           // Alternative/secondary SKU
}
