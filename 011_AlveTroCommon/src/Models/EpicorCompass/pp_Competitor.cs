/*
 * Describes a competitor with a name, a note, save and scan counters, added and last-shop dates,
 * coordinates and an active flag.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_Competitor
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Note { get; set; }

    public int SaveCount { get; set; }

    public int ScanCount { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime DateAdded { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime DateLastShop { get; set; }

    /// <summary>
    /// Latitude and Longitude are strings, so any numeric use needs parsing first.
    /// </summary>
    public string Latitude { get; set; } = null!;

    public string Longitude { get; set; } = null!;

    public bool? Active { get; set; }
}
