using System.Collections.Generic;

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

    // A list item to pick once the target is showing (a recorded tour makes the choice itself).
    public LessonChoice? Choose { get; set; }

    // Boxes pointed out on the screen while the step is shown.
    public List<LessonCallout>? Callouts { get; set; }

    // A second screen the step shows: a main-window command that opens a dialog.
    public LessonOpens? Opens { get; set; }
}

// An item to choose in a list: the list's element name and the start of the item's text.
public sealed class LessonChoice
{
    public string Element { get; set; } = string.Empty;
    public string Item { get; set; } = string.Empty;
}

// A box pointed out during a step: the element it marks ("at") and how long it stays up.
public sealed class LessonCallout
{
    public string? Name { get; set; }
    public string At { get; set; } = string.Empty;
    public double Seconds { get; set; }

    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? At : Name;
}

// A dialog a step opens to show it: the main-window command that opens it, the title it must
// have, and where in it the step points (an element name, and a name or search text shown).
public sealed class LessonOpens
{
    public string Command { get; set; } = string.Empty;
    public string Dialog { get; set; } = string.Empty;
    public string? At { get; set; }
    public string? Name { get; set; }
    public string? Search { get; set; }
}
