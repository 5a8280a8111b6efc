/*
 * Maps a FromValue to ToValue range to a single SetToValue under one rounding scheme.
 */
namespace AlveTro.Data.Entities.Models;

public class RoundingPoint
{
    public int RoundingPointId { get; set; }

    public decimal FromValue { get; set; }

    public decimal ToValue { get; set; }

    public decimal SetToValue { get; set; }

    public int RoundingSchemeId { get; set; }

    public RoundingScheme RoundingScheme { get; set; }
}
