/*
 * Gathers one backup's header fields (creation date, computer, vendor, store) and its data
 * collections into a single object. No collection here has an initializer, so each one is null
 * until filled, and readers must check before iterating. Global file configs, strategy steps,
 * rounding schemes and views all reuse the section/name/key/value shape of
 * BackupGlobalFileConfigModel.
 */
using AlveTro.Common.Models.DapperModels;
using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models
{
    public class BackupDataModel
    {
        public DateTime CreateDate { get; set; }

        public string? CreatedOnComputerName { get; set; }

        public string? VendorName { get; set; }
        public string? StoreNumber { get; set; }
        public string? StoreName { get; set; }

        public List<BackupGlobalFileConfigModel> BackupGlobalFileConfigs { get; set; }


        public List<BackupCustomGroupModel> BackupCustomGroups {  get; set; }


        public List<SkuLevelException> BackupSkuLevelExceptions { get; set; }
        public List<BackupStoreGroupModel> BackupStoreGroups { get; set; }
        public List<ImportProcessing> BackupImportProcessings { get; set; }

        public Dictionary<string, bool> BackupStartupChecks { get; set; }

        public DatabaseConnections BackupDatabaseConnections { get; set; }

        public List<BackupGlobalFileConfigModel> BackupStrategySteps { get; set; }

        public List<BackupGlobalFileConfigModel> BackupRoundingSchemes { get; set; }

        public List<BackupGlobalFileConfigModel> BackupViews { get; set; }
    }
}
