/*
 * Drives the window shown when an update fails to install. The caller fills the display
 * properties, and the POCO framework calls OnTargetVersionChanged and OnFailureCountChanged when
 * those virtual properties change, which keeps HasTargetVersion and AttemptSummary in step.
 * RepairInstall, ContactSupport and RemindMeLater each set Result and then close the window, so
 * the caller reads Result afterwards.
 */
using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace AlveTro.ViewModels;

/// <summary>
/// Backs the window shown when installing an update has failed. The three choice commands
/// record an UpdateProblemResult and close the window.
/// </summary>
[POCOViewModel]
public class UpdateProblemViewModel : ViewModelBase, IDocumentContent
{
    protected ICurrentWindowService CurrentWindowService => GetService<ICurrentWindowService>();

    #region Display-bound properties
    public virtual string RunningVersion { get; set; } = string.Empty;
    public virtual string TargetVersion { get; set; } = string.Empty;
    public virtual string ReasonText { get; set; } = string.Empty;
    public virtual string LogFolderPath { get; set; } = string.Empty;
    public virtual string AttemptSummary { get; set; } = string.Empty;
    public virtual int FailureCount { get; set; }
    public virtual UpdateProblemResult Result { get; set; }
    public virtual bool HasTargetVersion { get; set; }
    #endregion

    protected void OnTargetVersionChanged() => HasTargetVersion = !string.IsNullOrEmpty(TargetVersion);

    protected void OnFailureCountChanged() => RefreshAttemptSummary();

    private void RefreshAttemptSummary()
    {
        // A count of 0 or 1 gives the single-failure sentence, while 3 gives "...3 times in a
        // row." The summary stays empty until FailureCount actually changes.
        AttemptSummary = FailureCount <= 1
            ? "AlveTro could not finish installing an update."
            : $"AlveTro has failed to install an update {FailureCount} times in a row.";
    }

    public void RepairInstall()
    {
        Result = UpdateProblemResult.RepairInstall;
        // With no window service attached, Result is still set but nothing closes.
        CurrentWindowService?.Close();
    }

    public void ContactSupport()
    {
        Result = UpdateProblemResult.ContactSupport;
        CurrentWindowService?.Close();
    }

    public void RemindMeLater()
    {
        Result = UpdateProblemResult.Dismissed;
        CurrentWindowService?.Close();
    }

    public void OpenLogFolder()
    {
        if (string.IsNullOrEmpty(LogFolderPath)) return;
        try
        {
            // UseShellExecute makes the shell open the folder instead of running the path as a
            // program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LogFolderPath) { UseShellExecute = true });
        }
        catch (Exception) { /* best effort */ }
    }

    #region IDocumentContent
    public IDocumentOwner DocumentOwner { get; set; } = null!;

    public object Title => "AlveTro Update Problem";

    public void OnClose(CancelEventArgs e) { }

    public void OnDestroy() { }
    #endregion
}
