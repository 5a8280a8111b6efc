using System;
using AlveTro.Training.Lessons;

namespace AlveTro.Training.Hosting;

// What the program needs from the training window: its lessons,
// whether training mode is on, and how to open a lesson or the library.
public interface ITrainingLauncher
{
    LessonCatalog Catalog { get; }

    // Reread the on-disk library without rebuilding the window.
    void ReloadCatalog();

    bool IsTrainingMode { get; set; }

    // The host reflects mode toggles back into its own settings.
    event Action<bool> TrainingModeChanged;

    bool HasLessonForSlug(string docSlug);
    void StartForSlug(string docSlug);
    /// <summary>
    /// Throws ArgumentException when the id is not in the catalog. StartForSlug instead does
    /// nothing for an unknown slug.
    /// </summary>
    void Start(string lessonId);
    void ShowLessons();
}
