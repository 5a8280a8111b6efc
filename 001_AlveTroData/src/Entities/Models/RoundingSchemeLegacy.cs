namespace AlveTro.Data.Entities.Models;

/// <summary>
/// Represents the legacy roundingScheme table structure for migration purposes.
/// This class maps the data that was stored in the LEGACY roundingscheme table
/// (band-based rounding rules with From Sum / To Sum columns).
/// </summary>
public class RoundingSchemeLegacy
{
    /// <summary>
    /// One row per band, so a scheme with several bands repeats its name and dates across rows.
    /// </summary>
    public int Id { get; set; }
    public string SchemeName { get; set; } = null!;
    public DateTime CreateDate { get; set; }
    public DateTime LastUpdate { get; set; }
    public int Levels { get; set; }
    /// <summary>
    /// FromSum and ToSum bound the band this row covers; SetSum is the value applied inside it.
    /// </summary>
    public decimal FromSum { get; set; }
    public decimal ToSum { get; set; }
    public decimal SetSum { get; set; }
    public decimal? UpperLimit { get; set; }
}
