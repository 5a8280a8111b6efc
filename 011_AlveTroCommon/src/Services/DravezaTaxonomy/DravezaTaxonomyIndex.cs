using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.DravezaTaxonomy;

/// <summary>
/// An in-memory index over the DRAVEZA taxonomy path list.
///
/// The UI offers four linked multi-select boxes (Number1..4). A value chosen in one box narrows
/// the values that appear in the boxes right of it, so the boxes always present a tree in which
/// every offered row leads to at least one real path. Each path holds the four taxonomy numbers
/// and the four descriptions.
///
/// This class is that index. It is pure logic: <see cref="DravezaTaxonomyPath"/> and the enums
/// cross the boundary.
/// </summary>
public sealed class DravezaTaxonomyIndex
{
    /// <summary>
    /// Ordinal, case-insensitive matching is shared by the description map, the allowed-value sets
    /// and the filters, so "abc" and "ABC" count as one value everywhere.
    /// </summary>
    private static readonly StringComparer ValueComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>The sentinel a selection box uses for "this taxonomy field not set".</summary>
    public const string Blank = "BLANK";

    // The wire-format parameter names.
    private static readonly Dictionary<string, DravezaTaxonomyField> FieldsByName =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["DRAVEZA_Taxonomy1"] = new DravezaTaxonomyField(1),
            ["DRAVEZA_Taxonomy2"] = new DravezaTaxonomyField(2),
            ["DRAVEZA_Taxonomy3"] = new DravezaTaxonomyField(3),
            ["DRAVEZA_Taxonomy4"] = new DravezaTaxonomyField(4),
            ["DRAVEZA_Taxonomy1Desc"] = new DravezaTaxonomyField(1, isDescription: true),
            ["DRAVEZA_Taxonomy2Desc"] = new DravezaTaxonomyField(2, isDescription: true),
            ["DRAVEZA_Taxonomy3Desc"] = new DravezaTaxonomyField(3, isDescription: true),
            ["DRAVEZA_Taxonomy4Desc"] = new DravezaTaxonomyField(4, isDescription: true),
        };

    private readonly List<DravezaTaxonomyPath> paths;
    // Number -> description, taken from every path.
    private readonly Dictionary<string, string> descriptionByNumber =
        new(ValueComparer);

    /// <param name="paths">
    /// Every row of the DRAVEZATaxonomy path list. Values are normalised and duplicates are collapsed.
    /// </param>
    public DravezaTaxonomyIndex(IEnumerable<DravezaTaxonomyPath> paths)
    {
        // Distinct relies on DravezaTaxonomyPath equality over the normalised fields, so rows that
        // differ only in padding or in text past 50 characters collapse into one.
        this.paths = paths.Select(Normalize).Distinct().ToList();

        foreach (DravezaTaxonomyPath path in this.paths)
        {
            for (int level = 1; level <= 4; level++)
            {
                string number = path.Value(new DravezaTaxonomyField(level));
                string description = path.Value(new DravezaTaxonomyField(level, isDescription: true));

                // A number without a description (or the reverse) adds no entry, so such a number
                // labels as the bare number.
                if (number.Length > 0 && description.Length > 0)
                {
                    // TryAdd = first wins.
                    descriptionByNumber.TryAdd(number, description);
                }
            }
        }
    }

    /// <summary>How many distinct paths the index holds.</summary>
    public int PathCount => paths.Count;

    /// <summary>The recognised DRAVEZA taxonomy parameter names.</summary>
    public static IReadOnlyCollection<string> FieldNames => FieldsByName.Keys;

    /// <summary>Resolves a wire parameter name such as "DRAVEZA_Taxonomy2Desc" to its level and kind.</summary>
    public static bool TryGetField(string fieldName, out DravezaTaxonomyField field)
    {
        // A null name never reaches the dictionary lookup, which would throw on a null key.
        if (fieldName != null && FieldsByName.TryGetValue(fieldName, out field!))
        {
            return true;
        }

        field = default;
        return false;
    }

    /// <summary>
    /// The field a taxonomy selection box shows, from its main-table field type
    /// (DRAVEZA_Taxonomy1 .. DRAVEZA_Taxonomy4Desc). Any other field type throws.
    /// </summary>
    public static DravezaTaxonomyField FieldOf(MainTableFieldTypeEnum fieldType)
    {
        if (TryGetField(fieldType.ToString(), out DravezaTaxonomyField field))
        {
            return field;
        }

        throw new ArgumentOutOfRangeException(nameof(fieldType), fieldType, "Not a DRAVEZA taxonomy field.");
    }

    /// <summary>
    /// The values a selection box for <paramref name="field"/> should list given the current
    /// selections: the union over every path that passes the selections of the levels left of it.
    ///
    /// A blank slot is returned as <see cref="Blank"/>.
    /// </summary>
    public HashSet<string> AllowedValues(
        DravezaTaxonomyField field,
        IEnumerable<DravezaTaxonomySelection> selections)
    {
        HashSet<string> values = new(ValueComparer);

        // Only selections left of this level filter it, so a box never narrows itself and the user
        // can still pick siblings of its current value.
        foreach (DravezaTaxonomyPath path in AllowedPaths(field.Level, selections))
        {
            // A path with an empty slot at this level shows up as the Blank sentinel, so "not set"
            // is a selectable row.
            values.Add(ToBoxValue(path.Value(field)));
        }

        return values;
    }

    /// <summary>The text a value should be shown as for a display format.</summary>
    public string Label(
        DravezaTaxonomyField field,
        string value,
        TaxonomyDisplayFormat format,
        IEnumerable<DravezaTaxonomySelection> selections)
    {
        return Labeler(field, format, selections)(value);
    }

    /// <summary>
    /// Builds a renderer once so a caller labelling many values of the same level pays the
    /// path-list scan once rather than per value.
    /// </summary>
    public Func<string, string> Labeler(
        DravezaTaxonomyField field,
        TaxonomyDisplayFormat format,
        IEnumerable<DravezaTaxonomySelection> selections)
    {
        // A description can map to several numbers, so the number part of its label is a
        // comma-joined list taken from the allowed paths.
        if (field.IsDescription)
        {
            // Numbers a description maps to, restricted to the paths the selections still allow.
            Dictionary<string, List<string>> allowedNumbers =
                NumbersByDescription(field, AllowedPaths(field.Level, selections));

            // The fallback over every path: a saved value that is no longer offered by any box
            // must still resolve to its own text. Built only when first needed.
            Dictionary<string, List<string>>? allNumbers = null;

            return value =>
            {
                if (IsBlank(value))
                {
                    return Blank;
                }

                string description = value.Trim();

                // A saved description no longer reachable under the current selections falls back
                // to every path; if still unknown it renders with no number, i.e. the description
                // alone.
                if (!allowedNumbers.TryGetValue(description, out List<string>? numbers))
                {
                    // The all-paths map is built once, on the first miss, and reused by later
                    // calls to this renderer.
                    allNumbers ??= NumbersByDescription(field, paths);
                    numbers = allNumbers.TryGetValue(description, out List<string>? all)
                        ? all
                        : [];
                }

                return Format(string.Join(", ", numbers), description, format);
            };
        }

        return value =>
        {
            if (IsBlank(value))
            {
                return Blank;
            }

            string number = value.Trim();

            // The description is resolved against every path, not just the allowed ones: it is a
            // fact about the number ("what does 30043 call itself").
            string description =
                descriptionByNumber.TryGetValue(number, out string? name) ? name : string.Empty;

            return Format(number, description, format);
        };
    }

    /// <summary>Joins a number and a description as the display format asks.</summary>
    public static string Format(string number, string description, TaxonomyDisplayFormat format)
    {
        // When either part is empty the other is returned whatever the format, so no "()" or
        // dangling parentheses appear.
        if (number.Length == 0)
        {
            return description;
        }

        if (description.Length == 0)
        {
            return number;
        }

        return format switch
        {
            TaxonomyDisplayFormat.NumberOnly => number,
            TaxonomyDisplayFormat.DescriptionNumber => $"{description} ({number})",
            TaxonomyDisplayFormat.NumberDescription => $"{number} ({description})",
            _ => description,
        };
    }

    /// <summary>
    /// Whether a format leads with the number, so a menu in that format is sorted by number.
    /// </summary>
    public static bool SortsByNumber(TaxonomyDisplayFormat format)
    {
        return format is TaxonomyDisplayFormat.NumberOnly
            or TaxonomyDisplayFormat.NumberDescription;
    }

    /// <summary>
    /// The sort order for labels: leading numbers compared numerically, then the text
    /// case-insensitively, with "BLANK" last.
    /// </summary>
    public static int CompareLabels(string x, string y)
    {
        x ??= string.Empty;
        y ??= string.Empty;

        // "BLANK" sorts after every real value.
        bool xBlank = string.Equals(x, Blank, StringComparison.OrdinalIgnoreCase);
        bool yBlank = string.Equals(y, Blank, StringComparison.OrdinalIgnoreCase);

        if (xBlank || yBlank)
        {
            // false < true, so the blank value sorts after the other; two blanks compare equal.
            return xBlank.CompareTo(yBlank);
        }

        // Numbers decide only when both labels lead with digits and differ; "9 x" sorts before "10
        // x", while equal or absent numbers fall through to the text.
        if (TryLeadingNumber(x, out long xNumber) && TryLeadingNumber(y, out long yNumber) && xNumber != yNumber)
        {
            return xNumber.CompareTo(yNumber);
        }

        return StringComparer.OrdinalIgnoreCase.Compare(x, y);
    }

    private static bool TryLeadingNumber(string text, out long number)
    {
        int end = 0;

        // At most 18 digits, so the value always fits in a long.
        while (end < text.Length && end < 18 && char.IsAsciiDigit(text[end]))
        {
            end++;
        }

        number = 0;
        // A label with no leading digit yields no number, so it is ordered by text alone.
        return end > 0 && long.TryParse(text.AsSpan(0, end), out number);
    }

    /// <summary>
    /// The paths that agree with every selection made at a level left of <paramref name="level"/>.
    /// </summary>
    private IEnumerable<DravezaTaxonomyPath> AllowedPaths(
        int level,
        IEnumerable<DravezaTaxonomySelection> selections)
    {
        // Selections with no values are dropped, so an empty box behaves as no filter at all.
        List<DravezaTaxonomySelection> filters = selections
            .Where(s => s.Field.Level < level && s.Values.Count > 0)
            .ToList();

        if (filters.Count == 0)
        {
            // With no filters the full list itself is returned rather than a copy.
            return paths;
        }

        // A path survives when each filtered field's value is a member of that filter.
        // `Exclude` inverts the membership, so the matching paths are dropped instead of kept.
        var conditions = filters
            .Select(c => (c.Field, c.IsExclude, Values: c.Values.Select(ToPathValue).ToHashSet(ValueComparer)))
            .ToList();

        // The query is lazy and re-runs over the paths each time it is enumerated.
        return paths.Where(path =>
            conditions.All(c => c.Values.Contains(path.Value(c.Field)) == !c.IsExclude));
    }

    private static Dictionary<string, List<string>> NumbersByDescription(
        DravezaTaxonomyField field,
        IEnumerable<DravezaTaxonomyPath> candidates)
    {
        // Descriptions are grouped by their own level's number field, so a level-2 description
        // lists only level-2 numbers.
        DravezaTaxonomyField numberField = field.NumberField;
        Comparer<string> order = Comparer<string>.Create(CompareLabels);

        // Grouping keeps every number a description maps to, in label order.
        return candidates
            .Where(p => p.Value(field).Length > 0 && p.Value(numberField).Length > 0)
            .GroupBy(p => p.Value(field), ValueComparer)
            .ToDictionary(
                g => g.Key,
                g => g.Select(p => p.Value(numberField)).Distinct(ValueComparer).OrderBy(n => n, order).ToList(),
                ValueComparer);
    }

    private static bool IsBlank(string value) =>
        string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), Blank, StringComparison.OrdinalIgnoreCase);

    /// <summary>"BLANK" (a box's value for an unset field) and the stored "" are the same thing.</summary>
    private static string ToPathValue(string boxValue) => IsBlank(boxValue) ? string.Empty : boxValue.Trim();

    /// <summary>
    /// The inverse of ToPathValue: an empty stored value is shown as the Blank sentinel.
    /// </summary>
    private static string ToBoxValue(string pathValue) => pathValue.Length == 0 ? Blank : pathValue;

    private static DravezaTaxonomyPath Normalize(DravezaTaxonomyPath p) => new(
        Clean(p.Number1), Clean(p.Description1),
        Clean(p.Number2), Clean(p.Description2),
        Clean(p.Number3), Clean(p.Description3),
        Clean(p.Number4), Clean(p.Description4));

    private static string Clean(string value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        // Values are capped at 50 characters; trailing spaces left by the cut are removed so that
        // trimmed and cut forms compare equal.
        return trimmed.Length <= 50 ? trimmed : trimmed[..50].TrimEnd();
    }
}
