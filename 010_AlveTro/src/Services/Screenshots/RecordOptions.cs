namespace AlveTro.Services.Screenshots;

/// <summary>
/// The <c>--record</c> switches: which tours to film (<c>--lesson=id|number|list|all</c>), the
/// folder the frames go to, the frame rate, how long each action is filmed, the frame height,
/// the staging file the screen is checked against and the lesson content folder.
/// </summary>
public sealed record RecordOptions(
    string LessonId,
    string OutputFolder,
    int Fps,
    int ActionMs,
    int Height,
    string? StagingFile,
    string? LessonsFolder)
{
    /// <summary><c>--lesson=all</c>: every tour of the catalog that fits the demo.</summary>
    public bool IsAll => LessonId.Trim().Equals("all", StringComparison.OrdinalIgnoreCase);

    /// <summary>The named tours of a comma-separated <c>--lesson</c>, in the order given.</summary>
    public IReadOnlyList<string> LessonIds =>
        LessonId.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>The frames filmed after each action: the action time at the frame rate, at least one.</summary>
    public int ActionFrames => Math.Max(1, ActionMs * Fps / 1000);
}
