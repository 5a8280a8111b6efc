using System.IO;
using System.Text.Json;

namespace AlveTro.Training.Lessons;

/// <summary>
/// The lessons on offer, in the catalog's order, and the series they form. catalog.json:
/// <code>
/// { "series": { "basics": "AlveTro basics" },
///   "lessons": [ { "id": "...", "number": 1, "title": "...", "summary": "...", "topic": "...",
///                  "file": "lessons/....json", "isGuide": false, "changesData": false,
///                  "series": "basics", "part": 1, "docSlug": "...",
///                  "audience": { "vendors": [], "pointsOfSale": [] } } ] }
/// </code>
/// </summary>
public sealed class LessonCatalog
{
    public const string FileName = "catalog.json";

    private readonly IReadOnlyDictionary<string, string> _seriesTitles;

    public LessonCatalog(IEnumerable<LessonCatalogEntry> lessons, IReadOnlyDictionary<string, string>? seriesTitles = null)
    {
        // Ordered by number (stable, so equal numbers keep the file's order); a repeated id keeps
        // its first entry.
        Lessons = lessons
            .Where(e => !string.IsNullOrWhiteSpace(e.Id))
            .DistinctBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .OrderBy(e => e.Number)
            .ToList();
        _seriesTitles = seriesTitles ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public static LessonCatalog Empty { get; } = new(Array.Empty<LessonCatalogEntry>());

    public IReadOnlyList<LessonCatalogEntry> Lessons { get; }

    /// <summary>
    /// Entries without an id or a file are left out. Throws JsonException for malformed JSON and
    /// InvalidDataException for a document that holds no catalog.
    /// </summary>
    public static LessonCatalog Parse(string json)
    {
        var file = JsonSerializer.Deserialize<CatalogFile>(json, Lesson.JsonOptions)
            ?? throw new InvalidDataException("The catalog file holds no catalog.");
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, title) in file.Series ?? new())
            titles.TryAdd(id, title);

        var entries = new List<LessonCatalogEntry>();
        foreach (var entry in file.Lessons ?? new())
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.Id) || string.IsNullOrWhiteSpace(entry.File)) continue;
            // "audience": null is the same as no audience: everyone.
            entry.Audience ??= new LessonAudience();
            entries.Add(entry);
        }

        return new LessonCatalog(entries, titles);
    }

    /// <summary>The lessons meant for this context; the series titles are kept.</summary>
    public LessonCatalog For(TrainingContext context) =>
        new(Lessons.Where(e => e.Audience.Matches(context)), _seriesTitles);

    /// <summary>Case-insensitive, surrounding spaces ignored; null for a blank or unknown id.</summary>
    public LessonCatalogEntry? FindById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var wanted = id.Trim();
        return Lessons.FirstOrDefault(e => string.Equals(e.Id, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The first lesson, in catalog order, that teaches this documentation page.</summary>
    public LessonCatalogEntry? FindBySlug(string docSlug)
    {
        if (string.IsNullOrWhiteSpace(docSlug)) return null;
        return Lessons.FirstOrDefault(e => string.Equals(e.DocSlug, docSlug.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The parts of the entry's series in part order; empty for a lesson in no series.</summary>
    public IReadOnlyList<LessonCatalogEntry> SeriesOf(LessonCatalogEntry entry)
    {
        if (!entry.IsInSeries) return Array.Empty<LessonCatalogEntry>();
        return Lessons
            .Where(e => e.IsInSeries && string.Equals(e.Series, entry.Series, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Part)
            .ToList();
    }

    /// <summary>The next part of the entry's series; null after the last part and outside a series.</summary>
    public LessonCatalogEntry? Next(LessonCatalogEntry entry) =>
        SeriesOf(entry).FirstOrDefault(e => e.Part > entry.Part);

    /// <summary>The part before the entry in its series; null at the first part and outside a series.</summary>
    public LessonCatalogEntry? Previous(LessonCatalogEntry entry) =>
        SeriesOf(entry).LastOrDefault(e => e.Part < entry.Part);

    /// <summary>The series' title from the catalog's series list, else its id; null outside a series.</summary>
    public string? SeriesTitleOf(LessonCatalogEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Series)) return null;
        return _seriesTitles.TryGetValue(entry.Series, out var title) && !string.IsNullOrWhiteSpace(title)
            ? title
            : entry.Series;
    }

    private sealed class CatalogFile
    {
        public Dictionary<string, string>? Series { get; set; }
        public List<LessonCatalogEntry?>? Lessons { get; set; }
    }
}
