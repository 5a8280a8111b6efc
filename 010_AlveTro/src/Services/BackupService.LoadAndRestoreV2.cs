/*
 * Reads backup files of any detected format into a V2 or V3 model, restores a V2 model into the
 * database, and prunes the strategy backup folder. Both load methods have the format detector
 * analyse the file, deserialize its JSON according to the detected version, and convert it into
 * the model they return. The detected version and any error travel back in a tuple instead of an
 * exception. The detector's temp files are always cleaned up afterwards. A restore runs pricing
 * strategies first, then application settings, then wraps the remaining sections in a V1 model and
 * passes them to the legacy restore path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using Dapper.FastCrud;
using DevExpress.Docs;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.DataImport.Services;
using AlveTro.Database;
using AlveTro.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services;

public partial class BackupService : IBackupService
{
    /// <summary>
    /// The returned format version is the one detected in the file, not the model's version, so a
    /// V1 file comes back as a converted V3 model tagged V1_Legacy. Callers can use this to tell a
    /// converted backup from a native one.
    /// </summary>
    public async Task<(BackupDataModelV3? backup, BackupFormatVersion formatVersion, string? error)> LoadBackupFileV3Async(string fileName)
    {
        // Declared outside the try so the finally block can reach it; it stays null only if the
        // analysis call itself throws, and then there is nothing to clean up.
        BackupFileAnalysisResult? analysisResult = null;

        try
        {
            analysisResult = await backupFormatDetector.AnalyzeBackupFileAsync(fileName);

            // An unsuccessful analysis returns the detector's own error message with format
            // Unknown, and no deserialization is attempted.
            if (!analysisResult.Success)
            {
                logger.LogWarning("Failed to analyze backup file: {Error}", analysisResult.ErrorMessage);
                return (null, BackupFormatVersion.Unknown, analysisResult.ErrorMessage);
            }

            // The level check skips building the log call when Information logging is off.
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation(
                    "Backup file analyzed for V3 load: Format={Format}, ExtractedFromZip={Extracted}",
                    analysisResult.FormatVersion,
                    analysisResult.WasExtractedFromZip);
            }

            if (analysisResult.FormatVersion == BackupFormatVersion.V3_Current)
            {
                // JsonContent is assumed to be set once analysis succeeded, hence the
                // null-forgiving operator; a JSON literal null still yields a null model and is
                // handled below.
                var v3Model = JsonConvert.DeserializeObject<BackupDataModelV3>(analysisResult.JsonContent!);
                if (v3Model == null)
                {
                    return (null, BackupFormatVersion.V3_Current, "Failed to deserialize V3 backup file");
                }
                return (v3Model, BackupFormatVersion.V3_Current, null);
            }

            if (analysisResult.FormatVersion == BackupFormatVersion.V2_Current)
            {
                var v2Model = JsonConvert.DeserializeObject<BackupDataModelV2>(analysisResult.JsonContent!);
                if (v2Model == null)
                {
                    return (null, BackupFormatVersion.V2_Current, "Failed to deserialize V2 backup file");
                }
                // A V2 file needs one conversion step to reach the V3 shape.
                var v3Model = V2ToV3Mapper.MapToV3(v2Model);
                return (v3Model, BackupFormatVersion.V2_Current, null);
            }

            if (analysisResult.FormatVersion == BackupFormatVersion.V1_Legacy)
            {
                var v1Model = JsonConvert.DeserializeObject<AlveTro.Common.Models.BackupDataModel>(analysisResult.JsonContent!);
                if (v1Model == null)
                {
                    return (null, BackupFormatVersion.V1_Legacy, "Failed to deserialize V1 backup file");
                }
                // V1 -> V2 -> V3
                var v2Model = legacyBackupMapper.MapToV2(v1Model);
                // A V1 file has no direct V3 mapping, so it is converted to V2 first and that
                // result is converted again.
                var v3Model = V2ToV3Mapper.MapToV3(v2Model);
                return (v3Model, BackupFormatVersion.V1_Legacy, null);
            }

            // Reached only when analysis succeeded but reported a version none of the branches
            // handle.
            return (null, BackupFormatVersion.Unknown, "Unknown backup format version");
        }
        catch (Exception exception)
        {
            // Any failure in deserialization or mapping is logged with the file name and turned
            // into an error tuple, so this method does not throw for a bad file.
            logger.LogError(exception, "Error loading backup file for V3: {FileName}", fileName);
            return (null, BackupFormatVersion.Unknown, $"Error loading backup file: {exception.Message}");
        }
        finally
        {
            if (analysisResult != null)
            {
                // Runs on every exit path, including the early returns and the catch, so temp
                // files from zip extraction are released whether or not loading worked.
                backupFormatDetector.CleanupTempFiles(analysisResult);
            }
        }
    }

    /// <summary>
    /// Thins StrategyFileBackupDirectory by age band, keeping one non-JSON file per year for files
    /// over a year old, one per month number for files over a month old, and one per day-of-month
    /// for newer files. Newer JSON files survive only if written today. A failure on one file is
    /// ignored so the rest are still processed.
    /// </summary>
    private void CleanupOldBackupFiles()
    {
        try
        {
            // Collects every file in the folder regardless of extension; the extension only
            // matters inside the age checks below.
            var files = new System.Collections.Generic.List<FileInfo>();
            foreach (string file in Directory.GetFiles(StrategyFileBackupDirectory, "*"))
            {
                files.Add(new FileInfo(file));
            }
            if (files.Count > 0)
            {
                // These lists record which year, month number and day number already have a kept
                // file, so later files in the same bucket are deleted. Only the number is stored,
                // so a month bucket such as 3 is shared by every year's third month within its
                // band.
                System.Collections.Generic.List<int> yearsAdded = new System.Collections.Generic.List<int>();
                System.Collections.Generic.List<int> monthsAdded = new System.Collections.Generic.List<int>();
                System.Collections.Generic.List<int> daysAdded = new System.Collections.Generic.List<int>();
                // Files are visited most recently accessed first, so in each bucket the first one
                // reached is kept and the rest are removed. The ages themselves are measured from
                // LastWriteTime, not from the access time used for ordering.
                foreach (FileInfo file in (from X in files
                                           orderby X.LastAccessTime descending
                                           select X))
                {
                    try
                    {
                        // Older than one year: a JSON file here is always deleted, and a non-JSON
                        // file is kept only if no other file of its write year was kept yet. For
                        // example, three non-JSON files all written in the same year two years ago
                        // leave one file behind.
                        if (file.LastWriteTime.Date < DateTime.Now.AddYears(-1))
                        {
                            if (!file.Extension.Contains("json", StringComparison.OrdinalIgnoreCase) && !yearsAdded.Contains(file.LastWriteTime.Date.Year))
                            {
                                yearsAdded.Add(file.LastWriteTime.Date.Year);
                            }
                            else
                            {
                                FileExtension.TryDelete(file.FullName);
                            }
                        }
                        else if (file.LastWriteTime.Date < DateTime.Now.AddMonths(-1))
                        {
                            if (!file.Extension.Contains("json", StringComparison.OrdinalIgnoreCase) && !monthsAdded.Contains(file.LastWriteTime.Date.Month))
                            {
                                monthsAdded.Add(file.LastWriteTime.Date.Month);
                            }
                            else
                            {
                                FileExtension.TryDelete(file.FullName);
                            }
                        }
                        else if (file.Extension.Contains("json", StringComparison.OrdinalIgnoreCase))
                        {
                            if (file.LastWriteTime.Date != DateTime.Now.Date)
                            {
                                FileExtension.TryDelete(file.FullName);
                            }
                        }
                        else if (daysAdded.Contains(file.LastWriteTime.Date.Day))
                        {
                            FileExtension.TryDelete(file.FullName);
                        }
                        else
                        {
                            daysAdded.Add(file.LastWriteTime.Date.Day);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Error cleaning up old backup files");
        }
    }

    /// <summary>
    /// Reads a file as a V1 model without format detection or conversion. Returns null when the
    /// file is missing, when reading or deserialization fails (logged under this method's full
    /// name), or when the JSON is the literal null.
    /// </summary>
    public AlveTro.Common.Models.BackupDataModel? LoadBackupDataModelFromFile(string fileName)
    {
        if (File.Exists(fileName))
        {
            try
            {
                return JsonConvert.DeserializeObject<AlveTro.Common.Models.BackupDataModel>(File.ReadAllText(fileName));
            }
            catch (Exception exception)
            {
                logger.LogError(exception, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
            }
        }
        return null;
    }

    /// <summary>
    /// Loads any supported format into the V2 shape used by the restore path. V3 is flattened back
    /// to V2, V2 is taken as is, and V1 goes through the legacy mapper. The tuple carries the
    /// detected version, not V2.
    /// </summary>
    public async Task<(BackupDataModelV2? backup, BackupFormatVersion formatVersion, string? error)> LoadBackupFileAsync(string fileName)
    {
        // Kept outside the try for the same cleanup reason as in LoadBackupFileV3Async.
        BackupFileAnalysisResult? analysisResult = null;

        try
        {
            analysisResult = await backupFormatDetector.AnalyzeBackupFileAsync(fileName);

            if (!analysisResult.Success)
            {
                logger.LogWarning("Failed to analyze backup file: {Error}", analysisResult.ErrorMessage);
                return (null, BackupFormatVersion.Unknown, analysisResult.ErrorMessage);
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation(
                    "Backup file analyzed: Format={Format}, ExtractedFromZip={Extracted}",
                    analysisResult.FormatVersion,
                    analysisResult.WasExtractedFromZip);
            }

            // V3 backup file
            if (analysisResult.FormatVersion == BackupFormatVersion.V3_Current)
            {
                var v3Model = JsonConvert.DeserializeObject<BackupDataModelV3>(analysisResult.JsonContent!);
                if (v3Model == null)
                {
                    return (null, BackupFormatVersion.V3_Current, "Failed to deserialize V3 backup file");
                }
                // FormatVersion is stamped as 3 so the V2-shaped result still records that it came
                // from a V3 file. Import processings and startup checks are not set here and keep
                // their defaults.
                var v2Equivalent = new BackupDataModelV2
                {
                    FormatVersion = 3,
                    CreateDate = v3Model.CreateDate,
                    CreatedOnComputerName = v3Model.CreatedOnComputerName,
                    VendorName = v3Model.VendorName,
                    StoreNumber = v3Model.StoreNumber,
                    StoreName = v3Model.StoreName,
                    ApplicationVersion = v3Model.ApplicationVersion,
                    BackupPricingStrategies = v3Model.PricingStrategies,
                    BackupApplicationSettings = v3Model.ApplicationSettings,
                    BackupStoreGroups = v3Model.StoreGroups,
                    BackupDatabaseConnections = v3Model.DatabaseConnections,
                    BackupGlobalFileConfigs = v3Model.GlobalFileConfigs
                };
                // Collect view entries from separate typed lists
                var viewEntries = new System.Collections.Generic.List<BackupGlobalFileConfigModel>();
                if (v3Model.SelectionBoxViews != null)
                {
                    // Each typed view group holds its raw config entries, and SelectMany flattens
                    // them into the single BackupViews list the V2 model uses.
                    viewEntries.AddRange(v3Model.SelectionBoxViews.SelectMany(v => v.Entries));
                }
                if (v3Model.ColumnViews != null)
                {
                    viewEntries.AddRange(v3Model.ColumnViews.SelectMany(v => v.Entries));
                }
                // Custom field names — serialize the typed list back as a JSON string entry
                if (v3Model.CustomFieldNames is { Count: > 0 })
                {
                    // The typed custom field names are written back as one JSON string under
                    // VIEWMANAGER / NAMEMAPPINGS / USER. This mirrors the single config entry the
                    // V2 format stores them in.
                    viewEntries.Add(new BackupGlobalFileConfigModel
                    {
                        Section = "VIEWMANAGER",
                        Name = "NAMEMAPPINGS",
                        Key = "USER",
                        Value = JsonConvert.SerializeObject(v3Model.CustomFieldNames)
                    });
                }
                // Custom sort orders — reconstruct the original SORTS section entries
                if (v3Model.CustomSortOrders != null)
                {
                    foreach (var sortOrder in v3Model.CustomSortOrders)
                    {
                        // Preset index 0 maps to the active sort key and any other index to a
                        // numbered preset key, for example index 2 gives PresetSortSequence2.
                        var sortKey = sortOrder.PresetIndex == 0
                            ? "ActiveSortSequence"
                            : $"PresetSortSequence{sortOrder.PresetIndex}";
                        viewEntries.Add(new BackupGlobalFileConfigModel
                        {
                            Section = "SETTINGS",
                            Name = "SORTS",
                            Key = sortKey,
                            Value = sortOrder.JsonValue
                        });
                    }
                }
                // An empty list becomes null, so a V3 file with no views looks the same as a V2
                // file without a BackupViews section.
                v2Equivalent.BackupViews = viewEntries.Count > 0 ? viewEntries : null;
                return (v2Equivalent, BackupFormatVersion.V3_Current, null);
            }

            // V2 backup file
            if (analysisResult.FormatVersion == BackupFormatVersion.V2_Current)
            {
                var v2Model = JsonConvert.DeserializeObject<BackupDataModelV2>(analysisResult.JsonContent!);
                if (v2Model == null)
                {
                    return (null, BackupFormatVersion.V2_Current, "Failed to deserialize V2 backup file");
                }
                return (v2Model, BackupFormatVersion.V2_Current, null);
            }

            // V1 backup file (legacy)
            if (analysisResult.FormatVersion == BackupFormatVersion.V1_Legacy)
            {
                var v1Model = JsonConvert.DeserializeObject<AlveTro.Common.Models.BackupDataModel>(analysisResult.JsonContent!);
                if (v1Model == null)
                {
                    return (null, BackupFormatVersion.V1_Legacy, "Failed to deserialize V1 backup file");
                }
                var v2Model = legacyBackupMapper.MapToV2(v1Model);
                return (v2Model, BackupFormatVersion.V1_Legacy, null);
            }

            return (null, BackupFormatVersion.Unknown, "Unknown backup format version");
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Error loading backup file: {FileName}", fileName);
            return (null, BackupFormatVersion.Unknown, $"Error loading backup file: {exception.Message}");
        }
        finally
        {
            if (analysisResult != null)
            {
                backupFormatDetector.CleanupTempFiles(analysisResult);
            }
        }
    }

    /// <summary>
    /// Restore V2 format backup - handles Pricing Strategies, Application Settings, and hybrid V1 sections.
    /// </summary>
    public async Task<bool> RestoreBackupDataModelV2Settings(BackupDataModelV2 backupModel, BackupRestoreOptions options)
    {
        try
        {
            logger.LogInformation("Starting V2 backup restore");

            // Restore Pricing Strategies (native V2 format)
            if (backupModel.BackupPricingStrategies != null && backupModel.BackupPricingStrategies.Count > 0)
            {
                // Strategies are only touched if at least one of the four strategy-related options
                // is set. RestorePricingStrategiesAsync then checks each option on its own for the
                // matching deletes and inserts.
                if (options.ProcessPricingStrategy || options.ProcessStrategySteps ||
                    options.ProcessCustomGroups || options.ProcessSkuLevelExceptions)
                {
                    await RestorePricingStrategiesAsync(backupModel.BackupPricingStrategies, options);
                }
            }

            // Restore Application Settings (native V2 format)
            if (backupModel.BackupApplicationSettings != null && backupModel.BackupApplicationSettings.Count > 0)
            {
                // Settings need both a non-empty list and the option; an empty list skips the call
                // even when the option is on.
                if (options.ProcessApplicationSettings)
                {
                    await RestoreApplicationSettingsAsync(backupModel.BackupApplicationSettings);
                }
            }

            // Restore hybrid sections (GlobalFileConfigs, StoreGroups, etc.)
            // These are copied into the V1 model and processed via existing restore methods
            var hybridModel = new AlveTro.Common.Models.BackupDataModel
            {
                CreateDate = backupModel.CreateDate,
                CreatedOnComputerName = backupModel.CreatedOnComputerName,
                VendorName = backupModel.VendorName,
                StoreNumber = backupModel.StoreNumber,
                StoreName = backupModel.StoreName,
                BackupGlobalFileConfigs = backupModel.BackupGlobalFileConfigs,
                BackupStoreGroups = backupModel.BackupStoreGroups,
                BackupImportProcessings = backupModel.BackupImportProcessings,
                BackupStartupChecks = backupModel.BackupStartupChecks,
                BackupViews = backupModel.BackupViews
            };

            // Runs even when the pricing and settings steps were skipped. The legacy sections are
            // carried over by reference in hybridModel, and RestoreLegacySections applies the
            // options to them.
            await RestoreLegacySections(hybridModel, options);

            logger.LogInformation("V2 backup restore completed successfully");
            return true;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Error restoring V2 backup");
            return false;
        }
    }

    /// <summary>
    /// Restore Pricing Strategies from V2 format - direct SQL operations, no deserialization
    /// </summary>
    private async Task RestorePricingStrategiesAsync(List<BackupPricingStrategy> strategies, BackupRestoreOptions options)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Restoring {Count} pricing strategies", strategies.Count);
        }

        foreach (var strategy in strategies)
        {
            var strategyName = strategy.Name;

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Cleaning existing data for strategy: {StrategyName}", strategyName);
            }

            // Delete in reverse dependency order to avoid FK violations
            if (options.ProcessSkuLevelExceptions)
            {
                await databaseService.ExecuteAsync(
                    @"DELETE FROM PricingStrategySkuLevelExceptions
                      WHERE PricingStrategyId IN (SELECT PricingStrategyId FROM PricingStrategies WHERE Name = @Name)",
                    new { Name = strategyName });
            }

            if (options.ProcessCustomGroups)
            {
                // Group SKUs are removed before their groups, since the SKU rows point at the
                // group ids selected in the inner subquery.
                await databaseService.ExecuteAsync(
                    @"DELETE FROM PricingStrategyCustomGroupSkus
                      WHERE PricingStrategyCustomGroupId IN (
                          SELECT PricingStrategyCustomGroupId FROM PricingStrategyCustomGroups
                          WHERE PricingStrategyId IN (SELECT PricingStrategyId FROM PricingStrategies WHERE Name = @Name))",
                    new { Name = strategyName });

                await databaseService.ExecuteAsync(
                    @"DELETE FROM PricingStrategyCustomGroups
                      WHERE PricingStrategyId IN (SELECT PricingStrategyId FROM PricingStrategies WHERE Name = @Name)",
                    new { Name = strategyName });
            }

            if (options.ProcessStrategySteps)
            {
                await databaseService.ExecuteAsync(
                    @"DELETE FROM PricingStrategySteps
                      WHERE PricingStrategyId IN (SELECT PricingStrategyId FROM PricingStrategies WHERE Name = @Name)",
                    new { Name = strategyName });
            }

            // Delete strategy last
            if (options.ProcessPricingStrategy)
            {
                // The parent row goes after the deletes above so its children are already gone
                // when they were selected for restore.
                await databaseService.ExecuteAsync(
                    "DELETE FROM PricingStrategies WHERE Name = @Name",
                    new { Name = strategyName });
            }

            // Insert fresh data
            if (options.ProcessPricingStrategy)
            {
                await databaseService.ExecuteAsync(
                    @"INSERT INTO PricingStrategies (Name, Created, Updated, DeleteDate)
                      VALUES (@Name, @Created, @Updated, @DeleteDate)",
                    new
                    {
                        strategy.Name,
                        Created = strategy.Created == DateTime.MinValue ? DateTime.Now : strategy.Created,
                        strategy.Updated,
                        strategy.DeleteDate
                    });
            }

            // Get the strategy ID (either newly created or existing after restoring child objects)
            // Use a fresh query with a longer timeout to ensure it works
            var strategyId = await databaseService.QueryFirstOrDefaultAsync<int>(
                "SELECT PricingStrategyId FROM PricingStrategies WHERE Name = @Name",
                new { Name = strategyName },
                600);

            // QueryFirstOrDefaultAsync returns 0 for an int when no row matches. This happens when
            // ProcessPricingStrategy is off and no strategy of this name exists. The strategy's
            // children are then skipped instead of being inserted against id 0.
            if (strategyId == 0)
            {
                logger.LogWarning("Could not find or create strategy: {StrategyName}", strategyName);
                continue;
            }

            // Restore child objects
            if (options.ProcessStrategySteps && strategy.Steps != null)
            {
                foreach (var step in strategy.Steps)
                {
                    await databaseService.ExecuteAsync(
                        @"INSERT INTO PricingStrategySteps
                          (PricingStrategyId, Name, RuleText, Sql, Sequence, IsActive, Created, Updated, LastExecution, DeleteDate, ChangeCount)
                          VALUES (@PricingStrategyId, @Name, @RuleText, @Sql, @Sequence, @IsActive, @Created, @Updated, @LastExecution, @DeleteDate, @ChangeCount)",
                        new
                        {
                            PricingStrategyId = strategyId,
                            step.Name,
                            step.RuleText,
                            step.Sql,
                            step.Sequence,
                            step.IsActive,
                            Created = step.Created == DateTime.MinValue ? DateTime.Now : step.Created,
                            step.Updated,
                            step.LastExecution,
                            step.DeleteDate,
                            step.ChangeCount
                        });
                }
            }

            // Restore Custom Groups
            if (options.ProcessCustomGroups && strategy.CustomGroups != null)
            {
                // Each group is inserted and then read back to get its generated id, because the
                // SKU rows below need that id as their foreign key.
                foreach (var group in strategy.CustomGroups)
                {
                    await databaseService.ExecuteAsync(
                        @"INSERT INTO PricingStrategyCustomGroups
                          (PricingStrategyId, Name, RuleText, Sql, Sequence, IsActive, Created, Updated, LastExecution, DeleteDate, ChangeCount)
                          VALUES (@PricingStrategyId, @Name, @RuleText, @Sql, @Sequence, @IsActive, @Created, @Updated, @LastExecution, @DeleteDate, @ChangeCount)",
                        new
                        {
                            PricingStrategyId = strategyId,
                            group.Name,
                            group.RuleText,
                            group.Sql,
                            group.Sequence,
                            group.IsActive,
                            Created = group.Created == DateTime.MinValue ? DateTime.Now : group.Created,
                            group.Updated,
                            group.LastExecution,
                            group.DeleteDate,
                            group.ChangeCount
                        });

                    // The lookup matches on strategy id and group name. If two groups in one
                    // strategy share a name, the SKUs go to whichever row the query returns first.
                    var groupId = await databaseService.QueryFirstOrDefaultAsync<int>(
                        @"SELECT PricingStrategyCustomGroupId FROM PricingStrategyCustomGroups
                          WHERE PricingStrategyId = @StrategyId AND Name = @Name",
                        new
                        {
                            StrategyId = strategyId,
                            group.Name
                        },
                        600);

                    if (group.Skus != null)
                    {
                        foreach (var sku in group.Skus)
                        {
                            await databaseService.ExecuteAsync(
                                @"INSERT INTO PricingStrategyCustomGroupSkus
                                  (PricingStrategyCustomGroupId, Sku, Description, IsActive, Created, Updated, LastExecution, DeleteDate)
                                  VALUES (@GroupId, @Sku, @Description, @IsActive, @Created, @Updated, @LastExecution, @DeleteDate)",
                                new
                                {
                                    GroupId = groupId,
                                    sku.Sku,
                                    sku.Description,
                                    sku.IsActive,
                                    Created = sku.Created == DateTime.MinValue ? DateTime.Now : sku.Created,
                                    sku.Updated,
                                    sku.LastExecution,
                                    sku.DeleteDate
                                });
                        }
                    }
                }
            }

            // Restore SKU Level Exceptions
            if (options.ProcessSkuLevelExceptions && strategy.SkuLevelExceptions != null)
            {
                // The loop variable is a backed-up SKU exception record, not a .NET exception; it
                // is inserted under the same strategy id resolved above.
                foreach (var exception in strategy.SkuLevelExceptions)
                {
                    await databaseService.ExecuteAsync(
                        @"INSERT INTO PricingStrategySkuLevelExceptions
                          (PricingStrategyId, Sku, Description, RuleText, Sql, IsActive, Created, Updated, LastExecution, DeleteDate)
                          VALUES (@PricingStrategyId, @Sku, @Description, @RuleText, @Sql, @IsActive, @Created, @Updated, @LastExecution, @DeleteDate)",
                        new
                        {
                            PricingStrategyId = strategyId,
                            exception.Sku,
                            exception.Description,
                            exception.RuleText,
                            exception.Sql,
                            exception.IsActive,
                            Created = exception.Created == DateTime.MinValue ? DateTime.Now : exception.Created,
                            exception.Updated,
                            exception.LastExecution,
                            exception.DeleteDate
                        });
                }
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Restored strategy: {StrategyName}", strategyName);
            }
        }
    }

    /// <summary>
    /// Restore Application Settings from V2 format - direct SQL operations, no deserialization
    /// </summary>
    private async Task RestoreApplicationSettingsAsync(List<BackupApplicationSetting> settings)
    {
        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Restoring {Count} application settings", settings.Count);
        }

        foreach (var setting in settings)
        {
            // Excluded settings are neither deleted nor inserted, so their existing database rows
            // are left untouched.
            if (SettingsTransferConstants.IsExcluded(setting.Setting)) continue;

            // Deleting by name first keeps one row per setting. If the list holds the same name
            // twice, the second pass deletes the first insert, so the later entry wins.
            await databaseService.ExecuteAsync(
                "DELETE FROM ApplicationSettings WHERE Setting = @Setting",
                new { setting.Setting });

            // Unlike the strategy inserts, CreateDate is stored exactly as backed up, with no
            // substitution for a default value.
            await databaseService.ExecuteAsync(
                @"INSERT INTO ApplicationSettings (Setting, Value, ValueType, CreateDate, LastUpdate)
                  VALUES (@Setting, @Value, @ValueType, @CreateDate, @LastUpdate)",
                new
                {
                    setting.Setting,
                    setting.Value,
                    setting.ValueType,
                    setting.CreateDate,
                    setting.LastUpdate
                });
        }
    }
}
