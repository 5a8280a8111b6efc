/*
 * At startup, checks that the SQL Server service account can read the configured local backup
 * folder and, if it cannot, grants read and execute through an elevated icacls run.
 * EnsureAccessAsync works in order: skip a missing or network folder, ask SQL Server for its
 * service account, skip an account and folder pair already handled, inspect the folder's ACL, then
 * elevate. Each pair that reaches the ACL check is recorded in application settings with its
 * result, so the prompt is normally tried once per pair. Errors are logged and swallowed so
 * startup continues.
 */
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// At startup, ensures the SQL Server service account can read the backup folder so users don't hit
    /// "operating system error 5 (Access is denied)" later when they restore a backup.
    /// </summary>
    public class BackupFolderAccessService : IBackupFolderAccessService
    {
        private readonly ILogger<BackupFolderAccessService> _logger;
        /// <summary>
        /// Used only to query the SQL Server service account.
        /// </summary>
        private readonly DatabaseService _databaseService;
        private readonly IGlobalFileConfigService _globalFileConfigService;
        /// <summary>
        /// Stores the last handled account@folder pair and the time and result of that attempt.
        /// </summary>
        private readonly IApplicationSettingsService _applicationSettingsService;

        public BackupFolderAccessService(
            ILogger<BackupFolderAccessService> logger,
            DatabaseService databaseService,
            IGlobalFileConfigService globalFileConfigService,
            IApplicationSettingsService applicationSettingsService)
        {
            _logger = logger;
            _databaseService = databaseService;
            _globalFileConfigService = globalFileConfigService;
            _applicationSettingsService = applicationSettingsService;
        }

        public async Task EnsureAccessAsync()
        {
            try
            {
                var folder = _globalFileConfigService.BackupDirectory;
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    _logger.LogDebug("Backup folder not set or does not exist; skipping ACL check");
                    return;
                }

                // Network shares are skipped because their access is granted on the share, not by
                // a local icacls run.
                if (AlveTroPaths.IsNetworkPath(folder))
                {
                    _logger.LogInformation(
                        "Backup folder {Folder} is on a network share; the SQL Server service account needs write access there, granted on the share itself",
                        folder);
                    return;
                }

                var account = await DetectSqlServiceAccountAsync();
                if (string.IsNullOrWhiteSpace(account))
                {
                    _logger.LogDebug("Could not detect SQL service account; skipping ACL check");
                    return;
                }

                // Example: account NT Service\MSSQLSERVER and folder D:\Backups give NT
                // Service\MSSQLSERVER@D:\Backups. The pair is compared ignoring case, so only a
                // changed account or folder starts a new check.
                var currentCombo = $"{account}@{folder}";
                var lastCombo = _applicationSettingsService.GetValue(ApplicationSettingKey.BackupFolderAcl_Combo, string.Empty);
                if (string.Equals(currentCombo, lastCombo, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("Backup folder ACL already attempted for {Combo}; skipping", currentCombo);
                    return;
                }

                if (FolderGrantsReadTo(folder, account))
                {
                    _logger.LogInformation("SQL service account {Account} already has read access to {Folder}", account, folder);
                    // Recorded as succeeded, so later startups skip even the ACL read for this
                    // pair.
                    MarkAttempted(currentCombo, succeeded: true);
                    return;
                }

                _logger.LogInformation("Granting SQL service account {Account} read access to {Folder} via icacls (UAC prompt)", account, folder);
                var success = await GrantFolderReadElevatedAsync(folder, account);
                // A failed or declined grant is recorded too, so the UAC prompt is not shown again
                // for the same pair.
                MarkAttempted(currentCombo, success);

                if (success)
                {
                    _logger.LogInformation("Successfully granted read access to {Folder} for {Account}", folder, account);
                }
                else
                {
                    _logger.LogWarning("Failed to grant read access to {Folder} for {Account}; users may hit restore failures", folder, account);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Backup folder ACL check failed; continuing startup");
            }
        }

        /// <summary>
        /// Returns null when the login lacks both server-state permissions, the view is missing, no
        /// service row matches, the query throws, or the value is blank. Otherwise it returns the
        /// first matching service_account, trimmed.
        /// </summary>
        private async Task<string?> DetectSqlServiceAccountAsync()
        {
            try
            {
                // Permission-guarded: sys.dm_server_services requires VIEW SERVER STATE / PERFORMANCE,
                // which many least-privilege app logins lack.
                var account = await _databaseService.ExecuteScalarAsync<string>(@"
IF (HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE') = 1 OR HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER PERFORMANCE STATE') = 1)
   AND EXISTS (SELECT 1 FROM sys.all_objects WHERE schema_id = SCHEMA_ID('sys') AND name = 'dm_server_services')
    SELECT TOP 1 service_account FROM sys.dm_server_services
    WHERE servicename LIKE 'SQL Server (%' OR servicename = 'MSSQLSERVER'
ELSE
    SELECT NULL");
                return string.IsNullOrWhiteSpace(account) ? null : account.Trim();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not query sys.dm_server_services for service account");
                return null;
            }
        }

        private bool FolderGrantsReadTo(string folder, string account)
        {
            try
            {
                // The ACL is read before the system-account shortcut, so a folder whose ACL cannot
                // be read returns false even for system accounts, which leads to a grant attempt.
                var dirInfo = new DirectoryInfo(folder);
                var security = dirInfo.GetAccessControl();
                var rules = security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(NTAccount));

                // Built-in system accounts are treated as already having read access.
                if (IsWellKnownSystemAccount(account))
                {
                    return true;
                }

                foreach (FileSystemAccessRule rule in rules)
                {
                    // Only Allow rules count, and one matching rule holding every bit of
                    // ReadAndExecute, Read or FullControl is enough. Both explicit and inherited
                    // rules are listed, with identities translated to account names.
                    if (rule.AccessControlType != AccessControlType.Allow) continue;
                    if (!AccountMatches(rule.IdentityReference.Value, account)) continue;

                    var rights = rule.FileSystemRights;
                    if ((rights & FileSystemRights.ReadAndExecute) == FileSystemRights.ReadAndExecute ||
                        (rights & FileSystemRights.Read) == FileSystemRights.Read ||
                        (rights & FileSystemRights.FullControl) == FileSystemRights.FullControl)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not inspect ACL on {Folder}", folder);
                // An unreadable ACL is treated as lacking access, which leads to the elevated
                // grant.
                return false;
            }
        }

        /// <summary>
        /// Three spellings of the LocalSystem account, compared ignoring case; any other account
        /// goes through the ACL rules.
        /// </summary>
        private static bool IsWellKnownSystemAccount(string account)
        {
            return account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) ||
                   account.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase) ||
                   account.Equals(@"NT AUTHORITY\LOCALSYSTEM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares ACL identity to the target service account.
        /// Matches exact form (e.g. <c>DOMAIN\svcAccount</c>) or short-name (e.g. <c>svcAccount</c>),
        /// because the account may be reported either way by <c>sys.dm_server_services</c>
        /// versus the ACL identity reference.
        /// </summary>
        private static bool AccountMatches(string ruleAccount, string targetAccount)
        {
            if (ruleAccount.Equals(targetAccount, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Example: DOMAIN\svcSql and svcSql both reduce to svcSql and match. A name with no
            // backslash is used whole as its short form.
            var ruleShort = ruleAccount.Contains('\\') ? ruleAccount[(ruleAccount.LastIndexOf('\\') + 1)..] : ruleAccount;
            var targetShort = targetAccount.Contains('\\') ? targetAccount[(targetAccount.LastIndexOf('\\') + 1)..] : targetAccount;
            return ruleShort.Equals(targetShort, StringComparison.OrdinalIgnoreCase);
        }

        private Task<bool> GrantFolderReadElevatedAsync(string folder, string account)
        {
            // Runs on a worker thread so that starting icacls and waiting up to 30 seconds do not
            // block the caller.
            return Task.Run(() =>
            {
                try
                {
                    // Double quotes are removed from the folder and the account so neither can
                    // close its quoted argument early; for example, a folder ending in one
                    // backslash then gets a second one appended below.
                    var safeFolder = folder.Replace("\"", string.Empty);
                    // Trailing backslashes are doubled so they do not escape the closing quote.
                    safeFolder += new string('\\', safeFolder.Length - safeFolder.TrimEnd('\\').Length);
                    var safeAccount = account.Replace("\"", string.Empty);
                    // (OI)(CI)RX grants read and execute that both files and subfolders inherit.
                    var args = $"\"{safeFolder}\" /grant \"{safeAccount}\":(OI)(CI)RX";
                    // The runas verb with UseShellExecute asks Windows to start icacls elevated,
                    // which shows the UAC prompt; the window settings hide its console.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "icacls.exe",
                        Arguments = args,
                        Verb = "runas",
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    using var proc = Process.Start(psi);
                    if (proc == null) return false;
                    // Waits at most 30 seconds; if icacls is still running, reading ExitCode
                    // throws and the general catch returns false.
                    proc.WaitForExit(30000);
                    return proc.ExitCode == 0;
                }
                catch (System.ComponentModel.Win32Exception winEx) when (winEx.NativeErrorCode == 1223)
                {
                    // Native error 1223 is the cancelled result Windows gives when the user
                    // declines the elevation prompt.
                    _logger.LogInformation("User declined UAC prompt for ACL grant");
                    return false;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "icacls elevation failed");
                    return false;
                }
            });
        }

        /// <summary>
        /// Writes the pair, the local time and the result. If saving fails it is only logged, so
        /// the next startup repeats the check and possibly the prompt.
        /// </summary>
        private void MarkAttempted(string combo, bool succeeded)
        {
            try
            {
                _applicationSettingsService.SetValue(ApplicationSettingKey.BackupFolderAcl_Combo, combo);
                _applicationSettingsService.SetValue(ApplicationSettingKey.BackupFolderAcl_LastAttempt, DateTime.Now);
                _applicationSettingsService.SetValue(ApplicationSettingKey.BackupFolderAcl_LastResult, succeeded);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not persist backup folder ACL attempt settings");
            }
        }
    }
}
