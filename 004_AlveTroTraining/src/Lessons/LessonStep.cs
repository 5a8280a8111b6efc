namespace AlveTro.Training.Lessons;

// One step of a lesson: what it is called, what the narrator says, and what in the program it
// points at. Title, Say and Audio change when an author rewords the step from the player.
public sealed class LessonStep
{
    public string? Title { get; set; }
    public string? Say { get; set; }

    // The recorded narration. In a lesson file it is relative to the content folder
    // ("audio/<hash>.wav"); LessonContent makes it a full path when it loads the lesson. Without
    // a recording on disk the system voice reads Say.
    public string? Audio { get; set; }

    public LessonTarget? Target { get; set; }

    // The signal key (see TrainingSignals) a guide step waits for before Next is allowed.
    public string? WaitFor { get; set; }

    // Once the awaited signal arrives, the step moves on by itself.
    public bool AutoAdvance { get; set; }
}
