namespace AlveTro.Training.Lessons;

/// <summary>
/// Who the program is set up for: its vendor, point of sale, store and organization. A value the
/// host does not know is null.
/// </summary>
public sealed record TrainingContext(
    string? Vendor,
    string? PointOfSale,
    string? Store,
    int? OrganizationId)
{
    /// <summary>Nothing known: only the lessons meant for everyone match it.</summary>
    public static TrainingContext Unknown { get; } = new(null, null, null, null);
}
