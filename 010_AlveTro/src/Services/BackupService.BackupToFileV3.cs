/*
 * Builds a version-3 settings backup: it reads each selected category from the database, trims it
 * to any requested names, writes the combined model as indented JSON and then zips it.
 * BackupDataToFileV3Async drives the run. It resets the per-run export-path fields, starts a new
 * backup file name, removes old files and then fills a BackupDataModelV3 one section at a time
 * according to the option flags. Selection box views, column views, custom field names, store
 * matchups and general file configs all come from a single GlobalFileConfig query made once per
 * run. BackupApplicationSettingsAsync supplies the application settings section. Exceptions inside
 * the main try block are stored on the result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Common.Constants;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Common.Extensions;
using Newtonsoft.Json;
using Velopack;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using Dapper.FastCrud;

namespace AlveTro.Services
{
    /// <summary>
    /// Handles settings backup and restore operations
    /// </summary>
    public partial class BackupService : IBackupService
    {
        /// <summary>
        /// Backs up all application settings from the ApplicationSettings table in the database.
        /// </summary>
        private async Task<List<BackupApplicationSetting>> BackupApplicationSettingsAsync()
        {
            // Collects only the rows that pass the exclusion check below, so the count logged at
            // the end is the number kept, not the number read.
            var settings = new List<BackupApplicationSetting>();
            // Rows come back as dynamic, so each property read below is bound at runtime by column
            // name and must match the SELECT list.
            var appSettings = await databaseService.QueryAsync<dynamic>(
                "SELECT Setting, Value, ValueType, CreateDate, LastUpdate FROM ApplicationSettings");

            foreach (var setting in appSettings)
            {
                // A row whose setting name is excluded is skipped entirely and never appears in
                // the backup file.
                if (!SettingsTransferConstants.IsExcluded(setting.Setting))
                {
                    settings.Add(new BackupApplicationSetting
                    {
                        Setting = setting.Setting,
                        Value = setting.Value,
                        ValueType = setting.ValueType,
                        CreateDate = setting.CreateDate,
                        LastUpdate = setting.LastUpdate
                    });
                }
            }

            // The level check means the debug message is only formatted when debug logging is
            // enabled.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Backed up {Count} application settings", settings.Count);
            }

            return settings;
        }

        /// <summary>
        /// V3 Backup with selective options
        /// </summary>
        public async Task<BackupDataToLocalFileResult> BackupDataToFileV3Async(BackupRestoreOptions options)
        {
            // A null options object is replaced with BackupAll, so every flag-driven section below
            // is handled as if selected.
            if (options == null)
            {
                // Default to backup all for backward compatibility
                options = BackupRestoreOptions.BackupAll();
            }

            // These instance fields keep their values between calls, so they are cleared here. The
            // values copied onto the result at the end then describe only this run.
            _exportPathFallbackUsed = false;
            _configuredExportPath = null;
            // Must run before the result is built, because the result's FileName is read from
            // BackupFileName.
            BeginNewBackupFile();
            // Success starts false and this method never sets it to true. The result object is
            // later handed to CreateStrategyBackupZip.
            var result = new BackupDataToLocalFileResult
            {
                Success = false,
                FileName = BackupFileName
            };

            try
            {
                CleanupOldBackupFiles();

                // Removes a file already at the new path before anything is written.
                if (File.Exists(BackupFileName))
                {
                    BackupFileName.TryDelete();
                }

                // Header metadata. ApplicationVersion falls back to "Unknown" when the assembly
                // has no version, and DatabaseName falls back to an empty string.
                var v3Backup = new BackupDataModelV3
                {
                    FormatVersion = 3,
                    CreateDate = DateTime.Now,
                    CreatedOnComputerName = applicationSettingsService.PCName,
                    StoreNumber = applicationSettingsService.StoreNumber,
                    VendorName = applicationSettingsService.PrimaryVendorName,
                    StoreName = applicationSettingsService.StoreName,
                    ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown",
                    // Name of the live database this backup was taken from
                    DatabaseName = databaseService.ActiveDatabaseName ?? string.Empty
                };

                // Pricing Strategies (includes rules, steps, custom groups, exceptions)
                if (options.ProcessPricingStrategy || options.ProcessStrategySteps ||
                    options.ProcessCustomGroups || options.ProcessSkuLevelExceptions)
                {
                    // Any one of the four pricing flags loads strategies, and options is passed
                    // along so the loader can see which kinds of content were asked for.
                    var allStrategies = await BackupPricingStrategiesAsync(options);

                    // A null name list keeps every strategy, while an empty non-null list keeps
                    // none. Matching ignores case, so a selection of "Retail" keeps a strategy
                    // named "RETAIL".
                    if (options.SelectedStrategyNames != null)
                    {
                        v3Backup.PricingStrategies = allStrategies
                            .Where(s => options.SelectedStrategyNames.Contains(s.Name, StringComparer.OrdinalIgnoreCase))
                            .ToList();
                    }
                    else
                    {
                        v3Backup.PricingStrategies = allStrategies;
                    }
                }

                // Cost Breaks
                if (options.ProcessCostBreaks)
                {
                    var allCostBreaks = await BackupCostBreaksAsync();
                    // Uses the same rule as strategies: a null list means all cost breaks, and
                    // otherwise only case-insensitive name matches are kept.
                    if (options.SelectedCostBreakNames != null)
                    {
                        v3Backup.CostBreaks = allCostBreaks
                            .Where(cb => options.SelectedCostBreakNames.Contains(cb.Name, StringComparer.OrdinalIgnoreCase))
                            .ToList();
                    }
                    else
                    {
                        v3Backup.CostBreaks = allCostBreaks;
                    }
                }

                // MinMax Strategies
                if (options.ProcessMinMaxStrategies)
                {
                    var allMinMax = await BackupMinMaxStrategiesAsync();
                    if (options.SelectedMinMaxStrategyNames != null)
                    {
                        // A strategy with a null Name is compared as an empty string, so it is
                        // kept only if the selection list contains an empty entry.
                        v3Backup.MinMaxStrategies = allMinMax
                            .Where(m => options.SelectedMinMaxStrategyNames.Contains(m.Name ?? "", StringComparer.OrdinalIgnoreCase))
                            .ToList();
                    }
                    else
                    {
                        v3Backup.MinMaxStrategies = allMinMax;
                    }
                }

                // Minimum Margins
                if (options.ProcessMinimumMargins)
                {
                    // Minimum margins have no name filter and are backed up in full whenever the
                    // flag is set.
                    v3Backup.MinimumMargins = await BackupMinimumMarginsAsync();
                }

                // Application Settings (from ApplicationSettings table)
                if (options.ProcessApplicationSettings)
                {
                    v3Backup.ApplicationSettings = await BackupApplicationSettingsAsync();
                }

                // Get all GlobalFileConfig records
                var globalFileConfigs = await databaseService.QueryAsync<BackupGlobalFileConfigModel>(
                    MeltaNex.GetGlobalFileConfigsForBackup()) ?? [];

                // Selection Box Views
                if (options.ProcessSelectionBoxViews)
                {
                    // globalFileConfigs holds the result of the single shared query, or an empty
                    // list if that query returned null, so the extractors below never receive
                    // null.
                    var allSelectionBoxViews = ExtractSelectionBoxViews(globalFileConfigs);
                    v3Backup.SelectionBoxViews = options.SelectedSelectionBoxViewNames != null
                        ? allSelectionBoxViews
                            .Where(v => options.SelectedSelectionBoxViewNames.Contains(v.ViewName, StringComparer.OrdinalIgnoreCase))
                            .ToList()
                        : allSelectionBoxViews;
                }

                // Column Views
                if (options.ProcessColumnViews)
                {
                    var allColumnViews = ExtractColumnViews(globalFileConfigs);
                    v3Backup.ColumnViews = options.SelectedColumnViewNames != null
                        ? allColumnViews
                            .Where(v => options.SelectedColumnViewNames.Contains(v.ViewName, StringComparer.OrdinalIgnoreCase))
                            .ToList()
                        : allColumnViews;
                }

                // Custom Field Names
                if (options.ProcessCustomFieldNames)
                {
                    // Custom field names are taken from the same shared configs and are not
                    // filtered by name.
                    v3Backup.CustomFieldNames = ExtractCustomFieldNames(globalFileConfigs);
                }

                // Custom Sort Orders
                if (options.ProcessCustomSortOrders)
                {
                    // Custom sort orders come from their own query rather than from the shared
                    // configs.
                    v3Backup.CustomSortOrders = await BackupCustomSortOrdersAsync();
                }

                // Store Matchups
                if (options.ProcessStoreMatchUps)
                {
                    // Store matchups are taken from the shared configs without any name filter.
                    v3Backup.StoreMatchUps = ExtractStoreMatchUps(globalFileConfigs);
                }

                // Store Groups
                if (options.ProcessStoreGroups)
                {
                    // Loads all groups and then runs one detail query per group, filtered by
                    // StoreGroups_ID set to that group's ID. Ten groups therefore cost eleven
                    // queries.
                    var storeGroups = databaseService.Query<StoreGroup>("SELECT * FROM StoreGroups").ToList();
                    v3Backup.StoreGroups = [];
                    foreach (var storeGroup in storeGroups)
                    {
                        var storeGroupDetails = (await databaseService.FindAsync<StoreGroupDetail>(x => x.Where($"StoreGroups_ID = {storeGroup.ID}"))).ToList();

                        v3Backup.StoreGroups.Add(new BackupStoreGroupModel
                        {
                            BackupStoreGroupDetails = storeGroupDetails,
                            GroupName = storeGroup.GroupName,
                            CreateDate = storeGroup.CreateDate,
                            ID = storeGroup.ID
                        });
                    }
                }

                // Global File Configs
                if (options.ProcessGlobalFileConfigs)
                {
                    // Keeps only the rows outside the listed sections. It also drops the
                    // SETTINGS/VIEWS and SETTINGS/STOREMATCHUP pairs and any key starting with
                    // PresetSortSequence. Every comparison ignores case, so a row with Section
                    // "settings" and Name "Views" is removed.
                    v3Backup.GlobalFileConfigs = globalFileConfigs.Where(x =>
                        !x.Section.Equals("STRATEGIES", StringComparison.OrdinalIgnoreCase) &&
                        !x.Section.Equals("FIELDVIEW", StringComparison.OrdinalIgnoreCase) &&
                        !x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase) &&
                        !x.Section.Equals("COSTBREAKVIEW", StringComparison.OrdinalIgnoreCase) &&
                        !(x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) &&
                          x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase)) &&
                        !(x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) &&
                          x.Name.Equals("STOREMATCHUP", StringComparison.OrdinalIgnoreCase)) &&
                        !(x.Key != null && x.Key.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase)) &&
                        !x.Section.Equals("MINMAXSTRATEGIES", StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // If any pricing-related operation was enabled, the backup should contain actual pricing
                // content (strategy steps/custom groups/exceptions, cost breaks, min/max strategies or
                // minimum margins). A backup without any pricing content is flagged and logged.
                if (options.ProcessPricingStrategy || options.ProcessStrategySteps ||
                    options.ProcessCustomGroups || options.ProcessSkuLevelExceptions)
                {
                    // Only sets the flag and logs a warning. The backup file is still written and
                    // zipped afterwards.
                    if (v3Backup.HasNoPricingRules)
                    {
                        result.ContainsNoPricingRules = true;
                        logger.LogWarning(
                            "Strategy backup contains no pricing rules — {StrategyCount} strategy/strategies were found but none had any steps, custom groups or SKU exceptions, and there were no cost breaks, min/max strategies or minimum margins. This backup cannot restore any pricing rules.",
                            v3Backup.PricingStrategies.Count);
                    }
                }

                // FileMode.Create truncates or creates the file. The nested usings dispose writer,
                // stream writer and stream in that order, so the JSON is flushed and closed before
                // the zip step reads the file.
                using (var fileStream = new FileStream(BackupFileName, FileMode.Create, FileAccess.Write))
                using (var sw = new StreamWriter(fileStream))
                using (var jw = new JsonTextWriter(sw))
                {
                    jw.Formatting = Formatting.Indented;
                    // Serialization uses a default JsonSerializer, so only the indented formatting
                    // set above differs from the library defaults.
                    new JsonSerializer().Serialize(jw, v3Backup);
                }

                // The zip step runs only after the write fully succeeds
                CreateStrategyBackupZip("V3 STRATEGY", result);
            }
            catch (Exception ex)
            {
                // The exception is kept on the result for the caller and Success is left as it
                // was. The method then carries on to fill in the export-path fields.
                result.Exception = ex;
                logger.LogError(ex, "V3 STRATEGY FILE CREATION FAILED");
            }

            // These fields are copied even when the run failed, so the caller still sees whatever
            // export-path state was recorded before the failure.
            result.ExportPathFallbackUsed = _exportPathFallbackUsed;
            // A null configured path is reported as an empty string.
            result.ConfiguredExportPath = _configuredExportPath ?? string.Empty;
            return result;
        }
    }
}
