namespace AlveTro.Common.Services.DravezaTaxonomy;

/// <summary>
/// One of the eight DRAVEZA taxonomy fields: the number or the description of level 1 to 4.
/// </summary>
public readonly record struct DravezaTaxonomyField
{
    public DravezaTaxonomyField(int level, bool isDescription = false)
    {
        Level = level;
        IsDescription = isDescription;
    }

    public int Level { get; }

    public bool IsDescription { get; }

    /// <summary>The number field of the same level.</summary>
    public DravezaTaxonomyField NumberField => new(Level);
}

/// <summary>
/// One row of the taxonomy path list: the four numbers and their descriptions.
/// </summary>
public sealed record DravezaTaxonomyPath(
    string Number1, string Description1,
    string Number2, string Description2,
    string Number3, string Description3,
    string Number4, string Description4)
{
    /// <summary>The value this path holds for a field.</summary>
    public string Value(DravezaTaxonomyField field) => (field.Level, field.IsDescription) switch
    {
        (1, false) => Number1,
        (1, true) => Description1,
        (2, false) => Number2,
        (2, true) => Description2,
        (3, false) => Number3,
        (3, true) => Description3,
        (4, false) => Number4,
        (4, true) => Description4,
        _ => throw new ArgumentOutOfRangeException(nameof(field), field.Level, "The taxonomy has levels 1 to 4."),
    };
}

/// <summary>
/// What a selection box has chosen for a field. With IsExclude the values are left out instead
/// of kept.
/// </summary>
public sealed record DravezaTaxonomySelection(DravezaTaxonomyField Field, bool IsExclude, IReadOnlyList<string> Values);
