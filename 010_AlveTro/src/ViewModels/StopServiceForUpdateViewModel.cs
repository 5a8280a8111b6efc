using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System.ComponentModel;

namespace AlveTro.ViewModels;

/// <summary>
/// Modal shown when the UI needs to apply a Velopack update before launching
/// the new binaries. Velopack refuses to <c>ApplyUpdatesAndRestart</c> while
/// background service binaries are still loaded, so the UI has to be the one
/// to ask the service to exit (or coordinate with the user) before it can
/// swap its own binaries and exit.
///
/// Three-button layout: the user chooses between
///   1. Stop the service and keep this install updated - the existing path.
///   2. Disable AlveTro as a service on this PC - sets the registry
///      flag so the service refuses to start at next boot and stops it now,
///      freeing the lock so the update can be installed. Irreversible from
///      the UI: a subsequent service instance will not auto-start, so the
///      service will never check for updates again until the user manually
///      restarts.
///   3. Skip the update for now - dismiss the modal, leave the service
///      running. The popup will come back next time the service stops.
/// </summary>
[POCOViewModel]
public class StopServiceForUpdateViewModel : ViewModelBase, IDocumentContent
{
    public virtual string RunningVersion { get; set; } = string.Empty;
    public virtual string TargetVersion { get; set; } = string.Empty;

    /// <summary>
    /// Headline shown above the version markup. Computed from whether the
    /// target version is known: <see cref="OnTargetVersionChanged"/>
    /// keeps it in sync when the caller sets <see cref="TargetVersion"/>.
    /// </summary>
    public virtual string HeadlineText { get; set; } = string.Empty;

    /// <summary>
    /// True once a target version string has been provided. Bound to the body
    /// visibility so the version markup is hidden when there is no version to
    /// show.
    /// </summary>
    public virtual bool HasTargetVersion { get; set; }

    /// <summary>
    /// What the user chose when the modal closed. The caller inspects this
    /// after <c>ShowDialog</c> returns rather than reading from a property
    /// the caller already bound to a result - the cleaner shape. <c>None</c>
    /// means the modal was closed through some path other than one of the
    /// three explicit buttons (e.g. window-X button) - treated as
    /// <see cref="StopServiceForUpdateResult.Deferred"/> by callers.
    /// </summary>
    public virtual StopServiceForUpdateResult Result { get; set; }

    /// <summary>
    /// Resolved on every access, so a view model with no window service attached simply skips the
    /// close calls below.
    /// </summary>
    protected ICurrentWindowService CurrentWindowService => GetService<ICurrentWindowService>();

    // Keep the headline + version-present flag in sync when the caller
    // sets TargetVersion after construction. Background pending-update
    // detection (startup, periodic ping) commonly resolves the version AFTER
    // the modal opens.
    protected void OnTargetVersionChanged()
    {
        // IsNullOrEmpty treats null and "" alike, so the generic headline is used whenever no
        // version is known.
        HasTargetVersion = !string.IsNullOrEmpty(TargetVersion);
        // Example: TargetVersion "2.4.1" gives "...to install version 2.4.1."; an empty value
        // gives the "pending update" wording.
        HeadlineText = HasTargetVersion
            ? $"AlveTro needs to stop its background service to install version {TargetVersion}."
            : "AlveTro needs to stop its background service to install a pending update.";
    }

    public void StopAndInstall()
    {
        // Result is set before Close so the caller sees the choice once ShowDialog returns.
        Result = StopServiceForUpdateResult.StopAndInstall;
        CurrentWindowService?.Close();
    }

    public void DisableService()
    {
        // The flag-setting and the service stop are left to the caller; this only records the
        // choice.
        Result = StopServiceForUpdateResult.DisableService;
        CurrentWindowService?.Close();
    }

    public void NotNow()
    {
        // An explicit deferral; closing by the window X leaves Result at None instead.
        Result = StopServiceForUpdateResult.Deferred;
        CurrentWindowService?.Close();
    }

    #region IDocumentContent
    public IDocumentOwner? DocumentOwner { get; set; }
    public object Title => "AlveTro Update";
    /// <summary>
    /// Closing is never cancelled, so every close path ends the dialog.
    /// </summary>
    public void OnClose(CancelEventArgs e) { }
    public void OnDestroy() { }
    #endregion
}
