using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;

namespace AlveTro.Training.Player;

/// <summary>
/// The library face of the training window: the catalog as a tree of rows, narrowed by the
/// filter. The lessons for what is on screen now come first, then each series in part order,
/// then the other lessons under their topics. A row says whether the lesson is a guide, is
/// narrated, was finished or got part way, and which lesson is playing.
/// </summary>
public sealed class LessonLibraryViewModel : INotifyPropertyChanged
{
    private static readonly RelayCommand NoStart = new(() => { }, () => false);

    private readonly LessonCatalog _catalog;
    private readonly LessonProgressStore _progress;
    private readonly Func<IReadOnlyList<string>> _visibleDocSlugs;
    private readonly Action<string> _start;
    // Each lesson is read once, when the library is built: the filter searches what its steps
    // say, and a lesson counts as narrated when every step's recording is on disk.
    private readonly Dictionary<string, Lesson?> _lessons = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _narrated = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<string> _slugs = Array.Empty<string>();
    private IReadOnlyList<LibraryRow> _rows = Array.Empty<LibraryRow>();
    private string? _currentLessonId;
    private string _filter = string.Empty;

    public LessonLibraryViewModel(
        LessonCatalog catalog,
        LessonProgressStore progress,
        Func<IReadOnlyList<string>> visibleDocSlugs,
        Func<LessonCatalogEntry, Lesson> loadLesson,
        Action<string> start)
    {
        _catalog = catalog;
        _progress = progress;
        _visibleDocSlugs = visibleDocSlugs;
        _start = start;

        foreach (var entry in catalog.Lessons)
        {
            Lesson? lesson = null;
            try
            {
                lesson = loadLesson(entry);
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException)
            {
                // Not synced yet, or unreadable: still listed, and found by its catalog text only.
                TrainingSignals.Trace?.Invoke($"library: lesson {entry.Id} not readable: {ex.Message}");
            }

            _lessons[entry.Id] = lesson;
            if (lesson is { Steps.Count: > 0 } && lesson.Steps.All(s => !string.IsNullOrWhiteSpace(s.Audio) && File.Exists(s.Audio)))
                _narrated.Add(entry.Id);
        }

        Rebuild();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What the player typed in the filter box; every word must be found.</summary>
    public string Filter
    {
        get => _filter;
        set
        {
            _filter = value ?? string.Empty;
            OnPropertyChanged();
            Rebuild();
        }
    }

    public IReadOnlyList<LibraryRow> Rows
    {
        get => _rows;
        private set
        {
            _rows = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Re-reads what is on screen and the progress, and marks the lesson now playing (none for
    /// null).
    /// </summary>
    public void Refresh(string? currentLessonId)
    {
        _currentLessonId = currentLessonId;
        _slugs = _visibleDocSlugs();
        Rebuild();
    }

    /// <summary>
    /// Starts the lesson with this id, or with this number; false when there is none.
    /// </summary>
    public bool StartById(string? text)
    {
        var key = text?.Trim();
        if (string.IsNullOrEmpty(key)) return false;

        var entry = _catalog.FindById(key)
            ?? (int.TryParse(key, out var number) ? _catalog.Lessons.FirstOrDefault(e => e.Number == number) : null);
        if (entry is null) return false;

        _start(entry.Id);
        return true;
    }

    private void Rebuild()
    {
        var terms = LessonSearch.ParseTerms(_filter);
        var shown = _catalog.Lessons
            .Where(e => LessonSearch.Matches(
                LessonSearch.SearchableText(e, _lessons.GetValueOrDefault(e.Id), _catalog.SeriesTitleOf(e)), terms))
            .ToList();
        var rows = new List<LibraryRow>();

        // The lessons for this screen are listed again in their own places below.
        var here = shown.Where(e => e.DocSlug is { } slug && _slugs.Contains(slug, StringComparer.OrdinalIgnoreCase)).ToList();
        if (here.Count > 0)
        {
            rows.Add(Heading("For this screen"));
            rows.AddRange(here.Select(LessonRow));
        }

        foreach (var series in shown.Where(e => e.IsInSeries).GroupBy(e => e.Series!, StringComparer.OrdinalIgnoreCase))
        {
            rows.Add(Heading(_catalog.SeriesTitleOf(series.First()) ?? series.Key));
            rows.AddRange(series.OrderBy(e => e.Part).Select(LessonRow));
        }

        foreach (var topic in shown.Where(e => !e.IsInSeries).GroupBy(e => e.TopicOrDefault, StringComparer.OrdinalIgnoreCase))
        {
            rows.Add(Heading(topic.Key));
            rows.AddRange(topic.Select(LessonRow));
        }

        Rows = rows;
    }

    private static LibraryRow Heading(string text) => new(text, 0, null, NoStart);

    private LibraryRow LessonRow(LessonCatalogEntry entry)
    {
        var text = entry.IsInSeries ? $"Part {entry.Part}: {entry.Title}" : entry.Title;
        if (entry.IsGuide) text += " (guide)";
        if (_narrated.Contains(entry.Id)) text += " ♪";

        var progress = _progress.Get(entry.Id);
        if (progress is { Done: true }) text += " ✓";
        else if (progress is not null && _lessons.GetValueOrDefault(entry.Id) is { } lesson)
            text += $" (step {progress.Step + 1} of {lesson.Steps.Count})";

        if (string.Equals(entry.Id, _currentLessonId, StringComparison.OrdinalIgnoreCase)) text += " ◀ playing";

        var id = entry.Id;
        return new LibraryRow(text, 1, entry, new RelayCommand(() => _start(id)));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
