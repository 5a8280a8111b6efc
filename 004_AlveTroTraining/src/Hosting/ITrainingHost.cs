using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Training.Lessons;

namespace AlveTro.Training.Hosting;

// Everything a lesson needs from the surrounding program, gathered
// into one interface.
public interface ITrainingHost
{
    /// The program's main window, the owner of every training window.
    Window MainWindow { get; }

    /// The document the player is working in. May be
    /// TrainingContext.Unknown while the host has no usable document.
    TrainingContext Context { get; }

    /// Runs a lesson's action for this target: invoking a command or
    /// selecting a setting. Completes when the program has reacted.
    Task PerformAsync(LessonTarget target);

    /// Where the target currently sits on screen, or none when it
    /// cannot be found.
    Rect? Locate(LessonTarget target);

    /// Restores the program's UI after a lesson.
    void Cleanup();

    /// Documentation reference keys currently navigable.
    IReadOnlyList<string> VisibleDocSlugs();
}
