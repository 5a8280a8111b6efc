using System;
using System.Collections.Generic;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// FormatVersion defaults to 2, so a deserialized file that has no FormatVersion field still
    /// reads as 2.
    /// </summary>
    public class BackupDataModelV2
    {
        public int FormatVersion { get; set; } = 2;

        public DateTime CreateDate { get; set; }

        public string CreatedOnComputerName { get; set; } = string.Empty;

        public string VendorName { get; set; } = string.Empty;
        public string StoreNumber { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;

        /// <summary>
        /// Version of the application that created this backup (e.g. "1.4.7").
        /// Used by the restore flow to detect cross-version restores.
        /// </summary>
        public string ApplicationVersion { get; set; } = string.Empty;

        /// <summary>
        /// New-format data: pricing strategies with all child rows nested inside.
        /// Steps / CustomGroups / SkuLevelExceptions live inside each BackupPricingStrategy.
        /// </summary>
        public List<BackupPricingStrategy> BackupPricingStrategies { get; set; } = new();

        /// <summary>
        /// New-format data: application_settings table.
        /// </summary>
        public List<BackupApplicationSetting> BackupApplicationSettings { get; set; } = new();

        /// <summary>
        /// Application settings from the legacy GlobalFileConfig table (Period mode).
        /// </summary>
        public List<BackupGlobalFileConfigModel> BackupGlobalFileConfigs { get; set; }

        // ---------------------------------------------------------------
        // Legacy fields below — populated only when restoring V1 backups
        // (FormatVersion == 1). All new backups leave these empty.
        // ---------------------------------------------------------------

        public List<BackupStoreGroupModel> BackupStoreGroups { get; set; }
        /// <summary>
        /// Like BackupGlobalFileConfigs and BackupStoreGroups, these have no initializer and stay
        /// null unless they are filled.
        /// </summary>
        public List<ImportProcessing> BackupImportProcessings { get; set; }
        public Dictionary<string, bool> BackupStartupChecks { get; set; }
        public DatabaseConnections BackupDatabaseConnections { get; set; }
        public List<BackupGlobalFileConfigModel> BackupViews { get; set; }
    }
}
