using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveTro.Training.Lessons;

/// <summary>
/// One lesson file: its id, title, steps and, optionally, the lesson it leads on to.
/// <code>
/// { "id": "training-mode", "title": "Training mode", "nextLesson": null,
///   "steps": [ { "title": "...", "say": "...", "audio": "audio/....wav",
///                "target": { "menu": "mnuHelp" }, "waitFor": "Menu:mnuHelp", "autoAdvance": true } ] }
/// </code>
/// </summary>
public sealed class Lesson
{
    /// <summary>
    /// How every training file is read and written: camelCase names read in any casing, comments
    /// and trailing commas allowed, enums by name or number.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    // Overrides the catalog's order: the lesson the Continue button leads to.
    public string? NextLesson { get; set; }

    public List<LessonStep> Steps { get; set; } = new();

    /// <summary>Reads a lesson file as it was published, audio paths left relative.</summary>
    public static Lesson Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// Throws JsonException for malformed JSON and InvalidDataException for a document that holds
    /// no lesson.
    /// </summary>
    public static Lesson Parse(string json)
    {
        var lesson = JsonSerializer.Deserialize<Lesson>(json, JsonOptions)
            ?? throw new InvalidDataException("The lesson file holds no lesson.");
        // A "steps": null or a null step would break every reader: both come out here.
        lesson.Steps = (lesson.Steps ?? new()).Where(s => s is not null).ToList();
        return lesson;
    }
}
