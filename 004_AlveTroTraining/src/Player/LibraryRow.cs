using AlveTro.Training.Lessons;

namespace AlveTro.Training.Player;

/// <summary>
/// One line of the lesson tree: a heading (a series, a topic, the lessons for this screen) or a
/// lesson under it. The row shows as its text, indented by its depth.
/// </summary>
public sealed class LibraryRow
{
    public LibraryRow(string text, int depth, LessonCatalogEntry? entry, RelayCommand startCommand)
    {
        Text = text;
        Depth = depth;
        Entry = entry;
        StartCommand = startCommand;
    }

    public string Text { get; }
    public int Depth { get; }

    /// <summary>The lesson this row starts; null on a heading.</summary>
    public LessonCatalogEntry? Entry { get; }

    public bool IsLesson => Entry is not null;

    /// <summary>Starts the row's lesson; on a heading it can never execute.</summary>
    public RelayCommand StartCommand { get; }

    public override string ToString() => new string(' ', Depth * 4) + Text;
}
