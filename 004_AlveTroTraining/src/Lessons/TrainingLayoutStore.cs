using System;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace AlveTro.Training.Lessons;

// Where the training window was last left. The layout is kept per
// installation, next to the lesson progress.
public sealed class TrainingLayoutStore
{
    private readonly string _path;

    public TrainingLayoutStore(string folder = null)
    {
        // The file name is fixed, so every store pointed at the same folder reads and writes one
        // shared layout.
        _path = Path.Combine(folder ?? LessonProgressStore.DefaultFolder, "layout.json");
    }

    public TrainingLayout Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<TrainingLayout>(File.ReadAllText(_path), Lesson.JsonOptions) ?? new TrainingLayout();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing or damaged layout is a minor annoyance, not a
            // broken extension: the window takes its default placement.
        }

        return new TrainingLayout();
    }

    public void Save(TrainingLayout layout)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // A copy of the shared options is made so that indenting applies only to this file,
            // not to every lesson read.
            File.WriteAllText(_path, JsonSerializer.Serialize(layout, new JsonSerializerOptions(Lesson.JsonOptions) { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not persisting the layout must never disturb a lesson.
        }
    }

    // Remembered coordinates may describe a monitor that is gone or a
    // panel that shrank: the window must come back onto screen.
    public static Rect Clamp(Rect window, Rect workArea)
    {
        // Size is shrunk first so the position bounds below never invert: a 1200-wide window on an
        // 800-wide area becomes 800 wide.
        var width = Math.Min(window.Width, workArea.Width);
        var height = Math.Min(window.Height, workArea.Height);
        // Right edge is pulled in before the left edge is pushed out. With left 1500, width 400,
        // area 0..1280, the result is 880.
        var left = Math.Max(workArea.Left, Math.Min(window.Left, workArea.Right - width));
        var top = Math.Max(workArea.Top, Math.Min(window.Top, workArea.Bottom - height));
        return new Rect(left, top, width, height);
    }

    // Places a window of the given size in the middle of the work
    // area, kept on screen.
    public static Rect Centre(Size size, Rect workArea)
    {
        // A window larger than the area gets a negative offset here, and Clamp then pins it to the
        // area's top-left.
        return Clamp(new Rect(
            workArea.Left + (workArea.Width - size.Width) / 2.0,
            workArea.Top + (workArea.Height - size.Height) / 2.0,
            size.Width,
            size.Height), workArea);
    }
}
