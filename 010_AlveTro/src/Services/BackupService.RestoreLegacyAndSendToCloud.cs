/*
 * Restores settings from a loaded backup model into the database and one local JSON file, and
 * uploads a freshly written backup to a cloud API. Each restore section runs only when the backup
 * carries that section and the matching option flag is set. Most sections first delete or truncate
 * the current rows, then insert the backup's rows. GlobalFileConfig rows go through
 * RestoreGlobalFileConfigs, which loads the identities of existing rows once and skips exact
 * duplicates; DeleteCurrentItems removes rows matched on Section, Name and Key. The cloud path
 * writes a local backup file first, reads its text back and submits it, all inside the progress
 * updater's splash wrapper.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Database;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace AlveTro.Services;

public partial class BackupService : IBackupService
{
    /// <summary>
    /// Restores the legacy backup sections (global config, views, store groups,
    /// import processing, startup checks).
    /// </summary>
    private async Task RestoreLegacySections(BackupDataModel tempModel, BackupRestoreOptions options)
    {
        // Global configs are only added here, never deleted first, so a row whose Value changed
        // ends up beside the old row with the same Section, Name and Key.
        if (tempModel.BackupGlobalFileConfigs != null && options.ProcessGlobalFileConfigs)
        {
            await this.RestoreGlobalFileConfigs(tempModel.BackupGlobalFileConfigs);
        }

        // Unlike RestoreBackupDataModelSettings, this path queries the current rows at the moment
        // the views section runs instead of using a snapshot taken at the start.
        if (tempModel.BackupViews != null && options.ProcessViews)
        {
            // Delete current views and regenerate; the original views must be protected
            var currentViews = (await this.databaseService.QueryAsync<BackupGlobalFileConfigModel>(MeltaNex.GetGlobalFileConfigsForBackup()))
                ?? new List<BackupGlobalFileConfigModel>();
            // A row counts as a view when its Section is VIEWMANAGER, when its Key starts with
            // PresetSortSequence in any section, or when it is Section SETTINGS with Name VIEWS.
            // All tests ignore case, so Section "Settings" with Name "views" matches. A row with a
            // null Key can match only through the two Section tests.
            List<BackupGlobalFileConfigModel> deleteOldViews = (from x in currentViews
                                                                where x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase)
                                                                      || (x.Key != null && x.Key.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase))
                                                                      || (x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase)
                                                                          && x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase))
                                                                select x).ToList();
            // Deleting before restoring matters: RestoreGlobalFileConfigs reads the present
            // identities when it starts. Because the old view rows are already gone at that point,
            // the backup's copies are not skipped as duplicates.
            await this.DeleteCurrentItems(deleteOldViews);
            await this.RestoreGlobalFileConfigs(tempModel.BackupViews);
        }

        if (tempModel.BackupStoreGroups != null && options.ProcessStoreGroups)
        {
            // Both tables are emptied before any insert, so the restored groups replace every
            // existing group rather than merging with them.
            await this.databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("StoreGroups"));
            await this.databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("StoreGroupDetails"));

            foreach (var storeGroup in tempModel.BackupStoreGroups)
            {
                var dbStoreGroup = new StoreGroup()
                {
                    CreateDate = storeGroup.CreateDate,
                    GroupName = storeGroup.GroupName
                };
                // The detail rows below take their parent link from dbStoreGroup.ID as read after
                // this insert.
                await this.databaseService.InsertAsync<StoreGroup>(dbStoreGroup);

                foreach (var storeGroupDetails in storeGroup.BackupStoreGroupDetails)
                {
                    var dbStoreGroupDetails = new StoreGroupDetail()
                    {
                        StoreGroups_ID = dbStoreGroup.ID,
                        StoreNumber = storeGroupDetails.StoreNumber ?? "0"
                    };
                    await this.databaseService.InsertAsync<StoreGroupDetail>(dbStoreGroupDetails);
                }
            }
        }

        // Import processing can be safely deleted and restored
        if (tempModel.BackupImportProcessings != null && options.ProcessImportProcessing)
        {
            // Truncation removes every import record; the CreateDate values are copied from the
            // backup rather than set to the time of the restore.
            await this.databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("ImportProcessing"));

            foreach (var importProcessing in tempModel.BackupImportProcessings)
            {
                // A record without a POS store number takes the store number configured in the
                // application settings.
                var POSStoreNumber = importProcessing.POSStoreNumber ?? this.applicationSettingsService.StoreNumber;
                var dbImportProcessing = new ImportProcessing()
                {
                    BaseImportFileName = importProcessing.BaseImportFileName,
                    CreateDate = importProcessing.CreateDate,
                    DLLName = importProcessing.DLLName,
                    POSName = importProcessing.POSName,
                    POSStoreNumber = POSStoreNumber,
                    RecordsImported = importProcessing.RecordsImported
                };
                await this.databaseService.InsertAsync<ImportProcessing>(dbImportProcessing);
            }
        }

        // Startup checks
        if (tempModel.BackupStartupChecks != null && options.ProcessStartupChecks)
        {
            // Startup checks go to a JSON file in the application data folder rather than to the
            // database. WriteAllText replaces any existing file.
            var path = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(), "StartupChecks.json");
            var contents = JsonConvert.SerializeObject(tempModel.BackupStartupChecks, Formatting.Indented);
            File.WriteAllText(path, contents);
        }
    }

    /// <summary>
    /// Returns false when any section throws. Sections that finished before the failure stay
    /// applied, because nothing here undoes them. The order of sections matters: strategies, views
    /// and rounding schemes each delete their rows from the one snapshot taken below.
    /// </summary>
    public async Task<bool> RestoreBackupDataModelSettings(BackupDataModel blobBackupFile, BackupRestoreOptions backupRestoreOptions)
    {
        try
        {
            // A single snapshot of the GlobalFileConfig rows drives the delete lists for
            // strategies, views and rounding schemes. Rows inserted by an earlier section are
            // therefore not in it.
            IEnumerable<BackupGlobalFileConfigModel> globalFileConfigList = await this.databaseService.QueryAsync<BackupGlobalFileConfigModel>(MeltaNex.GetGlobalFileConfigsForBackup()) ?? new List<BackupGlobalFileConfigModel>();

            // Every STRATEGIES row is removed, whatever its Name, before the backup's steps are
            // written, so strategies missing from the backup disappear.
            if (blobBackupFile.BackupStrategySteps != null && backupRestoreOptions.ProcessStrategySteps)
            {
                //Checking existing rows to avoid duplicates

                var deleteRows = globalFileConfigList.Where(x => x.Section.Equals("STRATEGIES", StringComparison.OrdinalIgnoreCase)).ToList();

                await this.DeleteCurrentItems(deleteRows);
                await this.RestoreGlobalFileConfigs(blobBackupFile.BackupStrategySteps);
            }

            // This section deletes the same view rows as the legacy path, but reads them from the
            // snapshot rather than from a fresh query.
            if (blobBackupFile.BackupViews != null && backupRestoreOptions.ProcessViews)
            {
                // Delete current views the original views must be protected

                List<BackupGlobalFileConfigModel> deleteViews = (from x in globalFileConfigList
                                                                 where x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase)
                                                                    || (x.Key != null && x.Key.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase))
                                                                    || (x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase)
                                                                && x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase))
                                                                 select x).ToList();

                await this.DeleteCurrentItems(deleteViews);
                await this.RestoreGlobalFileConfigs(blobBackupFile.BackupViews);
            }

            // Only ROUNDING rows are replaced. The RoundingScheme header table is then filled in
            // for scheme names it lacks.
            if (blobBackupFile.BackupRoundingSchemes != null && backupRestoreOptions.ProcessRoundingSchemes)
            {
                //Delete current Rounding Schemes
                var deleteRows = globalFileConfigList.Where(x => x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase)).ToList();
                await this.DeleteCurrentItems(deleteRows);
                await this.RestoreGlobalFileConfigs(blobBackupFile.BackupRoundingSchemes);

                // Reconstitute the RoundingScheme headers that ride along in the backup.
                await this.SeedRoundingSchemeHeadersAsync(blobBackupFile.BackupRoundingSchemes);
            }

            // Added on top of existing rows without a delete. Only rows identical in all four
            // fields are skipped.
            if (blobBackupFile.BackupGlobalFileConfigs != null && backupRestoreOptions.ProcessGlobalFileConfigs)
            {
                await this.RestoreGlobalFileConfigs(blobBackupFile.BackupGlobalFileConfigs);
                // Reads back the strategy names now in the STRATEGIES section purely to log them.
                var restoredStrategyList = await this.globalFileConfigService.GetNameListForSectionAsync("STRATEGIES", 0);
                restoredStrategyList.ForEach(x =>
                {
                    // The level check skips the logging call for each name when Information
                    // logging is off.
                    if (this.logger.IsEnabled(LogLevel.Information))
                    {
                        this.logger.LogInformation("Restored Strategy: {StrategyName}", x);
                    }
                });
            }

            if (blobBackupFile.BackupCustomGroups != null && backupRestoreOptions.ProcessCustomGroups)
            {
                // Each strategy name is handled once. A backup with groups for strategies A, A and
                // B runs two delete passes, for A and B.
                List<string> deleteCustomGroupRows = blobBackupFile.BackupCustomGroups.Select(x => x.StrategyName).Distinct().ToList();

                foreach (var strategy in deleteCustomGroupRows)
                {
                    // The SKUs are deleted first because they are found through the join to
                    // CustomGroups on GroupID; once the groups are deleted the join matches
                    // nothing.
                    var sql = $"DELETE FROM CustomGroupSkus " +
                              $"FROM CustomGroups INNER JOIN " +
                              $"  CustomGroupSkus ON CustomGroups.GroupID = CustomGroupSkus.GroupID " +
                              $"WHERE(CustomGroups.StrategyName = @StrategyName)";
                    await this.databaseService.ExecuteAsync(sql, new { StrategyName = strategy });

                    sql = $"DELETE " +
                          $"FROM CustomGroups " +
                          $"WHERE(CustomGroups.StrategyName = @StrategyName)";
                    await this.databaseService.ExecuteAsync(sql, new { StrategyName = strategy });
                }

                foreach (var backupCustomGroup in blobBackupFile.BackupCustomGroups)
                {
                    // A group without a store number is restored as "ALL".
                    var customGroup = new CustomGroup()
                    {
                        Active = backupCustomGroup.Active,
                        Description = backupCustomGroup.Description,
                        GroupName = backupCustomGroup.GroupName,
                        RuleText = backupCustomGroup.RuleText,
                        StepNumber = backupCustomGroup.StepNumber,
                        StoreNumber = backupCustomGroup.StoreNumber ?? "ALL",
                        StrategyName = backupCustomGroup.StrategyName
                    };

                    // The SKU inserts below use customGroup.GroupID as read after this insert.
                    await this.databaseService.InsertAsync<CustomGroup>(customGroup);

                    foreach (var backupCustomGroupSku in backupCustomGroup.BackupCustomGroupSkus)
                    {
                        // The existence check stops one SKU being added twice to a group, for
                        // example when the backup lists the same SKU twice.
                        await this.AddCustomGroupSkuIfNotExistsAsync(customGroup.GroupID, backupCustomGroupSku.Sku, backupCustomGroupSku.Description);
                    }
                }
            }

            if (blobBackupFile.BackupSkuLevelExceptions != null && backupRestoreOptions.ProcessSkuLevelExceptions)
            {
                // Deletion is limited to the strategies named in the backup; exceptions for other
                // strategies are not touched.
                List<string> deleteSkuLevelExceptionRows = blobBackupFile.BackupSkuLevelExceptions.Select(x => x.StrategyName).Distinct().ToList();
                foreach (var strategy in deleteSkuLevelExceptionRows)
                {
                    // Rows with the DUPLICATE store number are kept
                    await this.databaseService.ExecuteAsync("DELETE FROM SkuExceptions WHERE StrategyName = @StrategyName AND StoreNumber <> 'DUPLICATE'", new { StrategyName = strategy });
                }

                foreach (var skuLevelException in blobBackupFile.BackupSkuLevelExceptions)
                {
                    // An exception without a store number is stored as "~".
                    var dbSkuLevelException = new SkuLevelException()
                    {
                        Active = skuLevelException.Active,
                        Description = skuLevelException.Description,
                        Sku = skuLevelException.Sku,
                        StoreNumber = skuLevelException.StoreNumber ?? "~",
                        StrategyName = skuLevelException.StrategyName,
                        RuleText = skuLevelException.RuleText
                    };

                    await this.databaseService.InsertAsync<SkuLevelException>(dbSkuLevelException);
                }
            }

            // Same truncate-and-reinsert as the legacy store group restore. Store groups in the
            // backup replace all current groups.
            if (blobBackupFile.BackupStoreGroups != null && backupRestoreOptions.ProcessStoreGroups)
            {
                await this.databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("StoreGroups"));
                await this.databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("StoreGroupDetails"));

                foreach (var storeGroup in blobBackupFile.BackupStoreGroups)
                {
                    var dbStoreGroup = new StoreGroup()
                    {
                        CreateDate = storeGroup.CreateDate,
                        GroupName = storeGroup.GroupName
                    };
                    await this.databaseService.InsertAsync<StoreGroup>(dbStoreGroup);

                    foreach (var storeGroupDetails in storeGroup.BackupStoreGroupDetails)
                    {
                        var dbStoreGroupDetails = new StoreGroupDetail()
                        {
                            StoreGroups_ID = dbStoreGroup.ID,
                            StoreNumber = storeGroupDetails.StoreNumber ?? "0"
                        };

                        await this.databaseService.InsertAsync<StoreGroupDetail>(dbStoreGroupDetails);
                    }
                }
            }

            // Truncates and reinserts import records in the same way as the legacy path, including
            // the store number fallback.
            if (blobBackupFile.BackupImportProcessings != null && backupRestoreOptions.ProcessImportProcessing)
            {
                await this.databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("ImportProcessing"));

                foreach (var importProcessing in blobBackupFile.BackupImportProcessings)
                {
                    var POSStoreNumber = importProcessing.POSStoreNumber ?? this.applicationSettingsService.StoreNumber;
                    var dbImportProcessing = new ImportProcessing()
                    {
                        BaseImportFileName = importProcessing.BaseImportFileName,
                        CreateDate = importProcessing.CreateDate,
                        DLLName = importProcessing.DLLName,
                        POSName = importProcessing.POSName,
                        POSStoreNumber = POSStoreNumber,
                        RecordsImported = importProcessing.RecordsImported
                    };
                    await this.databaseService.InsertAsync<ImportProcessing>(dbImportProcessing);
                }
            }

            //Startup checks
            if (blobBackupFile.BackupStartupChecks != null && backupRestoreOptions.ProcessStartupChecks)
            {
                // Overwrites the local startup checks file with the backup's copy, indented.
                var path = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(), "StartupChecks.json");
                var contents = JsonConvert.SerializeObject(blobBackupFile.BackupStartupChecks, Formatting.Indented);
                File.WriteAllText(path, contents);
            }

            return true;
        }
        catch (Exception e)
        {
            // The message is the current method's full name; the exception itself carries the
            // detail.
            this.logger.LogError(e, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
            return false;
        }
    }
    /// <summary>
    /// Adds the SKU to the custom group unless the group already holds it.
    /// </summary>
    private Task AddCustomGroupSkuIfNotExistsAsync(int groupId, string sku, string description)
    {
        // The check and the insert are one statement, so the caller needs no separate existence
        // query.
        const string sql = @"INSERT INTO CustomGroupSkus (GroupID, SKU, Description)
              SELECT @GroupID, @Sku, @Description
              WHERE NOT EXISTS (SELECT 1 FROM CustomGroupSkus WHERE GroupID = @GroupID AND SKU = @Sku)";

        return this.databaseService.ExecuteAsync(sql, new { GroupID = groupId, Sku = sku, Description = description });
    }

    /// <summary>
    /// Runs the async send on the thread pool and blocks the caller until it finishes. The returned
    /// result is discarded.
    /// </summary>
    public void SendStrategyToCloud(bool force, BackupRestoreOptions backupRestoreOptions)
    {
        Task.Run(async () =>
        {
            return await this.SendStrategyToCloudAsync(force, backupRestoreOptions);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The flag is inverted into force. The default coreSendIfDirty = true gives force = false,
    /// with every section selected by BackupRestoreOptions.BackupAll().
    /// </summary>
    public Task<BackupDataToCloudResult> SendStrategyToCloudAsync(bool coreSendIfDirty = true) =>
        SendStrategyToCloudAsync(force: !coreSendIfDirty, BackupRestoreOptions.BackupAll());

    public async Task<BackupDataToCloudResult> SendStrategyToCloudAsync(bool force, BackupRestoreOptions backupRestoreOptions)
    {
        // The work runs inside the progress updater's splash wrapper with the caption given below.
        // The wrapper's result is what this method returns.
        return await this.progressUpdater.RunWithSplashAsync<BackupDataToCloudResult>(async () =>
        {
            var watch = Stopwatch.StartNew();
            var result = new BackupDataToCloudResult();

            try
            {
                // The local backup is written first; its FileName is what gets uploaded.
                result.BackupDataToLocalFileResult = await this.BackupDataToFileV3Async(backupRestoreOptions);
                this.logger.LogInformation("Backup to Local Completed");

                // On this and the next early return, Success is never set and Exception explains
                // why.
                if (!result.BackupDataToLocalFileResult.Success)
                {
                    result.Exception = result.BackupDataToLocalFileResult.Exception;
                    return result;
                }

                // The cloud submission needs a store number, so nothing is sent without one.
                if (string.IsNullOrEmpty(this.applicationSettingsService.StoreNumber))
                {
                    result.Exception = new Exception("Store number is not configured");
                    return result;
                }

                // The whole backup file is read into memory as one string and sent as is.
                var fileContent = await File.ReadAllTextAsync(result.BackupDataToLocalFileResult.FileName);

                var backupDate = await this.apiClientService.SubmitStrategyBackupAsync(
                    this.applicationSettingsService.StoreNumber,
                    this.applicationSettingsService.PrimaryVendorId,
                    "manual",
                    fileContent);

                // Only a returned date counts as success. A null date is treated as a failed
                // upload, even though no exception was thrown.
                if (backupDate.HasValue)
                {
                    result.Success = true;
                    result.BackupDate = backupDate.Value;
                    this.logger.LogInformation("Strategy backup submitted to cloud: {BackupDate}", result.BackupDate);
                }
                else
                {
                    result.Exception = new Exception("Cloud backup failed — server did not confirm receipt");
                    this.logger.LogWarning("SubmitStrategyBackupAsync returned null — cloud backup may have failed");
                }
            }
            catch (Exception e)
            {
                // Exceptions are captured into the result instead of thrown, so callers must check
                // Success and Exception.
                result.Exception = e;
                this.logger.LogError(e, e.Message);
            }

            if (this.logger.IsEnabled(LogLevel.Information))
            {
                // The elapsed time is logged on every path that reaches here, successful or not.
                // "N1" gives one decimal place, for example 12.345 seconds logs as 12.3.
                this.logger.LogInformation("Backup time Elapsed {TotalSeconds} seconds", watch.Elapsed.TotalSeconds.ToString("N1"));
            }

            return result;
        }, "Backing up Strategy to Cloud");
    }

    private void SetSplashScreenProgress(SetSplashScreenProgressEventArgs arg)
    {
        this.progressUpdater.SetSplashScreenProgress(arg);
    }

    private void SetSplashScreenState(string status)
    {
        // Passes an empty string as the second argument to the progress updater.
        this.progressUpdater.SetSplashScreenState(status, "");
    }

    /// <summary>
    /// Deletes the given GlobalFileConfig rows. Returns true when every row was
    /// removed, so the caller can tell whether the old config was actually cleared
    /// before a restore re-writes it.
    /// </summary>
    private async Task<bool> DeleteCurrentItems(List<BackupGlobalFileConfigModel> data)
    {
        // A failed delete is counted and the loop moves on, so one bad row does not stop the rest.
        int errors = 0;

        foreach (var x in data)
        {
            try
            {
                // Null or empty Name is matched as an empty string, the same form
                // RestoreGlobalFileConfigs stores. Key is compared as given.
                await this.databaseService.ExecuteAsync("DELETE From GlobalFileConfig WHERE Section = @Section and Name = @Name and [Key] = @Key;", new { Section = x.Section, Name = string.IsNullOrEmpty(x.Name) ? string.Empty : x.Name, Key = x.Key });
            }
            catch (Exception)
            {
                errors++;
            }
        }

        return errors == 0;
    }

    /// <summary>
    /// Restores GlobalFileConfig rows, skipping any row that is already present
    /// unchanged. The set of rows already in the database is loaded once up front
    /// so each row does not require its own existence query. A row whose value has
    /// changed (or that is missing) is inserted as a fresh row.
    /// </summary>
    private async Task<bool> RestoreGlobalFileConfigs(List<BackupGlobalFileConfigModel> data)
    {
        // Returns early without touching the database when there is nothing to restore.
        if (data == null || data.Count == 0)
        {
            return true;
        }

        // The set also takes the identity of each row inserted below. Two identical rows in one
        // backup list are therefore inserted once, and the second is skipped.
        var present = await this.LoadGlobalFileConfigIdentitiesAsync();
        int errors = 0;
        int skipped = 0;

        foreach (var globalFileConfig in data)
        {
            try
            {
                var name = string.IsNullOrEmpty(globalFileConfig.Name) ? string.Empty : globalFileConfig.Name;
                // The identity is built after Name is normalized, so null and empty names give the
                // same identity.
                var identity = GlobalFileConfigHasher.RowIdentity(globalFileConfig.Section, name, globalFileConfig.Key, globalFileConfig.Value);

                // Add() returns false when the exact same row already exists - leave it alone.
                if (!present.Add(identity))
                {
                    skipped++;
                    continue;
                }

                var dbGlobalFileConfig = new GlobalFileConfig()
                {
                    Key = globalFileConfig.Key,
                    Name = name,
                    Section = globalFileConfig.Section,
                    Value = globalFileConfig.Value
                };
                await this.databaseService.InsertAsync<GlobalFileConfig>(dbGlobalFileConfig);
            }
            catch (Exception)
            {
                // The row is counted as an error and the remaining rows are still processed.
                errors++;
            }
        }

        if (skipped > 0)
        {
            // Only the skip count is logged; errors show up only in the return value.
            this.logger.LogInformation("GlobalFileConfig restore: skipped {Skipped} row(s) already present unchanged", skipped);
        }

        return errors == 0;
    }

    /// <summary>
    /// Reads the identity (Section + Name + Key + Value) of every GlobalFileConfig
    /// row currently in the database, for duplicate detection during a restore.
    /// </summary>
    private async Task<HashSet<string>> LoadGlobalFileConfigIdentitiesAsync()
    {
        // Ordinal comparison is case-sensitive, so Section "Rounding" and "ROUNDING" give
        // different identities, unlike the case-insensitive section filters used for deletes.
        var identities = new HashSet<string>(StringComparer.Ordinal);

        try
        {
            var existing = await this.databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT [Section], [Name], [Key], [Value] FROM GlobalFileConfig") ?? new List<GlobalFileConfig>();

            foreach (var row in existing)
            {
                identities.Add(GlobalFileConfigHasher.RowIdentity(row.Section, row.Name, row.Key, row.Value));
            }
        }
        catch (Exception e)
        {
            // If the comparison cannot be made, fall back to inserting everything
            // rather than blocking the restore.
            this.logger.LogWarning(e, "Could not read existing GlobalFileConfig rows; restore will not de-duplicate");
        }

        // After a failed read this set is empty, so no row of the restore is skipped.
        return identities;
    }

    /// <summary>
    /// Derives the distinct scheme names from the restored ROUNDING rows and writes a
    /// RoundingScheme header row, with zero defaults, for each one that is not already
    /// present. An existing scheme is left untouched.
    /// </summary>
    private async Task SeedRoundingSchemeHeadersAsync(List<BackupGlobalFileConfigModel> roundingEntries)
    {
        // One timestamp is shared by every header, so CreateDate and LastUpdate are equal across
        // all rows seeded in this call.
        var now = DateTime.Now;
        // Blank names are dropped, and names are deduplicated ignoring case. "Std" then "STD"
        // yields one entry, "Std", because Distinct keeps the first occurrence.
        var schemeNames = roundingEntries
            .Select(x => x.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var schemeName in schemeNames)
        {
            // NOT EXISTS guard keeps this idempotent and non-destructive: only missing
            // headers are inserted, existing schemes are never modified.
            const string sql = @"IF NOT EXISTS (SELECT 1 FROM RoundingScheme WHERE SchemeName = @SchemeName)
                  INSERT INTO RoundingScheme (SchemeName, CreateDate, LastUpdate, Levels, FromSum, ToSum, SetSum, UpperLimit)
                  VALUES (@SchemeName, @Now, @Now, 0, 0, 0, 0, 0)";

            await this.databaseService.ExecuteAsync(sql, new { SchemeName = schemeName, Now = now });
        }

        // The count is the number of names checked, including schemes that already existed and
        // were not inserted.
        this.logger.LogInformation("Seeded RoundingScheme headers for {Count} scheme(s) from GlobalFileConfig restore", schemeNames.Count);
    }

    /// <summary>
    /// A strategy is stored in GlobalFileConfig as one row per rule, with
    /// Section = STRATEGIES, Name = strategy name and Key = rule name. For each
    /// restored strategy that has steps, this deletes the existing rule rows and
    /// re-inserts the backup's copy. A strategy without steps in the backup is
    /// skipped and its existing rules are left untouched.
    /// </summary>
    private async Task SyncStrategiesToGlobalFileConfigAsync(List<BackupPricingStrategy> strategies, BackupRestoreResult result)
    {
        // Null and empty lists are treated alike, and no database call is made.
        if (strategies == null || strategies.Count == 0)
        {
            // Nothing to restore - this backup carries no strategies at all.
            return;
        }

        try
        {
            foreach (var strategy in strategies)
            {
                // A strategy with no steps is skipped before its delete, so a backup that lists
                // only a name cannot wipe that strategy's rules.
                if (strategy.Steps == null || strategy.Steps.Count == 0)
                {
                    this.logger.LogWarning("Skipping restore of strategy '{StrategyName}' — the backup contains no steps for it. Existing rules for this strategy were left untouched.", strategy.Name);
                    continue;
                }

                // Only this strategy's rows are removed; the Section literal is exact here rather
                // than case-insensitive.
                await this.databaseService.ExecuteAsync(
                    "DELETE FROM GlobalFileConfig WHERE Section = 'STRATEGIES' AND Name = @StrategyName",
                    new { StrategyName = strategy.Name });

                foreach (var step in strategy.Steps)
                {
                    var row = new GlobalFileConfig
                    {
                        Section = "STRATEGIES",
                        Name = strategy.Name,
                        Key = step.Name,
                        Value = step.RuleText
                    };
                    await this.databaseService.InsertAsync<GlobalFileConfig>(row);
                    // StepsRestored counts inserted rows across all strategies in this call.
                    result.StepsRestored++;
                }

                // The strategy is noted only after all of its steps were inserted.
                result.NoteStrategy(strategy.Name);
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Error syncing restored strategies to GlobalFileConfig");
            // Rethrown after logging. Strategies already written before the failure stay in the
            // database, and their counts stay in result.
            throw;
        }
    }
}
