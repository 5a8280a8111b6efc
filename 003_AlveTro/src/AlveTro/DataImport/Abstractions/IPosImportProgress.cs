namespace AlveTro.DataImport.Abstractions;

/// <summary>
/// UI-agnostic progress/status reporter for POS import handlers.
/// </summary>
public interface IPosImportProgress
{
    /// <summary>Show or hide the splash screen.</summary>
    void ShowSplash(bool visible);

    /// <summary>Set the current status line.</summary>
    void SetStatus(string message);

    /// <summary>Set current progress against max.</summary>
    void SetProgress(double progress, double maxProgress = 100.0);

    /// <summary>Set the time message line.</summary>
    void SetTimeMessage(string message);
}
