using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Printing.ExportHelpers;
using DevExpress.Xpf.Core;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Helper.Views;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Adds MfgCost column to all main tables if it doesn't already exist.
    /// The DataImport engine reads MfgCost from the supplier file but the DDL
    /// may not have included this column on the primary table.
    /// </summary>
    private async Task EnsureMfgCostColumnAsync()
    {
        // Once the flag is stored as true, startup skips the schema pass entirely.
        var alreadyDone = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.MfgCostColumnAddedToAllTables);
        if (alreadyDone) return;

        try
        {
            // The empty dictionary is passed as the filter argument to GetMainTablesToSearchAsync.
            var mainTables = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

            // Always include the primary mainTable even if it doesn't appear as a separate main table
            if (!mainTables.Contains("mainTable", StringComparer.OrdinalIgnoreCase))
                mainTables.Add("mainTable");

            foreach (var tableName in mainTables)
            {
                // The table name goes in as a parameter and reaches the dynamic ALTER only through
                // QUOTENAME. Names that are not user tables are skipped, and tables that already
                // have MfgCost are left untouched, so rerunning does nothing.
                var sql =
                    "IF EXISTS (SELECT * FROM sysobjects WHERE name = @TableName and xtype = 'U') " +
                    "AND NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(QUOTENAME(@TableName)) AND name = 'MfgCost') " +
                    "BEGIN DECLARE @AlterSql nvarchar(max) = N'ALTER TABLE ' + QUOTENAME(@TableName) + N' ADD [MfgCost] decimal(18,2) NULL;'; EXEC sp_executesql @AlterSql; END";

                await databaseService.ExecuteAsync(sql, new { TableName = tableName });
            }

            // This is reached only when every ALTER succeeded. Any failure leaves the flag false,
            // so the pass is retried on the next start.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MfgCostColumnAddedToAllTables, "true");
            logger.LogInformation("MfgCost column added to {Count} main tables", mainTables.Count);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error adding MfgCost column to main tables");
        }
    }

    /// <summary>
    /// Adds the Sybefen MAP Price column to any saved Column Views that don't already have it.
    /// Only applies to Sybefen vendor types.
    /// Runs once - sets SybefenMapColumnAddedToViews setting to prevent re-running.
    /// </summary>
    private async Task AddSybefenMapColumnToViewsAsync()
    {
        // Only the two Sybefen vendor types carry the MAP price field. Other vendors return before the
        // once-only flag is read or set.
        if (applicationSettingsService.PrimaryVendorType != VendorTypeEnum.VelleRex
            && applicationSettingsService.PrimaryVendorType != VendorTypeEnum.ayd)
            return;

        var alreadyDone = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.SybefenMapColumnAddedToViews);
        if (alreadyDone) return;

        try
        {
            // Get all column views
            var views = globalFileConfigService.GetGlobalFileConfigItemListPlusJson<ColumnView>("VIEWMANAGER", "COLUMNVIEW")
                .Select(r => r.Value).ToList();

            int viewsUpdated = 0;

            foreach (var view in views)
            {
                // Skip if already has the column
                if (view.Columns.Any(c => "Sybefen_MapPriceAmt".Equals(c.FieldName, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Find Level2 column position
                var level2Index = view.Columns
                    .Where(c => c.Visible)
                    .Select(c => c.VisibleIndex)
                    .FirstOrDefault(i => view.Columns.Any(c => c.VisibleIndex == i && "Level2".Equals(c.FieldName, StringComparison.OrdinalIgnoreCase)));
                
                // Find position after Level2 (or at end if Level2 not found)
                var visibleColumns = view.Columns.Where(c => c.Visible);
                // Level2 found at VisibleIndex 4 gives 5. If it is not found, or sits at index 0,
                // the column goes after the highest visible index. With no visible columns it goes
                // at 0.
                int insertIndex = level2Index > 0 
                    ? level2Index + 1 
                    : visibleColumns.Any() ? visibleColumns.Max(c => c.VisibleIndex) + 1 : 0;

                // Add the Sybefen MAP Price column
                var newColumn = new ColumnViewInfo("Sybefen_MapPriceAmt", 70, true, insertIndex, MainTableFieldTypeEnum.Sybefen_MapPriceAmt);
                view.InsertNewColumnViewInfo(newColumn);

                // Save the updated view using SetJsonValue
                globalFileConfigService.SetJsonValue<IColumnView>("VIEWMANAGER", "COLUMNVIEW", view.ViewName, view);
                viewsUpdated++;
            }

            // The flag is set only after every view is saved. If one view throws, the catch below
            // skips this line, so the whole pass runs again on the next start.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.SybefenMapColumnAddedToViews, "true");
            
            if (viewsUpdated > 0)
                logger.LogInformation("Sybefen MAP Price column added to {Count} saved column views", viewsUpdated);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error adding Sybefen MAP Price column to views");
        }
    }

    private async Task LoadApplicationDataAsync()
    {
        // Both calls test the same key with the same one-day interval. If the first call updates
        // that timestamp, the second call's check can come out differently.
        if (applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.LastLoadOfGlobalFileConfigValues, TimeSpan.FromDays(1)))
            await SetDefaultAppSettingsAsync();

        if (applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.LastLoadOfGlobalFileConfigValues, TimeSpan.FromDays(1)))
            await LoadGlobalFileConfigDefaultValuesAsync();

        SetSplashScreenState("Loading Sort Sequence...");
        SortSequenceViewModel = editSortSequenceViewModel;

        await SortSequenceViewModel.InitializeAsync();
    }

    private void DeleteOldFiles(string commonApplicationDataLorraBexPath, string searchPattern, SearchOption searchOption = SearchOption.TopDirectoryOnly)
    {
        try
        {
            // Files are listed from PathHelper.GetCommonApplicationDataLorraBexPath(), not from the
            // path passed in as a parameter.
            var files = Directory.GetFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), searchPattern, searchOption);
            foreach (var file in files)
            {
                // The message is logged before the delete. If File.Delete throws, the log line
                // still appears and the remaining files in the loop are not attempted.
                logger.LogInformation("Deleted Old File: " + file);
                File.Delete(file);
            }
        }
        catch (Exception)
        {
            //skip if we can't
        }
    }

    /// <summary>
    /// Strips leading zeros from store numbers in zone table rows and ZONE_OVERRIDE config values.
    /// Cloud may send store numbers as "00412" which creates duplicate rows instead of updating existing ones.
    /// </summary>
    private async Task StripLeadingZerosFromSybefenZoneDataAsync()
    {
        if (applicationSettingsService.PrimaryVendorType != VendorTypeEnum.VelleRex
            && applicationSettingsService.PrimaryVendorType != VendorTypeEnum.ayd)
            return;

        try
        {
            // In the zone table, a padded row whose stripped StoreNumber, Department and Zone
            // match an existing row is deleted first, because the UPDATE would otherwise break the
            // primary key. Every filter needs LIKE '0%', a length over 1 and a nonzero character,
            // so "0" and "000" stay unchanged. "00412" becomes "412".
            await databaseService.ExecuteAsync(
                @"-- Strip leading zeros from SybefenStoreDepartmentZoneRecords.StoreNumber (nvarchar, cloud sends ""00412"")
-- PK is (StoreNumber, Department, Zone) — must delete collisions before UPDATE
IF OBJECT_ID('dbo.SybefenStoreDepartmentZoneRecords', 'U') IS NOT NULL
BEGIN
    -- Delete rows with leading zeros that would collide with an already-stripped row
    DELETE z
    FROM SybefenStoreDepartmentZoneRecords z
    WHERE z.StoreNumber LIKE '0%' AND LEN(z.StoreNumber) > 1 AND PATINDEX('%[^0]%', z.StoreNumber) > 0
      AND EXISTS (
          SELECT 1 FROM SybefenStoreDepartmentZoneRecords x
          WHERE x.StoreNumber = STUFF(z.StoreNumber, 1, PATINDEX('%[^0]%', z.StoreNumber) - 1, '')
            AND x.Department = z.Department
            AND x.Zone = z.Zone
      );

    -- Now safe to strip remaining leading zeros
    UPDATE SybefenStoreDepartmentZoneRecords
    SET StoreNumber = STUFF(StoreNumber, 1, PATINDEX('%[^0]%', StoreNumber) - 1, '')
    WHERE StoreNumber LIKE '0%' AND LEN(StoreNumber) > 1 AND PATINDEX('%[^0]%', StoreNumber) > 0;
END

-- Strip leading zeros from GlobalFileConfig ZONE_OVERRIDE values (zone numbers stored as strings)
UPDATE GlobalFileConfig
SET Value = STUFF(Value, 1, PATINDEX('%[^0]%', Value) - 1, '')
WHERE Section = 'ZONES' AND Name = 'ZONE_OVERRIDE'
  AND Value LIKE '0%' AND LEN(Value) > 1 AND PATINDEX('%[^0]%', Value) > 0;

-- Strip leading zeros from legacy Sybefen_StoreDeptZone table if it still exists
IF OBJECT_ID('dbo.Sybefen_StoreDeptZone', 'U') IS NOT NULL
BEGIN
    UPDATE Sybefen_StoreDeptZone
    SET Zone = STUFF(Zone, 1, PATINDEX('%[^0]%', Zone) - 1, '')
    WHERE Zone LIKE '0%' AND LEN(Zone) > 1 AND PATINDEX('%[^0]%', Zone) > 0;

    UPDATE Sybefen_StoreDeptZone
    SET [Override] = STUFF([Override], 1, PATINDEX('%[^0]%', [Override]) - 1, '')
    WHERE [Override] LIKE '0%' AND LEN([Override]) > 1 AND PATINDEX('%[^0]%', [Override]) > 0;
END");

            logger.LogDebug("Sybefen zone data leading-zero cleanup completed");
        }
        catch (Exception ex)
        {
            // Table or columns may not exist in dataless/fresh databases - expected
            logger.LogWarning(ex, "Error stripping leading zeros from Sybefen zone data");
        }
    }
    /// <summary>
    /// True while the current store has no ownership allocation at all — freshly added or
    /// had all of its replacements removed. Drives the eye-catching header button and the
    /// danger-colored badge that diverts the user to Store Diagnostics.
    /// </summary>
    public virtual bool StoreClosedVisible { get; set; }

    /// <summary>
    /// The service is resolved lazily from DI and cached. It may be null, so every caller checks
    /// for null.
    /// </summary>
    private IStoreIdentityHealthService StoreIdentityHealth => _storeIdentityHealthService ??= Extensions.DI.Get<IStoreIdentityHealthService>();

    private void StartStoreIdentityHealthIndicator()
    {
        var health = StoreIdentityHealth;
        if (health is null) return;

        // The flag ensures the handler is attached only once, however many times this method runs.
        if (!_storeIdentitySubscribed)
        {
            // The service raises this off the UI thread.
            health.StateChanged += (_, _) => ExecuteOnDispatcher(RefreshStoreIdentityHealthIndicator);
            _storeIdentitySubscribed = true;
        }

        RefreshStoreIdentityHealthIndicator();
    }

    private void RefreshStoreIdentityHealthIndicator()
    {
        var health = StoreIdentityHealth;
        // A missing service counts as not closed, which clears the caption and tooltip.
        var closed = health?.CanMoveToReplacement == true;

        StoreClosedVisible = closed;
        StoreClosedTooltip = closed ? health!.Tooltip : string.Empty;
        StoreClosedCaption = closed
            ? $"Store {health!.Finding.ClosedStore.StoreNumber} Is Closed — click to fix"
            : string.Empty;
    }

    /// <summary>Opens Store Diagnostics straight on the reallocation tab.</summary>
    [Command]
    public async Task StoreClosedBadgeClicked()
    {
        var health = StoreIdentityHealth;
        if (health is null) return;

        // The indicator is refreshed after the dialog closes, because the reallocation may have
        // cleared the closed state.
        await health.ShowDialogAsync();
        RefreshStoreIdentityHealthIndicator();
    }

    /// <summary>
    /// Walks a strategy's STRATEGIES rows — standard fields, active custom groups and SKU-level exceptions —
    /// counting each pivot/scheduled rule and tallying referenced fields (parsed with the as-of-now norms, so a
    /// not-yet-shipped field names no real column and is safely skipped downstream).
    /// </summary>
    private async Task<StrategyColumnUsage> CollectStrategyColumnUsageAsync(string strategyName)
    {
        var usage = new StrategyColumnUsage();

        var rows = await databaseService.QueryAsync<GlobalFileConfig>(@"
SELECT ID, Section, Name, [Key], Value
FROM GlobalFileConfig
WHERE Section = 'STRATEGIES'
  AND Name = @ActiveStrategyName
  AND [Key] NOT IN ('Custom Groups', 'Sku Level Exceptions')
  AND Value LIKE '%ACTIVE~TRUE%'
ORDER BY ID", new { ActiveStrategyName = strategyName });

        // Only ACTIVE~TRUE rows are read, with the two container keys excluded. The group and
        // exception rules are read from their own tables below, and each source is included only
        // if its container row is active.
        foreach (var row in rows ?? new List<GlobalFileConfig>())
        {
            if (!string.IsNullOrEmpty(row.Value))
                usage.Add(strategyFormulaService.GetUIFromStrategyString(row.Value, expectsResultField: false));
        }

        var customGroupsContainer = await globalFileConfigService.GetGlobalFileConfigAsync("STRATEGIES", strategyName, "Custom Groups");
        if (customGroupsContainer?.Value is not null && customGroupsContainer.Value.Contains("ACTIVE~TRUE", StringComparison.OrdinalIgnoreCase))
        {
            var groupRows = await databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT GroupName AS [Key], RuleText AS Value FROM CustomGroups WHERE StrategyName = @StrategyName AND Active = 1",
                new { StrategyName = strategyName });

            foreach (var row in groupRows ?? new List<GlobalFileConfig>())
            {
                if (!string.IsNullOrEmpty(row.Value))
                    usage.Add(strategyFormulaService.GetUIFromStrategyString(row.Value, expectsResultField: true));
            }
        }

        var exceptionsContainer = await globalFileConfigService.GetGlobalFileConfigAsync("STRATEGIES", strategyName, "Sku Level Exceptions");
        if (exceptionsContainer?.Value is not null && exceptionsContainer.Value.Contains("ACTIVE~TRUE", StringComparison.OrdinalIgnoreCase))
        {
            var exceptionRows = await databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT DISTINCT RuleText AS Value, 'SKU Exception' AS [Key] FROM SkuExceptions WHERE StrategyName = @StrategyName AND Active = 1",
                new { StrategyName = strategyName });

            foreach (var row in exceptionRows ?? new List<GlobalFileConfig>())
            {
                if (!string.IsNullOrEmpty(row.Value))
                    usage.Add(strategyFormulaService.GetUIFromStrategyString(row.Value, expectsResultField: true));
            }
        }

        return usage;
    }

    private HashSet<MainTableFieldTypeEnum> FieldsInColumnView()
    {
        var fields = new HashSet<MainTableFieldTypeEnum>();
        foreach (var column in viewManagerViewModel.CurrentColumnView?.Columns ?? new List<ColumnViewInfo>())
            fields.Add(column.MainTableFieldType);
        return fields;
    }

    private HashSet<MainTableFieldTypeEnum> FieldsInSelectionBoxView()
    {
        var fields = new HashSet<MainTableFieldTypeEnum>();
        // A view with no tabs, or none that are SelectionBoxTab, yields an empty set. Slots
        // holding NothingSelected are left out.
        foreach (var tab in viewManagerViewModel.CurrentSelectionBoxView?.Tabs?.OfType<SelectionBoxTab>() ?? Array.Empty<SelectionBoxTab>())
        {
            foreach (var field in tab.SelectionBoxTabFields)
            {
                if (field.MainTableFieldEnum != MainTableFieldTypeEnum.NothingSelected)
                    fields.Add(field.MainTableFieldEnum);
            }
        }
        return fields;
    }

    /// <summary>
    /// Logs (and surfaces on the splash/status bar) that strategy-referenced columns were silently added to
    /// the view, so the user has no surprises — they can see and remove these columns afterwards if wanted.
    /// </summary>
    private void NotifyStrategyColumnsAdded(IReadOnlyList<MainTableFieldTypeEnum> added, string strategyName)
    {
        var names = string.Join(", ", added.Select(f => fieldSettingsService.NameMapping(f).DisplayText));
        
        logger.LogInformation("Added {Columns} to the column view for strategy '{Strategy}'", names, strategyName);

        SetSplashSubStatus($"Added {names} to your columns - required by strategy '{strategyName}'");
    }

    /// <summary>
    /// Persist the strategy execution to the cloud (skipped when connected to a demo database). The run's store
    /// change summaries are posted as Store rows and their per-group rollups as Group rows.
    /// </summary>
    private async Task PostStrategyExecutionTrackingAsync(DateTime executionStart, DateTime executionEnd, System.Collections.Generic.List<StrategyProcessingStepResult> results, bool wasSuccessful, string? terminationReason)
    {
        // Demo sessions return before any summaries are computed, so nothing is posted.
        if (IsDemoMode || demoModeWorkflowService.IsConnectedToDemoDatabase)
        {
            logger.LogInformation("Strategy execution not posted to the cloud: the active database is a demo database");
            return;
        }

        List<StoreChangeSummary> reportingGroupSummaries;
        try
        {
            // If computing the summaries fails, the run is still posted with an empty store list
            // rather than dropped.
            reportingGroupSummaries = await ComputeStoreChangeSummariesAsync(new Dictionary<string, List<string>>(), false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to compute store change summaries for execution tracking");
            reportingGroupSummaries = new List<StoreChangeSummary>();
        }

        var storeRollups = RollupSummariesByGroup(reportingGroupSummaries);

        var storeSummaries = new List<StrategyExecutionStoreSummaryDto>();
        // Per-store rows are tagged "Store" and their group rollups are tagged "Group" in the same
        // list.
        storeSummaries.AddRange(reportingGroupSummaries.Select(s => sittingMarginTelemetryService.MapStoreSummary(s, summaryGroup: "Store")));
        storeSummaries.AddRange(storeRollups.Select(s => sittingMarginTelemetryService.MapStoreSummary(s, summaryGroup: "Group")));

        await strategyExecutionTrackingService.PostExecutionAsync(ActiveStrategy, executionStart, executionEnd, results, wasSuccessful, terminationReason, storeSummaries, this.currentStrategyTriggerSource, this.secondsSinceLastStrategyRun);
    }
    protected IDialogService? DialogService_StrategyUtilities => GetService<IDialogService>("StrategyUtilitiesView");

    protected IDialogService? DialogService_StrategyComparisonView => GetService<IDialogService>("StrategyComparisonView");

    protected IDialogService? DialogService_ObriToAssessment => GetService<IDialogService>("ObriToAssessmentView");

    /// <summary>
    /// Opens the ObriTo Assessment modal. The view model is resolved from DI.
    /// </summary>
    public void ShowObriToAssessment()
    {
        var viewModel = Extensions.DI.Get<ObriToAssessmentViewModel>();
        BringWindowToFront();
        DialogService_ObriToAssessment.ShowDialog(
            dialogCommands: null,
            title: viewModel.Profile.Title,
            viewModel: viewModel);
    }

    public async Task ShowStrategyUtilities()
    {
        try
        {
            var viewModel = Extensions.DI.Get<StrategyUtilitiesViewModel>();
            DialogService_StrategyUtilities.ShowDialog(
                dialogCommands: null,
                viewModel: viewModel,
                title: "Strategy Utilities");
            // ShowDialog blocks until the dialog closes, so SelectedAction holds the user's
            // choice. Any other value does nothing.
            switch (viewModel.SelectedAction)
            {
                case StrategyUtilityAction.CompareStrategies:
                    await CompareStrategiesFlowAsync();
                    break;
                case StrategyUtilityAction.ImproveCurrentStrategy:
                    await ReviewStrategyWithAi();
                    break;
                case StrategyUtilityAction.ObriToAssessment:
                    ShowObriToAssessment();
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in Strategy Utilities");
            MessageBoxService.Show("Strategy Utilities failed: " + ex.Message);
        }
    }

    private async Task CompareStrategiesFlowAsync()
    {
        // IDialogService.ShowDialog is blocking: the await returns once the picker modal closes.
        var pickerVm = Extensions.DI.Get<StrategyComparisonViewModel>();
        await pickerVm.InitializeAsync();
        BringWindowToFront();
        DialogService_StrategyComparisonView.ShowDialog(
            dialogCommands: null,
            title: "Compare Strategies",
            documentType: "Dialog",
            viewModel: pickerVm);

        // An empty rerun list means the picker was closed without choosing anything to run, so no
        // strategy runs and no results dialog opens.
        if (pickerVm.RerunRequest.Count == 0)
            return;

        if (!await RunStrategiesForComparisonAsync(pickerVm.RerunRequest))
            return;

        // A second instance is resolved for the results dialog, so picker state is not reused. It
        // opens only after every requested strategy ran and was captured.
        var resultsVm = Extensions.DI.Get<StrategyComparisonViewModel>();
        await resultsVm.InitializeResultsForStrategiesAsync(pickerVm.SelectedStrategyNames);
        BringWindowToFront();
        DialogService_StrategyComparisonView.ShowDialog(
            dialogCommands: null,
            title: "Compare Strategies",
            documentType: "Dialog",
            viewModel: resultsVm);
    }

    private async Task<bool> RunStrategiesForComparisonAsync(List<string> strategiesToRun)
    {
        // The name the user had active before the loop, used to restore it afterwards. A null name
        // is stored as an empty string.
        var originalActive = pricingStrategyService.ActiveStrategyName ?? string.Empty;
        var lastRun = string.Empty;
        try
        {
            for (int i = 0; i < strategiesToRun.Count; i++)
            {
                var name = strategiesToRun[i];
                // The counter shown is 1-based, so with 3 strategies the second reads "Running
                // strategy 2 of 3".
                var phase = $"Running strategy {i + 1} of {strategiesToRun.Count}: {name}";
                ShowSplashScreenImmediate(phase);

                await pricingStrategyService.SetActiveStrategyAsync(name);

                // Re-stamp the splash phase AFTER the strategy switch: SetActiveStrategyAsync can close the splash,
                // and without restamping its "Run Complete" completion-message path finds no IWorkTracker to close
                // and dumps the popup on the main window. Restamping keeps the tracker alive (no popup at all) while
                // ViewStateManager still retoggles NoAgent* settings for the new strategy and ExecuteStrategy's
                // display-phase suppression never fires (it would otherwise clobber a prior strategy's column view).
                ShowSplashScreenImmediate(phase);

                // A genuine run with full UI — only the redundant floating results grid is held back (normal run path,
                // unchanged). suppressRunCompletionUi dismisses the splash inline, so no async completion-message popup.
                nextStrategyTriggerSource = "Compare";
                // Must be set before ExecuteStrategy. It makes the run dismiss the splash inline
                // instead of raising the async completion popup.
                suppressRunCompletionUi = true;
                await ExecuteStrategy();

                // A run counts only if the last summary is successful and is for this strategy. A
                // stale summary from an earlier strategy, or a null summary, cancels the whole
                // comparison.
                if (lastExecutionSummary?.WasSuccessful != true
                    || !string.Equals(lastExecutionSummary.StrategyName, name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBoxService.Show($"Strategy \"{name}\" did not complete, so the comparison was cancelled.");
                    return false;
                }
                lastRun = name;

                // Capture this strategy's per-store snapshot right after its run, then restamp the splash — the
                // database queries and snapshot write leave the splash closed, the same failure mode that triggered
                // the repeated "Run Complete" popups and the blank main window (see IWorkTracker).
                ShowSplashScreenImmediate("Capturing results: " + name);
                var captured = await CaptureStrategyComparisonSnapshotAsync(name, lastExecutionSummary);
                // Zero or a negative count means nothing was captured for this strategy. The
                // comparison stops here rather than showing results with a strategy missing.
                if (captured <= 0)
                {
                    MessageBoxService.Show($"Could not capture results for \"{name}\", so the comparison was cancelled.");
                    return false;
                }
            }
            return true;
        }
        finally
        {
            // Runs even when a strategy failed or threw, so the user is left on the strategy they
            // had before the comparison. lastRun is empty if no strategy completed.
            await RestoreOriginalStrategyAfterComparisonAsync(originalActive, lastRun);
            HideSplashScreen();
        }
    }
}
