using System.Text.Json.Serialization;

namespace AlveTro.Training.Lessons;

/// <summary>
/// A lesson as the catalog lists it: enough to show, search and order it without reading its
/// file. A lesson in a series has the series' id and its part number within it.
/// </summary>
public sealed class LessonCatalogEntry
{
    public string Id { get; set; } = string.Empty;

    // The catalog's order; also what a lesson can be started by in the lesson-id box.
    public int Number { get; set; }

    public string Title { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? Topic { get; set; }

    // The lesson file, relative to the content folder, '/'-separated.
    public string File { get; set; } = string.Empty;

    // A guide walks the player through doing the work themselves on the program's own screen;
    // a lesson shows it.
    public bool IsGuide { get; set; }

    // Whether following the lesson changes the player's data.
    public bool ChangesData { get; set; }

    public string? Series { get; set; }
    public int? Part { get; set; }

    // The documentation page this lesson teaches, as the program's help buttons name it.
    public string? DocSlug { get; set; }

    public LessonAudience Audience { get; set; } = new();

    [JsonIgnore]
    public bool IsInSeries => !string.IsNullOrWhiteSpace(Series) && Part.HasValue;

    [JsonIgnore]
    public string KindLabel => IsGuide ? "Guide" : "Lesson";

    [JsonIgnore]
    public string TopicOrDefault => string.IsNullOrWhiteSpace(Topic) ? "General" : Topic;

    public override string ToString() => $"{Id} ({Title})";
}
