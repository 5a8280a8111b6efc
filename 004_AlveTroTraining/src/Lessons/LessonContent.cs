using System.IO;
using System.Text.Json;
using AlveTro.Training.Hosting;

namespace AlveTro.Training.Lessons;

/// <summary>
/// Reads the catalog and the lesson files from a content folder: the synced (or edited) copy of
/// the published lessons, laid out as they are published (catalog.json, lesson files, audio/).
/// What the folder lacks is read from the lessons built into this assembly (Content/ in the
/// project), so a machine that has never synced still has them.
/// </summary>
public sealed class LessonContent
{
    // Built-in files are named by this prefix and their path below Content/.
    private const string ResourcePrefix = "AlveTro.Training.Content/";

    public LessonContent(string contentFolder)
    {
        ContentFolder = contentFolder;
    }

    public string ContentFolder { get; }

    /// <summary>
    /// The folder's catalog.json, else the built-in catalog. A catalog that cannot be read is
    /// traced and the built-in one is used instead; with neither, the catalog is empty.
    /// </summary>
    public LessonCatalog LoadCatalog()
    {
        var path = Path.Combine(ContentFolder, LessonCatalog.FileName);
        try
        {
            if (File.Exists(path)) return LessonCatalog.Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            TrainingSignals.Trace?.Invoke($"catalog {path} unreadable ({ex.Message}); using the built-in lessons");
        }

        return ReadBuiltIn(LessonCatalog.FileName) is { } json ? LessonCatalog.Parse(json) : LessonCatalog.Empty;
    }

    /// <summary>
    /// The entry's lesson, from the folder, else built in; FileNotFoundException when it is
    /// neither. The catalog's id is the lesson's id, so progress and the catalog always agree,
    /// and each step's audio becomes a full path under the content folder.
    /// </summary>
    public Lesson LoadLesson(LessonCatalogEntry entry)
    {
        var path = Path.Combine(ContentFolder, ToLocal(entry.File));
        var lesson = File.Exists(path)
            ? Lesson.Load(path)
            : Lesson.Parse(ReadBuiltIn(entry.File)
                ?? throw new FileNotFoundException($"Lesson '{entry.Id}' is neither in the content folder nor built in.", path));

        lesson.Id = entry.Id;
        if (string.IsNullOrWhiteSpace(lesson.Title)) lesson.Title = entry.Title;
        foreach (var step in lesson.Steps)
        {
            if (!string.IsNullOrWhiteSpace(step.Audio) && !Path.IsPathRooted(step.Audio))
                step.Audio = Path.Combine(ContentFolder, ToLocal(step.Audio));
        }

        return lesson;
    }

    private static string ToLocal(string relative) =>
        relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

    private static string? ReadBuiltIn(string relative)
    {
        var wanted = ResourcePrefix + relative.Replace('\\', '/').TrimStart('/');
        var assembly = typeof(LessonContent).Assembly;
        // Resource names carry the build machine's separator, so both sides are compared with '/'.
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase));
        if (name is null) return null;

        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
