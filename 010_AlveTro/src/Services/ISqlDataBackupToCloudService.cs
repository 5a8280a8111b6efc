/*
 * Declares backing up query or table data for a named configuration and loading backup
 * configurations. UploadBackupFilesToCloud takes a BackupResponse, so it follows a backup call.
 * Splash-screen progress, state and visibility reach the UI through three events rather than
 * callbacks.
 */
using AlveTro.Common;
using AlveTro.Common.Models.DTO;
using System;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface ISqlDataBackupToCloudService
    {
        Task<BackupResponse> BackupQueryDataAsync(string configurationName, string databaseConnectionString);
        Task<BackupResponse> BackupTableDataAsync(string configurationName, string databaseConnectionString);
        Task<UploadBackupFilesToCloudResponse> UploadBackupFilesToCloud(BackupResponse backupResult);
        Task<bool> GetSqlDataBackupConfigurationsAsync();

        event EventHandler<SetSplashScreenProgressEventArgs> OnSetSplashScreenProgress;
        event EventHandler<string> OnSetSplashScreenState;
        event EventHandler<bool> OnShowSplashScreen;
    }
}
