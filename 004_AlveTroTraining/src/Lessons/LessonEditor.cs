using System.IO;
using System.Speech.Synthesis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveTro.Training.Speech;

namespace AlveTro.Training.Lessons;

/// <summary>
/// Rewording a step from inside a running lesson, on a machine that has the lessons' source (a
/// checkout holding this project's Content folder). The new words are rendered to audio with the
/// source's pronunciations (pronunciations.json), read back to the author, and on approval written
/// into the step in the lesson's own source file and into the content folder, together with the
/// very recording that was heard.
/// </summary>
public sealed class LessonEditor
{
    private const string AudioFolder = "audio";
    private const string ProjectFile = "AlveTro.Training.csproj";

    private readonly string _sourceFolder;
    private readonly string _contentFolder;

    public LessonEditor(string sourceFolder, string contentFolder)
    {
        _sourceFolder = sourceFolder;
        _contentFolder = contentFolder;
    }

    /// <summary>
    /// The lessons' source: walking up from the program's folder, the Content folder (with its
    /// catalog.json) beside the first AlveTro.Training.csproj found in a folder or one of its
    /// direct subfolders. Null on an installed machine, where editing stays off.
    /// </summary>
    public static string? FindSourceFolder()
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1, IgnoreInaccessible = true };
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            IEnumerable<string> projects;
            try
            {
                projects = Directory.EnumerateFiles(dir.FullName, ProjectFile, options).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var project in projects)
            {
                var content = Path.Combine(Path.GetDirectoryName(project)!, "Content");
                if (File.Exists(Path.Combine(content, LessonCatalog.FileName))) return content;
            }
        }

        return null;
    }

    /// <summary>
    /// Renders the words and returns the audio file. The file is named by the hash of the words
    /// and the pronunciations they use, so a reading already rendered is not rendered again.
    /// </summary>
    public async Task<string> PreviewAsync(string say, CancellationToken cancellationToken)
    {
        var pronunciations = PronunciationList.Load(_sourceFolder);
        var path = Path.Combine(_contentFolder, AudioFolder, "preview", pronunciations.SpokenHash(say) + ".wav");
        if (File.Exists(path)) return path;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var body = pronunciations.ToSsmlBody(say);
        var temp = path + ".rendering";
        // Rendered off the UI thread; the finished file is moved into place whole, so a failed
        // render never leaves a half file under the cached name.
        await Task.Run(() => Render(body, temp), cancellationToken);
        File.Move(temp, path, overwrite: true);
        return path;
    }

    /// <summary>
    /// Writes the step's new title and words, and the approved recording, into the lesson's
    /// source file and into the content folder, and returns the recording's published path.
    /// </summary>
    public async Task<string> ApproveAsync(string file, int stepIndex, string title, string say, string previewPath, CancellationToken cancellationToken)
    {
        var relativeAudio = AudioFolder + "/" + Path.GetFileName(previewPath);
        var sourceFile = Path.Combine(_sourceFolder, ToLocal(file));
        if (!File.Exists(sourceFile))
            throw new FileNotFoundException($"The lesson source has no '{file}'.", sourceFile);

        var root = JsonNode.Parse(
                await File.ReadAllTextAsync(sourceFile, cancellationToken),
                new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
            ?? throw new InvalidDataException($"'{file}' holds no lesson.");
        if (root["steps"] is not JsonArray steps || stepIndex < 0 || stepIndex >= steps.Count || steps[stepIndex] is not JsonObject step)
            throw new InvalidDataException($"'{file}' has no step {stepIndex + 1}.");

        step["title"] = title.Trim();
        step["say"] = say.Trim();
        step["audio"] = relativeAudio;
        var json = root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });

        // The recording goes in before the lesson that names it, in both places.
        var published = Path.Combine(_contentFolder, ToLocal(relativeAudio));
        foreach (var (folder, audio) in new[] { (_sourceFolder, Path.Combine(_sourceFolder, ToLocal(relativeAudio))), (_contentFolder, published) })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(audio)!);
            if (!string.Equals(Path.GetFullPath(previewPath), Path.GetFullPath(audio), StringComparison.OrdinalIgnoreCase))
                File.Copy(previewPath, audio, overwrite: true);

            var lessonPath = Path.Combine(folder, ToLocal(file));
            Directory.CreateDirectory(Path.GetDirectoryName(lessonPath)!);
            await File.WriteAllTextAsync(lessonPath, json, cancellationToken);
        }

        return published;
    }

    private static void Render(string ssmlBody, string path)
    {
        using var synth = new SpeechSynthesizer();
        // The same voice the narrator prefers: a neural ("Natural") English voice, else Zira,
        // else the machine's default.
        var voice = synth.GetInstalledVoices()
            .Where(v => v.Enabled && v.VoiceInfo.Culture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => v.VoiceInfo.Name.Contains("Natural", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(v => v.VoiceInfo.Name.Contains("Zira", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
        if (voice is not null) synth.SelectVoice(voice.VoiceInfo.Name);

        synth.SetOutputToWaveFile(path);
        synth.SpeakSsml(
            "<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\""
            + synth.Voice.Culture.Name + "\">" + ssmlBody + "</speak>");
        // Releases the file before it is moved into place.
        synth.SetOutputToNull();
    }

    private static string ToLocal(string relative) =>
        relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
}
