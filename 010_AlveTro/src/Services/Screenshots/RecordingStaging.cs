using System.Text.Json;
using System.Text.Json.Serialization;
using AlveTro.Training.Lessons;

namespace AlveTro.Services.Screenshots;

/// <summary>
/// The staging file of a recording run (training-videos/staging.json): for every tour, what the
/// demo screen must show before it is filmed.
/// <code>
/// { "lessons": {
///     "price-changes": { "skuView": "VEND", "futurePriceSetTo": "Zone A", "firstRows": 20,
///                        "minFuturePriced": 5, "minMoving": 3 },
///     "main-window":   { "reason": "only needs a populated grid" } } }
/// </code>
/// </summary>
public sealed class RecordingStaging
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    [JsonPropertyName("lessons")]
    public Dictionary<string, RecordingStage> Lessons { get; set; } = new();

    public static RecordingStaging Load(string path)
    {
        var staging = JsonSerializer.Deserialize<RecordingStaging>(File.ReadAllText(path), JsonOptions)
                      ?? throw new InvalidDataException($"The staging file '{path}' is empty.");
        // Lesson ids are matched the way the catalog matches them: case-insensitively.
        staging.Lessons = new Dictionary<string, RecordingStage>(staging.Lessons ?? new(), StringComparer.OrdinalIgnoreCase);
        return staging;
    }

    /// <summary>
    /// Why the tour cannot be filmed against this staging, or null when it can: it needs an entry,
    /// and an entry that asks for nothing must say why.
    /// </summary>
    public string? WhyNoStage(string lessonId)
    {
        if (!Lessons.TryGetValue(lessonId, out var stage))
            return "staging.json has no entry for it";

        if (!stage.HasRequirements && string.IsNullOrWhiteSpace(stage.Reason))
            return "its staging.json entry asks for nothing and gives no reason";

        if (!string.IsNullOrWhiteSpace(stage.SkuView) && stage.SkuViewIndex is null)
            return $"its staging.json skuView '{stage.SkuView}' is not a SKU view (VEND, NON or ALL)";

        return null;
    }

    public RecordingStage For(string lessonId) =>
        Lessons.TryGetValue(lessonId, out var stage)
            ? stage
            : throw new KeyNotFoundException($"staging.json has no entry for '{lessonId}'.");
}

/// <summary>
/// What one tour needs on screen: the SKU view and Set Future Price to level to show, and how many
/// of the first rows must be locked, zone priced, future priced, moving or MAP priced.
/// </summary>
public sealed class RecordingStage
{
    /// <summary>The SKU view: VEND (vendor items), NON (non-vendor) or ALL, or its index.</summary>
    public string? SkuView { get; set; }

    /// <summary>The Set Future Price to level, by its display text.</summary>
    public string? FuturePriceSetTo { get; set; }

    /// <summary>How many rows from the top of the grid are checked.</summary>
    public int FirstRows { get; set; } = 20;

    public int MinLocked { get; set; }
    public int MinZonePriced { get; set; }
    public int MinFuturePriced { get; set; }
    public int MinMoving { get; set; }
    public int MinMapPriced { get; set; }

    /// <summary>Why a tour that asks for no particular rows only needs a populated grid.</summary>
    public string? Reason { get; set; }

    [JsonIgnore]
    public bool HasRequirements =>
        MinLocked > 0 || MinZonePriced > 0 || MinFuturePriced > 0 || MinMoving > 0 || MinMapPriced > 0;

    /// <summary>The main window's SKU view index (0 vendor, 1 non-vendor, 2 all); null when none is asked for.</summary>
    [JsonIgnore]
    public int? SkuViewIndex => SkuView?.Trim().ToUpperInvariant() switch
    {
        null or "" => null,
        "VEND" or "VENDOR" or "PRIMARY" or "0" => 0,
        "NON" or "NONVENDOR" or "NON-VENDOR" or "NONPRIMARY" or "1" => 1,
        "ALL" or "2" => 2,
        _ => null,
    };
}

/// <summary>One grid row as the stage check reads it.</summary>
public sealed record StagedRow(
    string? Lock,
    string? HasZonePricing,
    string? VendorOwned,
    decimal? FuturePrice,
    string? FuturePriceChangeDirection,
    decimal? Sybefen_MapPriceAmt);

/// <summary>Judges whether the rows on screen give a tour what its stage asks for.</summary>
public static class RecordingStageCheck
{
    /// <summary>
    /// What is missing, in the data's own terms, or null when the screen is ready. An empty grid
    /// is never ready.
    /// </summary>
    public static string? WhyNotReady(RecordingStage stage, IReadOnlyList<StagedRow> rows)
    {
        if (rows.Count == 0)
            return "the main grid shows no rows";

        if (!stage.HasRequirements)
            return null;

        var problems = new List<string>();
        Check(problems, stage.MinLocked, rows.Count(r => IsYes(r.Lock)), "locked");
        Check(problems, stage.MinZonePriced, rows.Count(r => IsYes(r.HasZonePricing)), "zone priced");
        Check(problems, stage.MinFuturePriced, rows.Count(r => r.FuturePrice is > 0), "future priced");
        Check(problems, stage.MinMoving, rows.Count(r => !string.IsNullOrEmpty(r.FuturePriceChangeDirection)), "moving (future price up or down)");
        Check(problems, stage.MinMapPriced, rows.Count(r => r.Sybefen_MapPriceAmt is > 0), "MAP priced");

        return problems.Count == 0
            ? null
            : $"of the first {rows.Count} rows, {string.Join("; ", problems)}";
    }

    private static void Check(List<string> problems, int wanted, int found, string what)
    {
        if (wanted > 0 && found < wanted)
            problems.Add($"{found} are {what} (needs {wanted})");
    }

    private static bool IsYes(string? value) =>
        value?.Trim().ToUpperInvariant() is "Y" or "YES" or "TRUE" or "1";
}

/// <summary>Which catalog tours the recorder may film on a given demo.</summary>
public static class LessonRecordingPolicy
{
    /// <summary>
    /// Why the lesson cannot be filmed on this demo, or null when it can: guides are performed by
    /// the user, and a tour meant for another vendor or point of sale would show the wrong screens.
    /// </summary>
    public static string? WhyNotRecordable(LessonCatalogEntry lesson, TrainingContext demo)
    {
        if (lesson.IsGuide)
            return "it is a guide. A guide is performed by the user, and the recorder only films tours";

        if (!lesson.Audience.Matches(demo))
            return $"it is meant for {lesson.Audience}, not this demo (vendor {demo.Vendor ?? "unknown"}, point of sale {demo.PointOfSale ?? "unknown"})";

        return null;
    }
}
