using System.IO;
using System.Text.Json;

namespace AlveTro.Training.Lessons;

// How far each lesson got: the step last entered, whether it was finished, and when. Kept per
// installation in progress.json, written on every change.
public sealed class LessonProgressStore
{
    public const string FileName = "progress.json";

    // The program's per-installation data folder (ProgramData\LorraBex\AlveTro), Training below it.
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorraBex", "AlveTro", "Training");

    private readonly string _path;
    private readonly Dictionary<string, LessonProgress> _entries;

    public LessonProgressStore(string? folder = null)
    {
        _path = Path.Combine(folder ?? DefaultFolder, FileName);
        _entries = Read();
    }

    /// <summary>Null for a lesson never started, or reset since.</summary>
    public LessonProgress? Get(string lessonId)
    {
        lock (_entries)
            return _entries.GetValueOrDefault(lessonId);
    }

    /// <summary>The lesson is at this step now; a lesson once finished stays finished.</summary>
    public void SaveStep(string lessonId, int step) =>
        Update(lessonId, old => new LessonProgress(step, old?.Done ?? false, DateTime.UtcNow));

    public void MarkDone(string lessonId) =>
        Update(lessonId, old => new LessonProgress(old?.Step ?? 0, true, DateTime.UtcNow));

    /// <summary>Forgets the lesson, as if it had never been started.</summary>
    public void Reset(string lessonId)
    {
        lock (_entries)
        {
            if (_entries.Remove(lessonId)) Write();
        }
    }

    private void Update(string lessonId, Func<LessonProgress?, LessonProgress> change)
    {
        lock (_entries)
        {
            _entries[lessonId] = change(_entries.GetValueOrDefault(lessonId));
            Write();
        }
    }

    private Dictionary<string, LessonProgress> Read()
    {
        try
        {
            if (File.Exists(_path)
                && JsonSerializer.Deserialize<Dictionary<string, LessonProgress>>(File.ReadAllText(_path), Lesson.JsonOptions) is { } saved)
                return new Dictionary<string, LessonProgress>(saved.Where(p => p.Value is not null), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            // Damaged or unreadable progress starts over rather than breaking training.
        }

        return new Dictionary<string, LessonProgress>(StringComparer.OrdinalIgnoreCase);
    }

    private void Write()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries, Lesson.JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not persisting progress must never disturb a lesson.
        }
    }
}

/// <summary>Step is zero-based; UpdatedUtc is when the step was entered or the lesson finished.</summary>
public sealed record LessonProgress(int Step, bool Done, DateTime UpdatedUtc);
