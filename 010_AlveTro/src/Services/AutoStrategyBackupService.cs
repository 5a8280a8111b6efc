/*
 * Runs a strategy backup in the background whenever it is triggered: it writes a local backup file
 * and, if allowed, uploads the compressed copy to the cloud. TriggerBackup checks the enabled
 * setting on the caller's thread and hands the rest to the thread pool. There, a semaphore lets
 * only one run proceed at a time. A run stops early on local failure, on a backup with no pricing
 * rules, when cloud upload is disabled, on missing files, or on unchanged recent content. The time
 * and SHA-256 hash of the last successful upload are kept in application settings and drive the
 * unchanged-content check on later runs.
 */
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using System.Security.Cryptography;

namespace AlveTro.Services
{
    public class AutoStrategyBackupService : IAutoStrategyBackupService
    {
        private readonly IBackupService _backupService;
        private readonly IApplicationSettingsService _applicationSettingsService;
        private readonly IUserNotificationService _userNotificationService;
        private readonly IBackupWorkflowService _backupWorkflowService;
        private readonly ILogger<AutoStrategyBackupService> _logger;

        /// <summary>
        /// Used as a non-blocking single-flight guard. Triggers that arrive during a run are
        /// dropped, not queued.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private bool _exportPathWarningShown;

        /// <summary>Minimum gap before unchanged content is uploaded to the cloud again.</summary>
        private static readonly TimeSpan CloudUploadMinInterval = TimeSpan.FromHours(4);

        public AutoStrategyBackupService(
            IBackupService backupService,
            IApplicationSettingsService applicationSettingsService,
            IUserNotificationService userNotificationService,
            IBackupWorkflowService backupWorkflowService,
            ILogger<AutoStrategyBackupService> logger)
        {
            _backupService = backupService;
            _applicationSettingsService = applicationSettingsService;
            _userNotificationService = userNotificationService;
            _backupWorkflowService = backupWorkflowService;
            _logger = logger;
            _semaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Returns at once. The caller learns neither the outcome nor whether a run was skipped.
        /// </summary>
        public void TriggerBackup(string triggerSource)
        {
            try
            {
                if (!_applicationSettingsService.GetAutoStrategyBackupEnabled())
                    return;
            }
            catch (Exception ex)
            {
                // The trigger must never fail its caller — log and bail.
                _logger.LogWarning(ex,
                    "Auto strategy backup not started: its setting could not be read. Trigger: {TriggerSource}",
                    triggerSource);
                return;
            }

            // The task is discarded, so RunBackupAsync must catch and log its own failures, which
            // its catch block does.
            _ = Task.Run(async () => await RunBackupAsync(triggerSource));
        }

        private async Task RunBackupAsync(string triggerSource)
        {
            // A zero timeout returns false immediately when another run holds the slot.
            if (!await _semaphore.WaitAsync(0))
            {
                _logger.LogDebug("Auto strategy backup skipped (already running). Trigger: {TriggerSource}",
                    triggerSource);
                return;
            }

            try
            {
                _logger.LogInformation("Auto strategy backup starting. Trigger: {TriggerSource}", triggerSource);

                // Build the local backup; if the configured export path isn't writable,
                // a default folder is used and the user is warned once per session.
                var localResult = await _backupService.BackupDataToFileV3Async(null);
                
                if (localResult.ExportPathFallbackUsed && !_exportPathWarningShown)
                {
                    _exportPathWarningShown = true;
                    _userNotificationService.Notify(
                        "Export Path Not Writable",
                        $"'{localResult.ConfiguredExportPath}' can't be written to.",
                        "Backups are saved to a default folder. Update Export Path in Options › Miscellaneous.");
                }
                
                if (!localResult.Success)
                {
                    _logger.LogWarning("Auto strategy backup: local file creation failed. Trigger: {TriggerSource}",
                        triggerSource);
                    return;
                }

                // A strategy backup with no pricing rules would overwrite the existing
                // cloud blob and wipe it; keep the local file only.
                if (localResult.ContainsNoPricingRules)
                {
                    _logger.LogWarning("Auto strategy backup: cloud upload skipped — the backup contains no pricing rules. Local file kept at {File}. Trigger: {TriggerSource}",
                        localResult.FileName,
                        triggerSource);
                    return;
                }

                if (!_applicationSettingsService.GetAutoStrategyBackupCloudEnabled())
                {
                    _logger.LogInformation("Auto strategy backup: cloud upload skipped (disabled). Local file: {File}",
                        localResult.FileName);
                    return;
                }

                // The JSON file must exist because the change check below hashes that file, not
                // the zip.
                if (!File.Exists(localResult.FileName))
                {
                    _logger.LogWarning("Auto strategy backup: JSON file not found at {File}", localResult.FileName);
                    return;
                }

                // Skip the upload when the content is unchanged and the last upload is recent.
                var contentHash = await ComputeHashAsync(localResult.FileName);
                var lastUploadAt = _applicationSettingsService.GetAutoStrategyBackupLastCloudUploadAt();
                var lastUploadHash = _applicationSettingsService.GetAutoStrategyBackupLastCloudUploadHash();
                var elapsedSinceLast = DateTime.UtcNow - lastUploadAt;

                // Both conditions must hold to skip. With the same hash and a last upload 3 hours
                // ago, the upload is skipped; at 5 hours ago, or with any different hash, it
                // uploads.
                if (string.Equals(contentHash, lastUploadHash, StringComparison.Ordinal)
                    && elapsedSinceLast < CloudUploadMinInterval)
                {
                    _logger.LogInformation(
                        "Auto strategy backup: cloud upload skipped (unchanged content, last upload {Elapsed:F1}h ago). Trigger: {TriggerSource}",
                        elapsedSinceLast.TotalHours,
                        triggerSource);
                    return;
                }

                // The compressed file sits beside the JSON file.
                var zipPath = Path.ChangeExtension(localResult.FileName, ".zip");
                // ChangeExtension turns "backup.json" into "backup.zip", so the zip must have been
                // written next to the JSON with the same base name.
                if (!File.Exists(zipPath))
                {
                    _logger.LogWarning("Auto strategy backup: compressed file not found at {Zip}. Trigger: {TriggerSource}",
                        zipPath,
                        triggerSource);
                    return;
                }

                // Progress reports from the upload are ignored.
                var uploadResult = await _backupWorkflowService.UploadStrategyBackupToCloudAsync(zipPath, (_) => { });
                
                if (!uploadResult.Success)
                {
                    _logger.LogWarning("Auto strategy backup: cloud upload failed. Trigger: {TriggerSource}", triggerSource);
                    return;
                }

                // The time and hash are stored only after a successful upload, so a failed upload
                // is retried on the next trigger without waiting out the interval.
                _applicationSettingsService.SetAutoStrategyBackupLastCloudUploadAt(DateTime.UtcNow);
                _applicationSettingsService.SetAutoStrategyBackupLastCloudUploadHash(contentHash);
                _logger.LogInformation("Auto strategy backup uploaded to cloud (blob). Trigger: {TriggerSource}",
                    triggerSource);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto strategy backup failed. Trigger: {TriggerSource}", triggerSource);
            }
            finally
            {
                // Only reached when the wait succeeded, because the early return for a busy
                // semaphore happens before the try.
                _semaphore.Release();
            }
        }

        private static async Task<string> ComputeHashAsync(string filePath)
        {
            // FileShare.Read lets other readers open the file while it is being hashed.
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hashBytes = await SHA256.HashDataAsync(stream);
            return Convert.ToHexString(hashBytes);
        }
    }
}
