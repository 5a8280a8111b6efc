using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveTro.Services.Screenshots;

/// <summary>
/// True while the app runs as a screenshot capture (<c>--headless Screenshot</c>): startup
/// prompts and timers that would put something else on screen stay quiet. Set at launch,
/// before the main window is shown.
/// </summary>
public static class ScreenshotMode
{
    public static bool IsActive { get; set; }
}

/// <summary>
/// The <c>--screenshot</c> switches: the manifest to run, where the images go, and which
/// screens or shots to take (empty means all).
/// </summary>
public sealed record ScreenshotOptions(string ManifestPath, string? OutputPath, string[] Only)
{
    /// <summary>
    /// The folder the shot files are written under: <c>--out</c> when given, else the
    /// manifest's own folder.
    /// </summary>
    public string OutputRoot =>
        OutputPath ?? Path.GetDirectoryName(Path.GetFullPath(ManifestPath)) ?? Directory.GetCurrentDirectory();

    /// <summary>
    /// The screens to run. With <c>--only</c>, a screen is taken whole when its name is listed,
    /// and otherwise with just the shots whose file (with or without extension) is listed.
    /// </summary>
    public IEnumerable<ScreenshotScreen> Select(ScreenshotManifest manifest)
    {
        if (Only is not { Length: > 0 })
        {
            foreach (var screen in manifest.Screens)
                yield return screen;
            yield break;
        }

        var wanted = new HashSet<string>(Only, StringComparer.OrdinalIgnoreCase);
        foreach (var screen in manifest.Screens)
        {
            if (wanted.Contains(screen.Name))
            {
                yield return screen;
                continue;
            }

            var shots = screen.Shots
                .Where(s => wanted.Contains(s.File) || wanted.Contains(Path.GetFileNameWithoutExtension(s.File)))
                .ToList();
            if (shots.Count > 0)
                yield return screen with { Shots = shots };
        }
    }
}

/// <summary>
/// A screenshot manifest (JSON): the window geometry every coordinate is relative to, the
/// render scale, and the screens to capture.
/// </summary>
public sealed class ScreenshotManifest
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public ScreenshotWindow Window { get; set; } = new();

    /// <summary>Pixels per DIP of a visual capture.</summary>
    public double Scale { get; set; } = 1;

    public List<ScreenshotScreen> Screens { get; set; } = [];

    public static ScreenshotManifest Load(string path) =>
        JsonSerializer.Deserialize<ScreenshotManifest>(File.ReadAllText(path), JsonOptions)
        ?? throw new InvalidDataException($"The screenshot manifest '{path}' is empty.");

    /// <summary>
    /// The full path of a shot file: a rooted file name stays as it is, anything else is
    /// taken relative to <paramref name="outputRoot"/>.
    /// </summary>
    public string ResolveOutputPath(string file, string outputRoot) =>
        Path.GetFullPath(Path.IsPathRooted(file) ? file : Path.Combine(outputRoot, file));
}

/// <summary>The main window's size during a capture run, in DIPs.</summary>
public sealed class ScreenshotWindow
{
    public double Width { get; set; } = 1600;
    public double Height { get; set; } = 1000;
}

/// <summary>
/// One screen of the manifest: what to open, what to set on the view model first, and the
/// shots to take of it.
/// </summary>
public sealed record ScreenshotScreen
{
    public string Name { get; init; } = string.Empty;
    public ScreenshotTarget Open { get; init; }
    public ScreenshotCaptureMode Capture { get; init; }

    /// <summary>The view model method run for <see cref="ScreenshotTarget.Command"/>.</summary>
    public string? Command { get; init; }
    public string? Argument { get; init; }
    public bool ExpectsDialog { get; init; }

    /// <summary>The Options tab header for <see cref="ScreenshotTarget.Options"/>.</summary>
    public string? Tab { get; init; }

    /// <summary>The menu path ("File/Export") for <see cref="ScreenshotTarget.Menu"/>.</summary>
    public string? Menu { get; init; }

    /// <summary>The point of sale the screen needs (display name); others skip it.</summary>
    public string? RequirePos { get; init; }

    /// <summary>View model properties set before the screen opens.</summary>
    public Dictionary<string, string>? Set { get; init; }

    public int SettleMs { get; init; }

    public List<ScreenshotShot> Shots { get; init; } = [];
}

/// <summary>One image of a screen, with its crop, redactions and highlights (in DIPs).</summary>
public sealed class ScreenshotShot
{
    public string File { get; set; } = string.Empty;
    public ScreenshotCrop? Crop { get; set; }
    public List<ScreenshotRedaction>? Redact { get; set; }
    public List<ScreenshotHighlight>? Highlight { get; set; }

    /// <summary>Properties set on the target before the shot.</summary>
    public Dictionary<string, string>? Set { get; set; }

    /// <summary>A method invoked on the target before the shot, with <see cref="Value"/>.</summary>
    public string? Invoke { get; set; }
    public string? Value { get; set; }

    /// <summary>The invoked method opens a dialog, which is what gets captured.</summary>
    public bool OpensDialog { get; set; }

    public int SettleMs { get; set; }
}

public sealed class ScreenshotCrop
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>A box painted over data that must not show, with an optional label.</summary>
public sealed class ScreenshotRedaction
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Fill { get; set; } = "#FFFFFF";
    public string? Text { get; set; }
}

/// <summary>An outlined box with an optional numbered badge at its top-left corner.</summary>
public sealed class ScreenshotHighlight
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Color { get; set; } = "#E53935";
    public string? Label { get; set; }
}
