namespace AlveTro.Common.Helper;

/// <summary>
/// Policy for a per-store zone override of the Sybefen-assigned zone.
/// </summary>
public static class SybefenZonePolicy
{
    /// <summary>
    /// The "national" zone values, which are always accepted as overrides.
    /// </summary>
    public const int SybefenNationalZone = 99999;
    /// <summary>
    /// Both national values bypass the known-zone list entirely.
    /// </summary>
    public const int NorviNoNationalZone = 41001;

    public static bool IsNationalZone(int zone) =>
        zone == NorviNoNationalZone || zone == SybefenNationalZone;

    /// <summary>
    /// Checks a candidate override against zones that actually exist. No value is valid;
    /// a value must be greater than zero; the two national zones are always accepted. When
    /// <paramref name="knownZones"/> is empty there is nothing to check against and the value
    /// is allowed; otherwise a zone that isn't in the list is rejected.
    /// </summary>
    public static bool TryValidateOverride(int? zone, IReadOnlyCollection<int> knownZones, out string error)
    {
        error = null;
        // Null means no override. It is valid, with error left null.
        if (zone is not { } candidate) return true;

        if (candidate <= 0)
        {
            error = "A zone number must be greater than zero. Clear this to use the Sybefen-assigned zone.";
            return false;
        }
        // Checked before the list, so national zones pass even when absent from knownZones.
        if (IsNationalZone(candidate)) return true;
        // A null list and an empty list both count as nothing loaded.
        if (knownZones is not { Count: > 0 })
        {
            // Nothing loaded to check against — allow through.
            return true;
        }
        if (knownZones.Contains(candidate)) return true;

        error = $"There is no data for zone {candidate}. Enter a valid Sybefen zone, or clear this to use the Sybefen-assigned zone.";
        return false;
    }
}
