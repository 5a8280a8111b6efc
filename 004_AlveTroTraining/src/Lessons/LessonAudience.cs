namespace AlveTro.Training.Lessons;

/// <summary>
/// Whom a lesson is for. An empty list means any: a lesson with no vendors and no points of sale
/// is for everyone. A listed value matches a context only when the context knows that value.
/// </summary>
public sealed class LessonAudience
{
    public List<string> Vendors { get; set; } = new();
    public List<string> PointsOfSale { get; set; } = new();

    public bool Matches(TrainingContext context) =>
        Allows(Vendors, context.Vendor) && Allows(PointsOfSale, context.PointOfSale);

    private static bool Allows(List<string>? allowed, string? value) =>
        allowed is null || allowed.Count == 0
        || (value is not null && allowed.Contains(value, StringComparer.OrdinalIgnoreCase));

    public override string ToString()
    {
        var parts = new List<string>();
        if (Vendors is { Count: > 0 }) parts.Add("vendors " + string.Join(", ", Vendors));
        if (PointsOfSale is { Count: > 0 }) parts.Add("points of sale " + string.Join(", ", PointsOfSale));
        return parts.Count == 0 ? "everyone" : string.Join("; ", parts);
    }
}
