/*
 * Runs the startup What's New check and builds or opens the What's New page address, while the
 * prompt itself is handled by an IWhatsNewUi. At startup it prepares the local version history
 * table, stamps the installed version and starts a cloud sync in the background. It then compares
 * the running version with the last version recorded as seen. On a change it starts a
 * documentation download for releases since that version. If auto-show is on and the internet is
 * reachable, it shows the prompt and records the version as seen. Errors are logged rather than
 * thrown.
 */
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using System.Diagnostics;

namespace AlveTro.Services;


/// <summary>
/// Centralizes What's New logic.
/// Each platform provides its own dialog/user-interaction implementation.
/// </summary>
public class WhatsNewCoordinator : IWhatsNewCoordinator
{
    private readonly ILogger<WhatsNewCoordinator> logger;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IApiClientService apiClientService;
    private readonly IVersionHistoryService versionHistoryService;
    private readonly IDocumentationSyncService documentationSyncService;
    /// <summary>
    /// Base address handed to StoreContextUrlBuilder together with the settings and an optional
    /// since-version.
    /// </summary>
    private const string WhatsNewBaseUrl = "https://www.product-site.example/whatsnew";

    public WhatsNewCoordinator(
        ILogger<WhatsNewCoordinator> logger,
        ApplicationSettingsService applicationSettingsService,
        IApiClientService apiClientService,
        IVersionHistoryService versionHistoryService,
        IDocumentationSyncService documentationSyncService)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.apiClientService = apiClientService;
        this.versionHistoryService = versionHistoryService;
        this.documentationSyncService = documentationSyncService;
    }

    public async Task CheckAndShowWhatsNewAsync(IWhatsNewUi ui)
    {
        try
        {
            // The table must exist before the version is stamped into it, so the two awaits run in
            // this order. A failure in either jumps to the outer catch and skips the prompt.
            await versionHistoryService.EnsureTableExistsAsync();
            await versionHistoryService.StampInstalledVersionAsync();

            // Fire-and-forget on the thread pool: the check does not wait for the cloud sync, and
            // the sync's exceptions are caught inside and logged only at debug level.
            _ = Task.Run(async () =>
            {
                try
                {
                    await versionHistoryService.SyncFromCloudAsync();
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Background version history sync failed (non-critical)");
                }
            });

            var currentVersion = AlveTroVersionSettings.ProgramVersionSemVer;
            // Defaults to an empty string when never set, so a first run counts as a version
            // change.
            var lastSeenVersion = applicationSettingsService.GetValue<string>(ApplicationSettingKey.LastSeenWhatsNewVersion, string.Empty);

            // The match ignores case, so 1.2.0-Beta and 1.2.0-beta count as the same version and
            // no prompt is shown.
            if (string.Equals(currentVersion, lastSeenVersion, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogDebug("What's New already shown for version {Version}", currentVersion);
                return;
            }

            // An empty last-seen value becomes null, which makes the documentation sync return
            // without fetching anything.
            var sinceVersion = !string.IsNullOrEmpty(lastSeenVersion) ? lastSeenVersion : null;
            // Not awaited, and started before the preference and connectivity checks, so
            // documentation is fetched even when the prompt is then skipped.
            _ = SyncDocumentationInBackgroundAsync(sinceVersion);

            var whatsNewEnabled = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.WhatsNewAutoShowEnabled, false);
            if (!whatsNewEnabled)
            {
                logger.LogDebug("What's New prompt disabled by user preference");
                // Marking the version as seen here means that turning auto-show on later will not
                // replay notes for this version.
                applicationSettingsService.SetValue(ApplicationSettingKey.LastSeenWhatsNewVersion, currentVersion);
                return;
            }

            // Unlike the disabled case, the version is not marked as seen, so the prompt is tried
            // again on a later start.
            if (!apiClientService.InternetConnectionIsAvailable)
            {
                logger.LogDebug("No internet connection, skipping What's New prompt");
                return;
            }

            logger.LogInformation("Version changed from {OldVersion} to {NewVersion}, showing What's New prompt",
                lastSeenVersion,
                currentVersion);

            await ui.ShowWhatsNewPromptAsync(currentVersion);

            // Reached only after the UI call completes. If that call throws, the outer catch logs
            // it and the version stays unseen, so the prompt returns next start.
            applicationSettingsService.SetValue(ApplicationSettingKey.LastSeenWhatsNewVersion, currentVersion);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error checking What's New on startup");
        }
    }

    /// <summary>
    /// Opens the default /whatsnew URL with version context (no since-version filter).
    /// </summary>
    public void OpenWhatsNewPage()
    {
        try
        {
            // UseShellExecute lets the operating system open the address with its default handler.
            // Failures here are logged, not thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = BuildWhatsNewUrl(sinceVersion: null),
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to open What's New URL");
        }
    }

    public string BuildWhatsNewUrl(string? sinceVersion = null)
    {
        return StoreContextUrlBuilder.BuildUrl(WhatsNewBaseUrl, applicationSettingsService, sinceVersion);
    }

    private async Task SyncDocumentationInBackgroundAsync(string? sinceVersion)
    {
        try
        {
            if (string.IsNullOrEmpty(sinceVersion))
            {
                return;
            }

            var result = await apiClientService.GetReleaseNotesSinceAsync(sinceVersion);
            // A null result or missing documentation leaves nothing to save. The logged count
            // falls back to 0 when Files is null.
            if (result?.Documentation is not null)
            {
                await documentationSyncService.SaveDocumentationBundleAsync(result.Documentation);
                logger.LogInformation("Documentation bundle synced ({Count} files)", result.Documentation.Files?.Count ?? 0);
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Background documentation sync failed (non-critical)");
        }
    }
}
