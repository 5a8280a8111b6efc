using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// The first-launch "What's new" handoff.
///
/// Built through the public surface in anticipation of going push-based:
/// <see cref="CheckAndShowWhatsNewAsync"/> is what the app calls, and a push
/// handoff would call <see cref="OpenWhatsNewPage"/> instead — same outcome,
/// no prompt, nothing above this layer changes. <see cref="BuildWhatsNewUrl"/>
/// is the one thing a push-based build would revise (it would send nothing).
/// </summary>
public interface IWhatsNewCoordinator
{
    /// <summary>
    /// First launch after this upgrade: offers the page, but only when there is at least
    /// one posted update note between what the user had seen and this install.
    /// </summary>
    System.Threading.Tasks.Task CheckAndShowWhatsNewAsync(IWhatsNewUi ui);

    /// <summary>
    /// Opens the what's-new page in the browser. The entry point a push-based handoff
    /// invokes directly; no prompt.
    /// </summary>
    void OpenWhatsNewPage();

    /// <summary>
    /// The page address carrying this machine's state, built per request from the live
    /// configuration (version, database, backend, exports group). When every sub-app's
    /// own address becomes state-driven this is the single builder they will each use —
    /// one contract for the whole ecosystem.
    /// </summary>
    string BuildWhatsNewUrl(string? sinceVersion = null);
}

/// <summary>
/// Rendering seam. The service owns the logic; the composition root supplies the
/// prompt.
/// </summary>
public interface IWhatsNewUi
{
    /// <summary>
    /// Receives only the current version; the coordinator decides whether to call it.
    /// </summary>
    System.Threading.Tasks.Task ShowWhatsNewPromptAsync(string currentVersion);
}
