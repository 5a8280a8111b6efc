/*
 * Rebuilds the per-store-group main tables and the combined "mainTable" after an import, and keeps
 * the level field display names in the saved user settings in line with the active price level
 * model. BuildGroupTablesAsync picks one build path: the single-main-table builder, the MySQL
 * import manager, the Mi9 service, the SyrelinJDA service, or a SQL merge of each store's main
 * table into its group's table. After a successful build it runs zone pricing.
 * BuildMainTableFromTempMainTablesAsync instead appends each imported store's table into one
 * "mainTable". Progress is reported through the shared splash screen, and the main paths end by
 * removing their step from post-update processing.
 */
using Dapper.FastCrud;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Grid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.DataImport.Services.Mi9;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Diagnostics;
using AlveTro.Services.ImportData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
  public partial class MainMMViewModel
  {
    /// <summary>
    /// Returns true when the chosen build path succeeded; in the non-single-table paths any
    /// exception is logged and the result stays false.
    /// </summary>
    private async Task<bool> BuildGroupTablesAsync()
    {
      // The single-main-table path is used only when the resolver supplies a builder for the
      // current POS type; otherwise control falls through to the paths below. It returns the
      // builder's result directly, so the splash hiding and post-update step removal at the end of
      // the method are not reached here.
      if (databaseService.UseSingleMainTable == true)
      {
        var grainBuilder = Extensions.DI.Get<AlveTro.DataImport.Services.SingleMainTable.ISingleMainTableBuilderResolver>()?.ForPos(applicationSettingsService.PointOfSaleSystemType);
        if (grainBuilder != null)
        {
          ShowSplashScreen();
          SetSplashScreenState("Rebuilding the store group rows of the single main table...");
          await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"), commandTimeout: 300);
          // Registers the builder's progress source with the busy debouncer, so the builder's
          // progress is tracked while it runs.
          busyDebouncer.AddSourceListener(grainBuilder.ProgressSourceName);
          var singleResult = await grainBuilder.RebuildGrainAsync(resetReportTables: true);
          if (!singleResult.IsSuccess)
            logger.LogError(singleResult.Error, "Rebuilding the store group rows failed: {Message}", singleResult.ErrorMessage);
          return singleResult.IsSuccess;
        }
      }

      var success = false;
      try
      {
        ShowSplashScreen();
        // Splash messages are not written to any log file during the build; the same value is set
        // again at the end.
        LogSplashScreenToLogType = LogFileType.None;
        SetSplashScreenState("Creating Group Tables");
        ResetAllSelectionControls();
        await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"), commandTimeout: 300);
        // The index script is guarded by IF NOT EXISTS, so running it again on an existing index
        // does nothing. The index on Compass_IN.in_store is registered as managed and the table's
        // managed indexes are rebuilt before the group build runs.
        if (databaseService.UseMySqlImportManager)
        {
          await queryStoreDiagnosticsService.AddManagedIndexDirectAsync(
            "Compass_IN",
            "RSIX_Compass_IN_in_store",
            @"IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'RSIX_Compass_IN_in_store')
                      BEGIN
                          CREATE NONCLUSTERED INDEX [RSIX_Compass_IN_in_store]
                          ON [dbo].[Compass_IN]([in_store] ASC);
                      END",
            "Seed");

          await queryStoreDiagnosticsService.RebuildManagedIndexesForTableAsync("Compass_IN", includeSelectionLists: true);
          success = await BuildGroupTablesMySqlImportManagerAsync();
        }
        else if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
        {
          busyDebouncer.AddSourceListener("Mi9DataService");
          // Assigned inside the delegate, so the null check below covers a delegate that never
          // assigned it; success is likewise set only from inside the delegate.
          Result<List<Mi9DataToMainTableResult>>? mi9GroupResul = null;
          await progressUpdater.RunWithSplashAsync(async () =>
          {
            var x = await Extensions.DI.Get<Mi9DataService>().LoadMi9DataToStoreGroupTableAsync();
            mi9GroupResul = x;
            success = mi9GroupResul.IsSuccess;
          }, status: "Processing Mi9 Data...");
          if (mi9GroupResul is not null && !mi9GroupResul.IsSuccess)
          {
            NotifyImportError(mi9GroupResul.ErrorMessage ?? "Building the Mi9 store group tables failed.", "Mi9 Store Groups", mi9GroupResul.Error);
          }
        }
        else if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SYRELINJDA)
        {
          var jdaGroupResult = Extensions.DI.Get<ISyrelinJDAFileImportService>();
          // The service gets this view model's splash callbacks so its progress appears on the
          // same splash screen.
          jdaGroupResult.Initialize(
            ShowSplashScreen,
            SetSplashScreenProgress,
            SetSplashScreenState);
          success = await jdaGroupResult.BuildSyrelinJDAGroupTablesAsync();
        }
        else if (UseStoreGrouping == true)
        {
          // The LEFT JOIN gives a NULL GroupName both when the parent group row is missing and
          // when its name is NULL, so both kinds of detail rows are deleted. A timeout of 0 lets
          // the delete run without a time limit.
          string SQL = @"DELETE FROM StoreGroupDetail
                                                      FROM StoreGroupDetail LEFT OUTER JOIN
                                                      StoreGroups ON StoreGroupDetail.StoreGroups_ID = StoreGroups.ID
                                                      WHERE (StoreGroups.GroupName IS NULL)";
          await databaseService.ExecuteAsync(SQL, commandTimeout: 0);

          var storeGroupList = (await databaseService.QueryAsync<StoreGroup>(@"SELECT * FROM StoreGroups;", commandTimeout: 600))?.ToList() ?? new List<StoreGroup>();
          var storeGroupDetailList = (await databaseService.QueryAsync<StoreGroupDetail>(@"SELECT * FROM StoreGroupDetail;", commandTimeout: 600))?.ToList() ?? new List<StoreGroupDetail>();

          var groupNameTableInfoList = new List<GroupTableInfo>();
          // Each group's table is dropped before stores are merged into it. The collected
          // GroupTableInfo entries are later used to look up merge targets and to run
          // de-duplication.
          foreach (var item in storeGroupList)
          {
            var groupInfo = new GroupTableInfo(item.GroupName!);
            await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.drop, MM2TableEnum.MainTable, groupInfo.GroupTableName), commandTimeout: 300);
            groupNameTableInfoList.Add(groupInfo);
          }

          // The LIKE pattern is the POS type name followed by "%mainTable". For example, "Abc"
          // matches "Abc_12_mainTable". The combined "mainTable" is removed if it was returned,
          // compared case-insensitively.
          var sql = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE  TABLE_NAME Like @TablePattern";
          var tableList = databaseService.Query<string>(sql, new { TablePattern = applicationSettingsService.PointOfSaleSystemTypeName + "%mainTable" }, commandTimeout: 600)?.ToList() ?? new List<string>();
          if (tableList.Contains("mainTable", StringComparer.OrdinalIgnoreCase))
            tableList.RemoveValue("mainTable", StringComparison.OrdinalIgnoreCase);

          var storesToTableDictionary = new Dictionary<string, string>();
          foreach (var item in tableList)
          {
            // The store number is the second underscore-separated part of the table name:
            // "Abc_12_mainTable" gives "12". Dictionary.Add throws on a repeated store number,
            // outside the per-store try, so the outer handler logs it and the whole build returns
            // false.
            if (item.Contains('_'))
            {
              var parts = item.Split('_');
              var storeNumber = parts[1];
              storesToTableDictionary.Add(storeNumber, item);
            }
          }

          // Stores are processed in the order given by NumericStringComparer on the store number.
          var storeTables = storesToTableDictionary.OrderBy(x => x.Key, NumericStringComparer.Instance).ToList();

          int count = 0;
          foreach (var storeToTable in storeTables)
          {
            try
            {
              // The counter advances for every store, including skipped ones, so the progress
              // total equals the number of store tables.
              count++;
              var sourceStoreMainTableName = storeToTable.Value;
              var storeNumber = storeToTable.Key;
              // Only the first detail row for a store decides its group. A missing group, an empty
              // group name or a group with no dropped-table entry skips the store without logging;
              // only a missing detail row is logged as a warning.
              var storeGroupDetail = storeGroupDetailList.Where(x => x.StoreNumber == storeNumber).FirstOrDefault();
              if (storeGroupDetail != null)
              {
                var storegroup = storeGroupList.Where(x => x.ID == storeGroupDetail.StoreGroups_ID).FirstOrDefault();
                if (storegroup is null) continue;
                var groupName = storegroup.GroupName;
                if (String.IsNullOrEmpty(groupName)) continue;

                var groupTableInfo = groupNameTableInfoList.Where(x => x.GroupName == groupName).FirstOrDefault();
                if (groupTableInfo is null) continue;
                SetSplashScreenProgress(count, storeTables.Count);
                SetSplashScreenState($"Merging Store {storeToTable.Value} to Group {groupName}");
                var MergeStoreMainTableToGroupTable = MeltaNex.MergeStoreMainTableToGroupTable(storeToTable.Value, groupName, groupTableInfo.GroupTableName);
                await databaseService.ExecuteAsync(MergeStoreMainTableToGroupTable, 500, commandTimeout: 300);
              }
              else
              {
                logger.LogWarning($"Store Group Detail NOT FOUND for Store {storeToTable.Key} in Table {storeToTable.Value}");
              }
            }
            catch (Exception ex)
            {
              // A failure while merging one store is logged, and the loop moves on to the next
              // store.
              logger.LogError(ex, ex.Message, Array.Empty<object>());
            }
          }

          // Runs after every store has been merged, because several stores can add the same SKU to
          // one group table.
          foreach (var item in groupNameTableInfoList)
          {
            SetSplashScreenState($"Removing Duplicate Skus from group {item.GroupName}");
            await this.RemoveDuplicatesFromMainTable(item.GroupTableName);
          }

          success = true;
        }

        // Zone pricing is applied only when the selected path reported success.
        if (success) await this.UpdateMainTableZonePricing();
      }
      catch (Exception ex)
      {
        logger.LogError(ex, ex.Message, Array.Empty<object>());
      }

      // Reached on every non-single-table path because exceptions above are caught, so the
      // RebuildGroups step is always removed and the splash hidden here.
      PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildGroups, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
      HideSplashScreen();
      LogSplashScreenToLogType = LogFileType.None;
      return success;
    }

    /// <summary>
    /// Errors are logged and swallowed, so the caller cannot tell whether duplicates were removed.
    /// </summary>
    private async Task RemoveDuplicatesFromMainTable(string mainTableName)
    {
      try
      {
        var sql = MeltaNex.RemoveDuplicatesFromMainTable(mainTableName);
        await databaseService.ExecuteAsync(sql, 500, commandTimeout: 300);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, ex.Message, Array.Empty<object>());
      }
    }
    /// <summary>
    /// Does its work only when store grouping is off. When grouping is on, the method returns false
    /// without building, but it still removes the RebuildMainTable step. When the POS uses its own
    /// main table for this store, it reports success without rebuilding.
    /// </summary>
    private async Task<bool> BuildMainTableFromTempMainTablesAsync()
    {
      var success = false;
      if (UseStoreGrouping == false)
      {
        if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber) == true)
        {
          success = true;
        }
        else
        {
          try
          {
            ShowSplashScreen();
            LogSplashScreenToLogType = LogFileType.None;
            SetSplashScreenState("Adding Store Data to mainTable");

            // Rows are sorted by POSStoreNumber as strings, so "10" comes before "2".
            var importProcessings = databaseService.Find<ImportProcessing>(x => x.Where($"POSName=@POSName").WithParameters(new { POSName = applicationSettingsService.PointOfSaleSystemTypeName }))
                                    .OrderBy(x => x.POSStoreNumber)
                                    .ToList();

            // "mainTable" is dropped first so each store's rows are appended to a fresh table
            // rather than to rows left by an earlier build.
            await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.drop, MM2TableEnum.MainTable, "mainTable"), commandTimeout: 300);
            foreach (var item in importProcessings)
            {
              try
              {
                if (string.IsNullOrWhiteSpace(item.POSStoreNumber))
                {
                  logger.LogWarning("Skipping ImportProcessing record with empty POSStoreNumber (Id={Id})", item.ID);
                  continue;
                }
                // The table prefix is the first non-empty value among DLLName, BaseImportFileName,
                // POSName and the configured POS type name. Example: an empty DLLName,
                // BaseImportFileName "Abc" and POSStoreNumber " 12 " give "Abc_12_mainTable".
                var POSName = !string.IsNullOrEmpty(item.DLLName)
                              ? item.DLLName
                              : !string.IsNullOrEmpty(item.BaseImportFileName)
                                ? item.BaseImportFileName
                                : !string.IsNullOrEmpty(item.POSName)
                                  ? item.POSName
                                  : applicationSettingsService.PointOfSaleSystemTypeName;
                var storeMainTableName = $"{POSName}_{item.POSStoreNumber.Trim()}_mainTable";
                SetSplashScreenProgress(importProcessings.IndexOf(item) + 1, importProcessings.Count);
		            SetSplashScreenState($"Adding Store {item.POSStoreNumber.Trim()} to mainTable [{importProcessings.IndexOf(item) + 1} of {importProcessings.Count}]");
                var sql1 = MeltaNex.InsertSourceMainTableIntoTargetMainTable(storeMainTableName, "mainTable");
                await databaseService.ExecuteAsync(sql1, commandTimeout: 300);
                //iControl:If VendorOwned is null set it to NON.
                var sql2 = "Update " + storeMainTableName + " SET VendorOwned = 'NON' WHERE VendorOwned IS NULL;";
                await databaseService.ExecuteAsync(sql2, commandTimeout: 300);
              }
              catch (Exception ex)
              {
                // A failing store is logged and skipped; the overall result still becomes true
                // once the loop ends.
                logger.LogError(ex, ex.Message, Array.Empty<object>());
              }
            }

            success = true;
          }
          catch (Exception ex)
          {
            logger.LogError(ex, ex.Message, Array.Empty<object>());
          }

          HideSplashScreen();
        }
      }

      LogSplashScreenToLogType = LogFileType.None;
      PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RebuildMainTable, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
      return success;
    }

    /// <summary>
    /// The finally block hides the splash screen again when the try block returns, so the splash is
    /// never left showing.
    /// </summary>
    private void CalculateMinimumMargins()
    {
#pragma warning disable
      ShowSplashScreen();
      try
      {
        SetSplashScreenState("Calculating Saved Margins");
        return;
      }
      catch (Exception ex)
      {
        logger.LogError(ex, ex.Message, Array.Empty<object>());
      }
      finally
      {
        HideSplashScreen();
      }
    }

    /// <summary>
    /// Builds the three SKU view choices, valued 0, 1 and 2, using the primary vendor's short name,
    /// then selects the saved choice.
    /// </summary>
    private async Task CreateVendorSkuTypeItemList()
    {
      try
      {
        var list = new List<VendorSkuTypeItem>(3)
        {
          new VendorSkuTypeItem { Value = 0, DisplayText = "Show " + applicationSettingsService.PrimaryVendorNameShort + " Skus" },
          new VendorSkuTypeItem { Value = 1, DisplayText = "Show Non-" + applicationSettingsService.PrimaryVendorNameShort + " Skus" },
          new VendorSkuTypeItem { Value = 2, DisplayText = "Show ALL Skus" }
        };
        VendorSkuTypeItemList = new ObservableCollection<VendorSkuTypeItem>(list);
        // The load flag is forced to false only while the saved index is assigned, then restored
        // to its earlier value. If reading the index throws, the flag stays false and the error is
        // only logged.
        var initialLoadCompletedOldValue = this.initialLoadCompleted;
        this.initialLoadCompleted = false;
        VendorSkuTypeSelectedIndex = await applicationSettingsService.GetSkuViewIndexAsync();
        RaisePropertyChanged("CreateVendorSkuTypeItemList");
        this.initialLoadCompleted = initialLoadCompletedOldValue;
      }
      catch (Exception ex)
      {
        logger.LogError(ex, ex.Message, Array.Empty<object>());
      }
    }

    /// <summary>
    /// Finds every nonclustered index in the database whose name starts with RSIX, drops each one
    /// by table and index name, then asks the diagnostics service to rebuild all managed indexes.
    /// </summary>
    private async Task DropAndRebuildIndexesAsync()
    {
      // Get all RSIX non-clustered indexes
      var sql1 = """
                    SELECT i.name AS IndexName, OBJECT_NAME(i.object_id) AS TableName
                    FROM sys.indexes i
                    WHERE i.type_desc = 'NONCLUSTERED' AND i.name LIKE N'RSIX%'
                """;
      var indexes = await databaseService.QueryAsync<dynamic>(sql1, commandTimeout: 600) ?? new List<dynamic>();

      // Drop all RSIX non-clustered indexes
      foreach (var idx in indexes)
      {
        var tableName = (string) idx.TableName;
        var indexName = (string) idx.IndexName;
        var dropSql = MeltaNex.DropNonClusteredIndex(tableName, indexName);
        await databaseService.ExecuteAsync(dropSql, commandTimeout: 300);
      }
      await queryStoreDiagnosticsService.RebuildAllManagedIndexesAsync(true, null);
    }

    /// <summary>
    /// The Sybefen defaults hold a single mapping, which gives Sybefen_MSURetail the display text
    /// MSURetail and the short text MSU.
    /// </summary>
    private async Task FieldNameMappings_CheckSybefenDefaults()
    {
      var levelListSybefen = JsonConvert.DeserializeObject<List<FieldNameMapping>>(@"[
                {'FieldName':'Sybefen_MSURetail','DisplayText':'MSURetail','DisplayTextShort':'MSU'}
            ]");
      await FieldNameMappingsUpdateDefaultValues(levelListSybefen);
    }
    /// <summary>
    /// The four DRAVEZA mappings are passed to FieldNameMappingsUpdateDefaultValues as one list.
    /// </summary>
    private async Task FieldNameMappings_CheckDRAVEZADefaults()
    {
      var levelListDRAVEZA = JsonConvert.DeserializeObject<List<FieldNameMapping>>(@"[
                {'FieldName':'Level3','DisplayText':'DRAVEZAAuxRetail','DisplayTextShort':'Level3'},
                {'FieldName':'Level4','DisplayText':'DRAVEZASugRetail','DisplayTextShort':'Level4'},
                {'FieldName':'Level5','DisplayText':'DIBEDLP','DisplayTextShort':'Level5'},
                {'FieldName':'Sybefen_MSURetail','DisplayText':'MSURetail','DisplayTextShort':'MSU'}
              ]");
      await FieldNameMappingsUpdateDefaultValues(levelListDRAVEZA);
      // The level model is applied after the DRAVEZA defaults so ObriTo names can replace the DRAVEZA
      // names when that model is in use.
      await FieldNameMappings_ApplyPriceLevelModelAsync();
    }

    /// <summary>
    /// Reads the saved user name mappings, or an empty list when none exist, and walks
    /// LevelModelDefaultNames field by field. For each field it compares the saved DisplayText
    /// against the DRAVEZA, ObriTo and previous preset names.
    /// </summary>
    private async Task FieldNameMappings_ApplyPriceLevelModelAsync()
    {
      var obriTo = applicationSettingsService.UsesObriToLevels();
      var savedSettings = (await globalFileConfigService.GetGlobalFileConfigItemPlusJsonAsync<List<FieldNameMapping>>(
                               "VIEWMANAGER", "NAMEMAPPINGS", "USER", 0))?.Value ?? new List<FieldNameMapping>();

      var modified = false;
      // For each level field: under ObriTo levels a missing mapping is added and a mapping
      // still showing the DRAVEZA or previous preset name is switched to the ObriTo names;
      // otherwise a mapping still showing a ObriTo or previous preset name is reverted.
      // User-chosen names that match no preset are left untouched in both cases.
      foreach (var (field, dravezaText, dravezaShort, tvText, tvShort, previousText) in LevelModelDefaultNames)
      {
        // Field names are matched case-insensitively, and only the first saved mapping for a field
        // is considered.
        var mapping = savedSettings.FirstOrDefault(x => x.FieldName.Equals(field, StringComparison.OrdinalIgnoreCase));
        // This flag is used only when ObriTo levels are off. There a mapping counts as a preset
        // when it shows the ObriTo name or the previous preset name.
        var isPresetName = mapping != null
                           && (mapping.DisplayText.Equals(tvText, StringComparison.OrdinalIgnoreCase)
                               || mapping.DisplayText.Equals(previousText, StringComparison.OrdinalIgnoreCase));

        if (obriTo)
        {
          if (mapping == null)
          {
            // A field with no saved mapping gets the ObriTo names, so every level field ends up
            // with a mapping under this model.
            savedSettings.Add(new FieldNameMapping { FieldName = field, DisplayText = tvText, DisplayTextShort = tvShort });
            modified = true;
          }
          else if (mapping.DisplayText.Equals(dravezaText, StringComparison.OrdinalIgnoreCase)
                   || mapping.DisplayText.Equals(previousText, StringComparison.OrdinalIgnoreCase))
          {
            mapping.DisplayText = tvText;
            mapping.DisplayTextShort = tvShort;
            modified = true;
          }
        }
        else if (mapping != null && isPresetName)
        {
          // Level4 keeps a mapping under the DRAVEZA model, so it is renamed back instead of removed;
          // other level fields fall back to having no saved mapping.
          if (field == "Level4")
          {
            mapping.DisplayText = dravezaText;
            mapping.DisplayTextShort = dravezaShort;
          }
          else
          {
            savedSettings.Remove(mapping);
          }
          modified = true;
        }
      }

      // Settings are written back only when at least one mapping was added, renamed or removed.
      if (modified)
        globalFileConfigService.SetJsonValue("VIEWMANAGER", "NAMEMAPPINGS", "USER", savedSettings);
    }
  }
}
