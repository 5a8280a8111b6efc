/*
 * Builds a version-2 backup as one indented JSON file: it starts a new backup file, removes old
 * backups, fills a BackupDataModelV2 with machine and store details plus whichever sections the
 * options select, writes the JSON, then passes the result to CreateStrategyBackupZip. A null
 * options object selects every section. Exceptions are caught and logged, then returned on the
 * result rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using Dapper.FastCrud;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Data;
using AlveTro.DataImport.Helpers;
using AlveTro.Database;
using AlveTro.Ftp;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveTro.Services;

public partial class BackupService : IBackupService
{
    public async Task<BackupDataToLocalFileResult> BackupDataToFileV2Async(BackupRestoreOptions options)
    {
        // This runs before the result is built, because the result copies BackupFileName at that
        // moment.
        BeginNewBackupFile();
        var result = new BackupDataToLocalFileResult
        {
            Success = false,
            FileName = BackupFileName
        };

        try
        {
            CleanupOldBackupFiles();
            // Any file already at the new backup name is removed before writing.
            if (File.Exists(BackupFileName))
            {
                BackupFileName.TryDelete();
            }

            var v2Backup = new BackupDataModelV2
            {
                FormatVersion = 2,
                CreateDate = DateTime.Now,
                CreatedOnComputerName = applicationSettingsService.PCName,
                StoreNumber = applicationSettingsService.StoreNumber,
                VendorName = applicationSettingsService.PrimaryVendorName,
                StoreName = applicationSettingsService.StoreName,
                ApplicationVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown"
            };

            // Pricing strategies are backed up when any of these four flags is set, and the
            // options are passed on so the helper sees which parts were asked for.
            if (options == null || options.ProcessPricingStrategy || options.ProcessStrategySteps || options.ProcessCustomGroups || options.ProcessSkuLevelExceptions)
            {
                v2Backup.BackupPricingStrategies = await BackupPricingStrategiesAsync(options);
            }

            if (options == null || options.ProcessApplicationSettings)
            {
                v2Backup.BackupApplicationSettings = await BackupApplicationSettingsAsync();
            }

            // Global file configs are read once and then split below between the views section and
            // the general configs section; a null query result becomes an empty list.
            var allConfigs = await databaseService.QueryAsync<BackupGlobalFileConfigModel>(MeltaNex.GetGlobalFileConfigsForBackup(), null, 600, false) ?? new List<BackupGlobalFileConfigModel>();

            if (options == null || options.ProcessViews)
            {
                // A row counts as a view if its Section is VIEWMANAGER, its Key starts with
                // PresetSortSequence, or it is the SETTINGS/VIEWS entry. Key is null-checked here,
                // but Section and Name are read directly.
                v2Backup.BackupViews = allConfigs.Where(x => 
                    x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase) || 
                    (x.Key is not null && x.Key.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase)) || 
                    (x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) && x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase))
                ).ToList();
            }

            if (options == null || options.ProcessGlobalFileConfigs)
            {
                // This filter is the negation of the view rules and also excludes STRATEGIES, so
                // no row goes into both lists, and STRATEGIES rows go into neither.
                v2Backup.BackupGlobalFileConfigs = allConfigs.Where(x => 
                    !x.Section.Equals("STRATEGIES", StringComparison.OrdinalIgnoreCase) && 
                    !x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase) &&
                    !(x.Key is not null && x.Key.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase)) &&
                    !(x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) && x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase))
                ).ToList();
            }

            if (options == null || options.ProcessStoreGroups)
            {
                // Details are fetched with one query per group, keyed by StoreGroups_ID, so a
                // store with 3 groups makes 4 queries.
                var storeGroups = databaseService.Query<StoreGroup>("SELECT * FROM StoreGroups", null, 600, false).ToList();
                v2Backup.BackupStoreGroups = new List<BackupStoreGroupModel>();
                foreach (var storeGroup in storeGroups)
                {
                    var details = (await databaseService.FindAsync<StoreGroupDetail>(statement => 
                        statement.Where($"StoreGroups_ID = {storeGroup.ID}"))).ToList();
                    
                    v2Backup.BackupStoreGroups.Add(new BackupStoreGroupModel
                    {
                        BackupStoreGroupDetails = details,
                        GroupName = storeGroup.GroupName,
                        CreateDate = storeGroup.CreateDate,
                        ID = storeGroup.ID
                    });
                }
            }

            if (options == null || options.ProcessImportProcessing)
            {
                v2Backup.BackupImportProcessings = (await databaseService.FindAsync<ImportProcessing>(null)).ToList();
            }

            // Sections that were not selected keep their default values and are serialized that
            // way.
            File.WriteAllText(
                BackupFileName,
                JsonConvert.SerializeObject(v2Backup, Formatting.Indented));
            // The zip step runs only after the JSON file is written, and a failure in either step
            // lands in the catch below.
            CreateStrategyBackupZip("V2 STRATEGY", result);
        }
        catch (Exception ex)
        {
            // Success was set to false when the result was created.
            result.Exception = ex;
            logger.LogError(ex, "V2 STRATEGY FILE CREATION FAILED");
        }
        return result;
    }
}
