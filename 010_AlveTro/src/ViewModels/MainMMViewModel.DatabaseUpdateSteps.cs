/*
 * Runs the startup database upgrade steps for the main view model against SQL Server tables,
 * timing most steps through performanceMonitorService with slowThresholdMs and updating the splash
 * screen as it goes. Some steps run SQL at once, while others queue statements with
 * databaseService.AddToBlock and run them later with ExecuteBlockAsync, so the queued block is
 * state shared across these methods. Statements queued by AddTableCreationBlocks,
 * HandleVendorSpecificUpdatesAsync and CleanupMappedPOSDirectories are not run until
 * FinalDatabaseMaintenanceAsync calls ExecuteBlockAsync, which makes the call order in
 * HandleFinalDailyUpdatesAsync matter. Versioned steps store a number in application settings
 * after running, so later starts skip them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Merges SETTINGS/APPSETTINGS rows into SETTINGS/OPTIONS, clears ImportProcessing rows
        /// with a blank store number, makes sure the base tables exist, runs the
        /// DBUpdate_MainTables script and then carries the old store number setting forward.
        /// </summary>
        private async Task HandleGlobalFileConfigUpdatesAsync(long slowThresholdMs)
        {
            // 1. Get Settings and Options
            var appSettings = await databaseService.QueryAsync<GlobalFileConfig>("SELECT * FROM GlobalFileConfig WHERE Section = 'SETTINGS' and Name = 'APPSETTINGS'", null) ??
                              [];

            // With no APPSETTINGS rows, the OPTIONS query and the merge are skipped entirely.
            if (appSettings.Count > 0)
            {
                // The OPTIONS list is read once and not refreshed inside the loop, so two
                // APPSETTINGS rows with the same key are both renamed; RemoveDuplicateConfigsAsync
                // later keeps only one row per Section, Name and Key.
                var options = await databaseService.QueryAsync<GlobalFileConfig>("SELECT * FROM GlobalFileConfig WHERE Section = 'SETTINGS' and Name = 'OPTIONS'", null) ??
                              [];

                // logic: Move from APPSETTINGS to OPTIONS
                foreach (var setting in appSettings)
                {
                    // A matching OPTIONS row means the APPSETTINGS row is a duplicate and gets
                    // deleted below once its value is copied across.
                    var existingOption = options.FirstOrDefault(x => x.Key == setting.Key);
                    if (existingOption == null)
                    {
                        // With no matching option, the row is moved rather than copied: its Name
                        // is changed in place and saved, so no delete is needed.
                        setting.Name = "OPTIONS";
                        await databaseService.UpdateAsync(setting);
                    }
                    else
                    {
                        // Update value if needed
                        if (string.IsNullOrEmpty(existingOption.Value) ||
                            !existingOption.Value.Equals(setting.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // The value is copied when the option is empty or differs ignoring
                            // case; for example, an option value "yes" against an APPSETTINGS
                            // value "YES" is left as is, while "no" becomes "YES".
                            existingOption.Value = setting.Value;
                            await databaseService.UpdateAsync(existingOption);
                        }

                        // Remove the APPSETTINGS duplicate
                        await databaseService.DeleteAsync(setting);
                    }
                }
            }

            //clean the import processing table in case any null POSStores slipped in
            await databaseService.ExecuteAsync("DELETE FROM [dbo].[ImportProcessing] WHERE NULLIF(POSStoreNumber, '') IS NULL", null, null, 300);

            // These run after the ImportProcessing delete above, which removes null or empty store
            // numbers before the later column change to NVARCHAR(10) NOT NULL in
            // UpdateTableStructuresAsync.
            await databaseService.ExecuteAsync(MeltaNex.CreateGlobalFileConfigTable(), null, null, 300);
            await databaseService.ExecuteAsync(MeltaNex.CreatePriceTableIfNotExists(), null, null, 300);
            
            // The script is loaded by name and run directly rather than queued in the block.
            var script = await sqlScriptService.LoadScriptAsync("DBUpdate_MainTables");
            await databaseService.ExecuteAsync(script, null, null, 300);

            await HandleStoreCountAsync(slowThresholdMs);
        }

        /// <summary>
        /// When MMStoreNumber holds a value other than the -1 default, it is copied to
        /// EnterpriseStoreNumber only if that is still unset, and the MMSTORENUM option is deleted
        /// either way. Example: MMStoreNumber 12 with no enterprise number gives
        /// EnterpriseStoreNumber "12"; with an enterprise number of 5 it stays 5.
        /// </summary>
        private async Task HandleStoreCountAsync(long slowThresholdMs)
        {
            // 2. Dedicated call for MMStoreNumber update logic
            var mmStoreNum = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.MMStoreNumber, -1);
            if (mmStoreNum != -1)
            {
                var entStoreNum = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.EnterpriseStoreNumber, -1);
                if (entStoreNum == -1)
                {
                    await applicationSettingsService.SetValueAsync(ApplicationSettingKey.EnterpriseStoreNumber, mmStoreNum.ToString());
                }

                await globalFileConfigService.DeleteOptionAsync("MMSTORENUM");
            }
        }

        /// <summary>
        /// Runs the two timed steps one after the other, each under its own label.
        /// </summary>
        private async Task HandleAdditionalMonthlyUpdatesAsync(long slowThresholdMs)
        {
            await performanceMonitorService.MeasureAsync("VerifyGlobalFileConfigs",
                VerifyGlobalFileConfigsAsync,
                slowThresholdMs);

            await performanceMonitorService.MeasureAsync("UpdatePridaniasPOS",
                databaseUpdateService.UpdatePridaniasPOSStoresAsync,
                slowThresholdMs);
        }
      


        /// <summary>
        /// Each table update runs only while its stored version differs from the target, so after
        /// one successful run later starts skip it. If loading or executing throws, the version is
        /// never written and the update is tried again on the next start.
        /// </summary>
        private async Task HandleVersionedUpdatesAsync(long slowThresholdMs)
        {
            if (performanceMonitorService.Measure("CheckCostBreakVersion",
                    () => applicationSettingsService.GetCostBreakTablesCreate(),
                    slowThresholdMs) != 2)
            {
                // The script text joins whatever is already queued in the block, and all of it
                // runs together in the ExecuteBlockAsync call below.
                databaseService.AddToBlock(await performanceMonitorService.MeasureAsync("LoadCostBreakScript",
                    () => sqlScriptService.LoadScriptAsync("CostBreakTablesCreate"),
                    slowThresholdMs), false);

                await performanceMonitorService.MeasureAsync("ExecuteCostBreakBlock",
                    databaseService.ExecuteBlockAsync,
                    slowThresholdMs);

                // Written only after the block has executed, so a failed run leaves the old
                // version in place.
                applicationSettingsService.SetCostBreakTablesCreate(2);
            }

            // Same pattern as the cost break tables, but with target version 1.
            if (performanceMonitorService.Measure("CheckStoreGroupVersion",
                    () => applicationSettingsService.GetStoreGroupTablesUpdate(),
                    slowThresholdMs) != 1)
            {
                databaseService.AddToBlock(await performanceMonitorService.MeasureAsync("LoadStoreGroupScript",
                    () => sqlScriptService.LoadScriptAsync("StoreGroupTablesUpdate"),
                    slowThresholdMs), false);
                
                await performanceMonitorService.MeasureAsync("ExecuteStoreGroupBlock",
                    databaseService.ExecuteBlockAsync,
                    slowThresholdMs);
                
                applicationSettingsService.SetStoreGroupTablesUpdate(1);
            }
        }

        /// <summary>
        /// The first three steps only queue SQL; FinalDatabaseMaintenanceAsync executes that queue,
        /// so it must stay last.
        /// </summary>
        private async Task HandleFinalDailyUpdatesAsync(long slowThresholdMs)
        {
            AddTableCreationBlocks(slowThresholdMs);
            await HandleVendorSpecificUpdatesAsync(slowThresholdMs);
            CleanupMappedPOSDirectories(slowThresholdMs);
            await FinalDatabaseMaintenanceAsync(slowThresholdMs);
        }


        /// <summary>
        /// Only queues the create statements; nothing reaches the database until the next
        /// ExecuteBlockAsync.
        /// </summary>
        private void AddTableCreationBlocks(long slowThresholdMs)
        {
            databaseService.AddToBlock(MeltaNex.CreateSkuExceptionsTable(), false);
            databaseService.AddToBlock(MeltaNex.CreateCustomGroupsTable(), false);
            databaseService.AddToBlock(MeltaNex.CreateCustomGroupSkusTable(), false);
            databaseService.AddToBlock(MeltaNex.CreateStoreGroupsTable(), false);
            databaseService.AddToBlock(MeltaNex.CreateStoreGroupDetailsTable(), false);
            databaseService.AddToBlock(MeltaNex.Create_DRAVEZAMailBox_ItemPricingTable("DRAVEZAMailBox_ItemPricing"), false);
        }

        private async Task HandleVendorSpecificUpdatesAsync(long slowThresholdMs)
        {
            // UseLegacySync defaults to false when it is not set, so the three sync tables are
            // dropped unless legacy sync is turned on.
            if (!await performanceMonitorService.MeasureAsync("GetUseLegacySync",
                    () => applicationSettingsService.GetValueAsync(ApplicationSettingKey.UseLegacySync, false),
                    slowThresholdMs))
            {
                databaseService.AddToBlock(MeltaNex.DropTableIfExistsSQL("scope_info"), false);
                databaseService.AddToBlock(MeltaNex.DropTableIfExistsSQL("scope_config"), false);
                databaseService.AddToBlock(MeltaNex.DropTableIfExistsSQL("schema_info"), false);
            }

            // The export batch tables are queued only for this vendor type; the item pricing table
            // in AddTableCreationBlocks is queued for every vendor.
            if (applicationSettingsService.SkuVendorType() == VendorTypeEnum.DreamIslandBavarian)
            {
                databaseService.AddToBlock(MeltaNex.Create_DRAVEZAMailbox_ExportBatchTable("DRAVEZAMailBox_ExportBatch"), false);
                databaseService.AddToBlock(MeltaNex.Create_DRAVEZAMailBox_ExportBatchDetailsTable("DRAVEZAMailBox_ExportBatchDetails"), false);
            }
        }
        /// <summary>
        /// For each subfolder of the import layouts folder, queues a delete of the GlobalFileConfig
        /// rows whose Name starts with "ImportLayout-&lt;folder&gt;-".
        /// </summary>
        private void CleanupMappedPOSDirectories(long slowThresholdMs)
        {
            var posMapDirectories = Directory.GetDirectories(PathHelper.PathToImportFileLayouts);

            if (posMapDirectories != null)
            {
                foreach (var file in posMapDirectories)
                {
                    // Cutting off the parent path plus one separator character leaves the folder
                    // name; for example, a folder path ending in "Layouts\POSX" gives "POSX" and
                    // the pattern 'ImportLayout-POSX-%'.
                    var testLength = Path.GetDirectoryName(file).Length + 1;
                    // Single quotes are doubled so the folder name stays inside the SQL string
                    // literal it is joined into.
                    var fileName = file.Substring(testLength).Replace("'", "''");

                    databaseService.AddToBlock("DELETE FROM GlobalFileConfig WHERE Name Like 'ImportLayout-" + fileName + "-%' ", false);
                }
            }
        }

        private async Task FinalDatabaseMaintenanceAsync(long slowThresholdMs)
        {
            // This block executes everything queued by the earlier daily steps, together with the
            // rounding table check.
            SetSplashScreenState("Verifying Rounding Tables...");
            databaseService.AddToBlock(MeltaNex.VerifyRoundingTables(), false);

            await performanceMonitorService.MeasureAsync("ExecuteFinalBlock",
                databaseService.ExecuteBlockAsync,
                slowThresholdMs);

            SetSplashScreenState("Verifying Field Mappings...");
            // The steps after this point run their own queries or build and execute their own
            // block, so they see the tables created above.
            await UpdateFieldMappingsAsync(slowThresholdMs);


            SetSplashScreenState("Checking Rounding Schemes...");
            await RemoveEmptyRoundingSchemesAsync(slowThresholdMs);


            SetSplashScreenState("Checking Configuration Integrity...");
            // Duplicates are removed before the schema changes and the rule text fixes, which
            // update rows one at a time.
            await RemoveDuplicateConfigsAsync(slowThresholdMs);
            await UpdateTableStructuresAsync(slowThresholdMs);

            SetSplashScreenState("Verifying Rule Text...");
            await FixRuleTextAsync(slowThresholdMs);

            SetSplashScreenState("Finalizing Configuration...");
            await FinalCleanupAsync(slowThresholdMs);
        }

        /// <summary>
        /// Chooses one default field mapping routine by primary vendor type, checking the Draveza
        /// catalog case first, then TeamSybefen, and otherwise using the general defaults with an
        /// empty list. The two cleanup steps at the end run for every vendor.
        /// </summary>
        private async Task UpdateFieldMappingsAsync(long slowThresholdMs)
        {
            if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
            {
                await performanceMonitorService.MeasureAsync("CheckDRAVEZADefaults",
                    FieldNameMappings_CheckDRAVEZADefaults,
                    slowThresholdMs);
            }
            else if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.TeamSybefen)
            {
                await performanceMonitorService.MeasureAsync("CheckSybefenDefaults",
                    FieldNameMappings_CheckSybefenDefaults,
                    slowThresholdMs);
            }
            else
            {
                await performanceMonitorService.MeasureAsync("UpdateDefaultMappings",
                    () => FieldNameMappingsUpdateDefaultValues([]),
                    slowThresholdMs);
            }

            await performanceMonitorService.MeasureAsync("DropOtherPOSTables",
                databaseUpdateService.DropTablesFromOtherPOSs,
                slowThresholdMs);

            await performanceMonitorService.MeasureAsync("RemoveObsoleteSettings",
                databaseUpdateService.RemoveObsoleteSettingsAsync,
                slowThresholdMs);
        }

        /// <summary>
        /// Deletes rounding schemes that have no detail rows.
        /// </summary>
        private async Task RemoveEmptyRoundingSchemesAsync(long slowThresholdMs)
        {
            // COUNT on the joined detail ID ignores the NULLs that the LEFT JOIN produces for a
            // scheme with no details, so such a scheme counts 0 and is returned.
            var emptySchemes = await performanceMonitorService.MeasureAsync("GetEmptySchemes",
                () => databaseService.QueryAsync<dynamic>(
                    "SELECT RoundingScheme.ID as 'ID', RoundingScheme.SchemeName as 'SchemeName', COUNT(RoundingSchemeDetail.ID) AS 'DetailRecords' FROM RoundingScheme LEFT OUTER JOIN RoundingSchemeDetail ON RoundingScheme.ID = RoundingSchemeDetail.RoundingScheme_ID GROUP BY RoundingScheme.ID, RoundingScheme.SchemeName HAVING COUNT(RoundingSchemeDetail.ID) = 0"),
                slowThresholdMs) ?? [];

            foreach (var scheme in emptySchemes)
            {
                // Dapper returns dynamic rows that can be read as a string-keyed dictionary, which
                // gives access to the ID column by name.
                var row = (IDictionary<string, object>)scheme;
                var id = row["ID"];

                // The detail delete comes first and matches nothing for an empty scheme; the id is
                // passed as the @id parameter rather than joined into the SQL.
                await performanceMonitorService.MeasureAsync($"RemoveScheme_{id}",
                    () => databaseService.ExecuteAsync(
                        "DELETE FROM RoundingSchemeDetail WHERE RoundingScheme_ID = @id; DELETE FROM RoundingScheme WHERE ID = @id;", new { id }, null, 300),
                    slowThresholdMs);
            }
        }

        /// <summary>
        /// Finds Section, Name and Key combinations that appear more than once in GlobalFileConfig
        /// and deletes the extra rows, keeping one per combination.
        /// </summary>
        private async Task RemoveDuplicateConfigsAsync(long slowThresholdMs)
        {
            var duplicates = await performanceMonitorService.MeasureAsync("GetDuplicates",
                () => databaseService.QueryAsync<dynamic>(
                    "SELECT [Section], [Name], [Key], COUNT(*) as RecordCount FROM GlobalFileConfig GROUP BY [Section], [Name], [Key] HAVING COUNT(*) > 1"),
                slowThresholdMs) ?? [];

            if (duplicates.Count > 0)
            {
                try
                {
                    SetSplashScreenState("Removing Duplicates Configuration Settings");

                    // ROW_NUMBER numbers the rows inside each Section, Name and Key group starting
                    // at 1, and deleting RN > 1 leaves one row per group; for example, three rows
                    // with the same key get 1, 2 and 3, and two are removed. Ordering by the
                    // partition columns themselves does not decide which of the rows is the one
                    // kept.
                    var command = "WITH CTE AS( SELECT[Section], [Name], [Key], RN = ROW_NUMBER()OVER(PARTITION BY [Section], [Name], [Key] ORDER BY [Section], [Name], [Key])FROM[GlobalFileConfig]) DELETE FROM CTE WHERE RN > 1";

                    await performanceMonitorService.MeasureAsync("RemoveDuplicates",
                        () => databaseService.ExecuteAsync(command),
                        slowThresholdMs);
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so the remaining startup steps still
                    // run.
                    logger.LogError(ex, ex.Message);
                }
            }
        }

        /// <summary>
        /// Migrates zone override data, queues guarded column additions and type changes, and then
        /// executes the block.
        /// </summary>
        private async Task UpdateTableStructuresAsync(long slowThresholdMs)
        {
            SetSplashScreenState("Verifying Database Configuration — Migrating zone data...");
            await MigrateStoreDeptZoneOverridesAsync();

            SetSplashScreenState("Verifying Database Configuration — Checking column schemas...");
            databaseService.AddToBlock("IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[CustomGroupSkus]') AND name = 'Description') ALTER TABLE CustomGroupSkus ADD Description NVARCHAR(100) NULL", false);

            databaseService.AddToBlock("IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[RoundingScheme]') AND name = 'UpperLimit') ALTER TABLE [RoundingScheme] ADD [UpperLimit] decimal(18,2) NULL;", false);

            // The first column of sys.tables is name, so each string returned is the name of a
            // table that matches the mainTable pattern.
            var mainTableList = await performanceMonitorService.MeasureAsync("GetMainTablesToSearch",
                () => databaseService.QueryAsync<string>("SELECT * FROM sys.tables where name Like '%mainTable%'"),
                slowThresholdMs) ?? [];

            int counter = 0;
            foreach (var mainTable in mainTableList)
            {
                counter++;
                SetSplashScreenState("Verifying Database Configuration — Checking column schemas...", $"Main table {counter} of {mainTableList.Count}");

                // The closing bracket is doubled for the bracketed identifier and the quote is
                // doubled for the N'' literal inside OBJECT_ID; for example, a table named a]b
                // becomes [a]]b].
                var tableName = mainTable.Replace("]", "]]");
                var tableLiteral = tableName.Replace("'", "''");

                // Each ALTER is guarded by an existence check, so running these statements again
                // on later starts does nothing.
                databaseService.AddToBlock($@"IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[{tableLiteral}]') AND name = 'HasZonePricing') " +
                    $"ALTER TABLE [{tableName}] ADD HasZonePricing NVARCHAR(1) NULL", false);

                databaseService.AddToBlock($@"IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[{tableLiteral}]') AND name = 'UPC') " +
                    $"ALTER TABLE [{tableName}] ADD UPC NVARCHAR(25) NULL", false);

                databaseService.AddToBlock($@"IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[{tableLiteral}]') AND name = 'Lock') " +
                    $"ALTER TABLE [{tableName}] ADD Lock NVARCHAR(1) NULL", false);

                databaseService.AddToBlock($@"IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[{tableLiteral}]') AND name = 'StoreGroup') " +
                    $"ALTER TABLE [{tableName}] ADD StoreGroup NVARCHAR(10) NULL", false);
            }

            // Misc Column Resizing
            databaseService.AddToBlock("IF NOT EXISTS (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'GlobalFileConfig' AND COLUMN_NAME = 'Value' AND DATA_TYPE = 'nvarchar') ALTER TABLE GlobalFileConfig ALTER COLUMN[Value] NVARCHAR(MAX)", false);

            // The NOT NULL change only succeeds because null and empty store numbers were deleted
            // earlier in HandleGlobalFileConfigUpdatesAsync.
            databaseService.AddToBlock("IF EXISTS (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'ImportProcessing' AND COLUMN_NAME = 'POSStoreNumber' AND DATA_TYPE = 'nchar') ALTER TABLE[ImportProcessing] ALTER COLUMN[POSStoreNumber] NVARCHAR(10) NOT NULL", false);

            databaseService.AddToBlock("IF EXISTS (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'CustomGroups' AND COLUMN_NAME = 'RuleText' AND DATA_TYPE = 'text') ALTER TABLE[CustomGroups] ALTER COLUMN[RuleText] NVARCHAR(MAX) NULL", false);

            databaseService.AddToBlock("IF EXISTS (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'RWExceptions' AND COLUMN_NAME = 'RuleText' AND DATA_TYPE = 'text') ALTER TABLE[RWExceptions] ALTER COLUMN[RuleText] NVARCHAR(MAX) NULL", false);

            databaseService.AddToBlock("IF EXISTS (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'SkuExceptions' AND COLUMN_NAME = 'RuleText' AND DATA_TYPE = 'text') ALTER TABLE[SkuExceptions] ALTER COLUMN[RuleText] NVARCHAR(MAX) NULL", false);

            // When SkuExceptions has no ID column, any existing primary key is dropped, an
            // identity ID column is added, and a clustered primary key on ID is created.
            databaseService.AddToBlock("IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'[dbo].[SkuExceptions]') AND name = 'ID') BEGIN IF EXISTS(SELECT name FROM sys.key_constraints WHERE type = 'PK' AND OBJECT_NAME(parent_object_id) = N'SkuExceptions') ALTER TABLE[SkuExceptions] DROP CONSTRAINT PK_SkuExceptions ALTER TABLE[SkuExceptions] ADD ID int identity(1, 1) ALTER TABLE[SkuExceptions] ADD CONSTRAINT PK_Skuxceptions PRIMARY KEY CLUSTERED(ID); END", false);

            SetSplashScreenState("Verifying Database Configuration — Applying schema updates...");
            // Runs all of the statements queued by this method in a single block.
            await performanceMonitorService.MeasureAsync("ExecuteStructureBlock",
                databaseService.ExecuteBlockAsync,
                slowThresholdMs);
        }

        /// <summary>
        /// The three fixes run in order inside one try block, so an error in one skips the fixes
        /// after it; the error is logged and startup continues.
        /// </summary>
        private async Task FixRuleTextAsync(long slowThresholdMs)
        {
            try
            {
                await FixSkuExceptionsRuleTextAsync(slowThresholdMs);
                await FixCustomGroupsRuleTextAsync(slowThresholdMs);
                await FixGlobalFileConfigRuleTextAsync(slowThresholdMs);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// LIKE '%PERC[1-9]%' matches rule text in which PERC is followed by a digit from 1 to 9,
        /// and those rows are rewritten with RuleTextAmountToPercentage.
        /// </summary>
        private async Task FixSkuExceptionsRuleTextAsync(long slowThresholdMs)
        {
            var sqlSku = "SELECT * FROM [SkuExceptions] WHERE [RuleText] Like '%PERC[1-9]%'";
            var badExceptions = await performanceMonitorService.MeasureAsync("GetBadSkuExceptions",
                () => databaseService.QueryAsync<SkuLevelException>(sqlSku),
                slowThresholdMs) ?? [];

            foreach (var exception in badExceptions)
            {
                var newText = performanceMonitorService.Measure($"ConvertRuleText_Sku_{exception.ID}",
                    () => RuleTextAmountToPercentage(exception.RuleText, "PERC"),
                    slowThresholdMs);

                // Only a change beyond letter case is saved, since the comparison ignores case.
                if (!newText.Equals(exception.RuleText, StringComparison.OrdinalIgnoreCase))
                {
                    exception.RuleText = newText;
                    await performanceMonitorService.MeasureAsync($"UpdateSkuException_{exception.ID}",
                        () => databaseService.UpdateAsync(exception),
                        slowThresholdMs);
                }
            }
        }

        /// <summary>
        /// Same conversion as for SkuExceptions, applied to CustomGroups rule text and labelled by
        /// GroupID.
        /// </summary>
        private async Task FixCustomGroupsRuleTextAsync(long slowThresholdMs)
        {
            var sqlGroup = "SELECT * FROM [CustomGroups] WHERE [RuleText] Like '%PERC[1-9]%'";
            var badGroups = await performanceMonitorService.MeasureAsync("GetBadCustomGroups",
                () => databaseService.QueryAsync<CustomGroup>(sqlGroup),
                slowThresholdMs) ?? [];

            foreach (var group in badGroups)
            {
                var newText = performanceMonitorService.Measure($"ConvertRuleText_Group_{group.GroupID}",
                    () => RuleTextAmountToPercentage(group.RuleText, "PERC"),
                    slowThresholdMs);

                if (!newText.Equals(group.RuleText, StringComparison.OrdinalIgnoreCase))
                {
                    group.RuleText = newText;
                    await performanceMonitorService.MeasureAsync($"UpdateCustomGroup_{group.GroupID}",
                        () => databaseService.UpdateAsync(group),
                        slowThresholdMs);
                }
            }
        }

        /// <summary>
        /// Same conversion applied to GlobalFileConfig values, labelled by Key; the whole row is
        /// saved through UpdateAsync.
        /// </summary>
        private async Task FixGlobalFileConfigRuleTextAsync(long slowThresholdMs)
        {
            var sqlConfig = "SELECT * FROM GlobalFileConfig WHERE [Value] Like '%PERC[1-9]%'";
            var badConfigs = await performanceMonitorService.MeasureAsync("GetBadGlobalConfigs",
                () => databaseService.QueryAsync<GlobalFileConfig>(sqlConfig),
                slowThresholdMs) ?? [];

            foreach (var config in badConfigs)
            {
                var newText = performanceMonitorService.Measure($"ConvertRuleText_Config_{config.Key}",
                    () => RuleTextAmountToPercentage(config.Value, "PERC"),
                    slowThresholdMs);

                if (!newText.Equals(config.Value, StringComparison.OrdinalIgnoreCase))
                {
                    config.Value = newText;
                    await performanceMonitorService.MeasureAsync($"UpdateGlobalConfig_{config.Key}",
                        () => databaseService.UpdateAsync(config),
                        slowThresholdMs);
                }
            }
        }

    }
}
