using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.Xpf;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Grid;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Database;
using AlveTro.DataImport.Helpers;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel
    {
        private async Task ResetNoChangeAsync(List<string> mainTableNamesToSearch)
        {
            try
            {
                logger.LogInformation("Begin ResetNoChangeAsync for {TableCount} table(s)", mainTableNamesToSearch?.Count ?? 1);

                // In multi-table mode each listed table is reset with its own grain scope and the
                // method returns early. Otherwise only mainTable is reset, unscoped.
                if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                {
                    var totalReset = 0;
                    foreach (var mainTableName in mainTableNamesToSearch)
                    {
                        SetSplashScreenState($"Resetting Non-Changes for {mainTableName}");
                        // Progress is 1-based. For example, the second of four tables reports 2 of
                        // 4.
                        SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);

                        // Scoped per table — per HO 26.1 the single mainTable otherwise
                        // carries every store's rows, and an unscoped reset paints
                        // BeginPrice/FuturePrice from another store's rows.
                        var scopeWhere = databaseService.GrainScopeSql(mainTableName);

                        // Reset FuturePrice to match current Price for rows where they're already equal
                        // This prevents unnecessary "changes" in the Results grid
                        var query = MeltaNex.ResetFuturePriceForStoreWhereEqualsCurrentPrice(mainTableName, string.Empty, scopeWhere);

                        // Uses the pricing step timeout in multi-table mode; the single-table path
                        // further down uses a fixed 60 seconds.
                        var recordCount = await databaseService.ExecuteAsync(query, commandTimeout: PricingStepCommandTimeout);
                        totalReset += recordCount;

                        logger.LogInformation("✓ Reset {RecordCount} non-changes in table '{TableName}' [{TableIndex} of {TotalTables}]", recordCount, mainTableName, mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);

                        // ENHANCEMENT: Also reset Impact to 0 where FuturePrice = 0 (PSRule adds no value)
                        // This prevents rules from incorrectly recording "Changes: 244,551" when FuturePrice stays 0
                        var impactResetQuery = string.IsNullOrEmpty(scopeWhere) ? string.Empty : " AND (" + scopeWhere + ")";
                        // Scope is appended in parentheses so an OR inside the grain scope cannot
                        // widen the update past FuturePrice = 0.
                        var impactResetQuery2 = $"UPDATE [{mainTableName}] SET Impact = 0 WHERE Impact <> 0 AND FuturePrice = 0{impactResetQuery};";
                        var impactResets = await databaseService.ExecuteAsync(impactResetQuery2, commandTimeout: PricingStepCommandTimeout);

                        if (impactResets > 0)
                        {
                            logger.LogInformation("  └─ Reset Impact for {ImpactCount} records in '{TableName}'", impactResets, mainTableName);
                        }
                    }

                    logger.LogInformation("✓ ResetNoChangeAsync completed - Total {TotalReset} non-changes reset across {TableCount} table(s)", totalReset, mainTableNamesToSearch.Count);
                    // This returns early so the single mainTable path below does not also run.
                    return;
                }

                // Single-table mode always reports progress as one step of one.
                SetSplashScreenState("Resetting Non-Changes for mainTable");
                SetSplashScreenProgress(1, 1);

                // Reset FuturePrice to match current Price for rows where they're already equal
                // This prevents unnecessary "changes" in the Results grid
                var query2 = MeltaNex.ResetFuturePriceForStoreWhereEqualsCurrentPrice("mainTable", string.Empty, string.Empty);

                var recordCount2 = await databaseService.ExecuteAsync(query2, commandTimeout: 60);

                logger.LogInformation("✓ Reset {RecordCount} non-changes in mainTable", recordCount2);

                // ENHANCEMENT: Also reset Impact to 0 where FuturePrice = 0 (PSRule adds no value)
                // This prevents rules from incorrectly recording "Changes: 244,551" when FuturePrice stays 0
                var impactResetQuery3 = "UPDATE [mainTable] SET Impact = 0 WHERE Impact <> 0 AND FuturePrice = 0;";

                var impactResets2 = await databaseService.ExecuteAsync(impactResetQuery3, commandTimeout: 60);

                if (impactResets2 > 0)
                {
                    logger.LogInformation("  └─ Reset Impact for {ImpactCount} records in mainTable", impactResets2);
                }

                logger.LogInformation("✓ ResetNoChangeAsync completed - {TotalReset} non-changes reset", recordCount2);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "❌ ERROR in ResetNoChangeAsync - Failed to reset non-changes. Exception: {ExceptionType}", ex.GetType().Name);
                // The error is logged and then rethrown, so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Clears the active strategy's recorded results before a new run:
        /// resets its step counts to '0', removes its MinAdj margin snapshots
        /// and deletes its per-step increase/decrease counts.
        /// </summary>
        private async Task ClearStrategyHistory()
        {
            // Reset every step count recorded for the active strategy.
            var query = @"
UPDATE GlobalFileConfig 
SET Value = '0' 
WHERE Section='STRATEGYCOUNTS' AND Name=@StrategyName";

            // Rows are reset to '0' rather than deleted, so the step keys stay in place.
            // RefreshStrategyResultsAvailabilityAsync looks only for row existence, so it still
            // sees results after a clear.
            await databaseService.ExecuteAsync(query, new { StrategyName = globalFileConfigService.ActiveStrategyName }, commandTimeout: 300);


            // Also clear MinAdj pre-pass snapshots so they don't pollute the "before" values
            // captured at the start of the next MinMax flow. Guard with OBJECT_ID in case the
            // table doesn't exist yet on this database.
            await databaseService.ExecuteAsync(@"
IF OBJECT_ID('[dbo].[SnapshotMargins]', 'U') IS NOT NULL
    DELETE FROM [SnapshotMargins]
    WHERE [StrategyName] = @StrategyName", new { StrategyName = globalFileConfigService.ActiveStrategyName }, commandTimeout: 300);

            // Delete the per-step increase/decrease counts recorded for this strategy
            await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE Section = @Section AND Name = @StrategyName", new { Section = MeltaNex.Section_StrategyChanges, StrategyName = globalFileConfigService.ActiveStrategyName }, commandTimeout: 300);
        }

        /// <summary>
        /// Counts how many rows were increased or decreased by each strategy step
        /// and stores the totals on the active strategy's GlobalFileConfig records
        /// so the UI can show Up/Down per step after a run.
        /// </summary>
        private async Task SaveStrategyChangeCountsAsync(List<string> mainTableNames)
        {
            try
            {
                // One table per pass in multi-table mode.
                var rows = new List<(string Step, int Up, int Down)>();
                foreach (var tableName in mainTableNames)
                {
                    // A null query result counts as no rows, so one empty table does not stop
                    // counts from the other tables.
                    rows.AddRange(await databaseService.QueryAsync<(string Step, int Up, int Down)>(StrategyChangeCounts.ReadSql(tableName), commandTimeout: 300)
                                  ?? new List<(string Step, int Up, int Down)>());
                }

                // Rows from every table are combined before saving, so a step that appears in
                // several tables is stored once with its totals.
                var totals = StrategyChangeCounts.Aggregate(rows);

                // The strategy name is escaped by doubling single quotes because it is spliced
                // into the SQL text. The step names are escaped the same way.
                var step = ActiveStrategy.Replace("'", "''");
                var script = new StringBuilder();
                // The delete and the inserts go in one script, so the step rows are replaced as a
                // set instead of added to the previous run's rows.
                script.AppendLine($"DELETE FROM GlobalFileConfig WHERE Section = '{MeltaNex.Section_StrategyChanges}' AND Name = '{step}';");
                foreach (var (stepName, counts) in totals)
                {
                    script.AppendLine($"INSERT INTO GlobalFileConfig (Section, Name, [Key], Value) VALUES ('{MeltaNex.Section_StrategyChanges}', '{step}', '{stepName.Replace("'", "''")}', '{StrategyChangeCounts.Format(counts)}');");
                }

                await databaseService.ExecuteAsync(script.ToString(), commandTimeout: 120);
                logger.LogInformation("Saved increases/decreases for {Steps} steps: {Up:N0} up, {Down:N0} down",
                    totals.Count, totals.Values.Sum(t => t.Up), totals.Values.Sum(t => t.Down));
            }
            catch (Exception ex)
            {
                // Failures are logged but not rethrown. A counting failure leaves the Up/Down
                // columns empty without stopping the strategy run.
                logger.LogError(ex, "Counting increases and decreases by rule failed; the Up/Down columns stay empty for this run");
            }
        }

        /// <summary>
        /// Builds a detailed failure summary from SavedSelectionLoadResult
        /// </summary>
        string BuildFailureSummary(SavedSelectionLoadResult loadResult)
        {
            // A null result and an empty error list both produce the same fallback message.
            if (loadResult?.LoadErrors == null || loadResult.LoadErrors.Count == 0)
                return "No detailed error information available.";

            var summary = new StringBuilder();
            summary.AppendLine("Detailed Error Breakdown:");

            // Count errors by type
            var roundingErrors = loadResult.LoadErrors.Count(e => !string.IsNullOrEmpty(e.RoundingSchemeNotFound));
            var selectionErrors = loadResult.LoadErrors.Count(e => !string.IsNullOrEmpty(e.SelectionBoxName));

            if (roundingErrors > 0)
                summary.AppendLine($"      - {roundingErrors} Rounding Scheme Error(s)");
            if (selectionErrors > 0)
                summary.AppendLine($"      - {selectionErrors} Selection Box Error(s)");

            // TrimEnd drops the final line break so the summary can be embedded without a trailing
            // blank line.
            return summary.ToString().TrimEnd();
        }

        private async Task SaveStrategyCountsBatchAsync(Dictionary<string, int> counts)
        {
            // A null or empty dictionary is a no-op, so no empty script is sent to the database.
            if (counts == null || counts.Count == 0)
            {
                logger.LogDebug("No strategy counts to save");
                return;
            }

            try
            {
                logger.LogInformation("📊 Batch saving {Count} strategy step counts", counts.Count);

                // Build combined SQL script for all counts at once
                var allScript = new StringBuilder();

                foreach (var kvp in counts)
                {
                    // Keys and the strategy name are quote-doubled because they are spliced into
                    // the SQL text.
                    var escapedKey = kvp.Key.Replace("'", "''");

                    // Each key gets an update-or-insert block, so running the save twice leaves
                    // one row per key instead of duplicates.
                    allScript.AppendLine($@"
                    IF EXISTS (SELECT 1 FROM GlobalFileConfig 
                              WHERE Section='STRATEGYCOUNTS' 
                              AND Name='{ActiveStrategy.Replace("'", "''")}' 
                              AND [Key]='{escapedKey}')
                    BEGIN
                        UPDATE GlobalFileConfig 
                        SET Value='{kvp.Value}' 
                        WHERE Section='STRATEGYCOUNTS' 
                        AND Name='{ActiveStrategy.Replace("'", "''")}' 
                        AND [Key]='{escapedKey}';
                    END
                    ELSE
                    BEGIN
                        INSERT INTO GlobalFileConfig (Section, Name, [Key], Value)
                        VALUES ('STRATEGYCOUNTS', '{ActiveStrategy.Replace("'", "''")}', '{escapedKey}', '{kvp.Value}');
                    END;");
                }

                // Execute all updates in a single batch operation with longer timeout
                await databaseService.ExecuteAsync(allScript.ToString(), commandTimeout: 60);

                // Logged only after the whole script has run; any error in the script sends
                // control to the per-key fallback below.
                logger.LogInformation("✅ Successfully batch saved {Count} strategy counts (reduced {Writes} database operations to 1)", counts.Count, counts.Count);
            }
            catch (Exception ex)
            {
                // If the batch fails, each key is written on its own with parameters, so one bad
                // key does not stop the rest.
                logger.LogError(ex, "❌ Failed to batch save strategy counts. Attempting individual saves as fallback...");

                // Fallback: Try to save individually if batch fails
                int successCount = 0;
                foreach (var kvp in counts)
                {
                    try
                    {
                        // This looks the row up by section, strategy name and key, then updates
                        // the row it finds or inserts a new one.
                        var existing = (await databaseService.FindAsync<GlobalFileConfig>(x => x.Where($"Section='STRATEGYCOUNTS' AND Name=@Name AND [Key]=@Key").WithParameters(new { Name = ActiveStrategy, Key = kvp.Key }))).FirstOrDefault();
                        if (existing == null)
                        {
                            existing = new GlobalFileConfig
                            {
                                Section = MeltaNex.Section_StrategyCounts,
                                Name = ActiveStrategy,
                                Key = kvp.Key,
                                Value = kvp.Value.ToString()
                            };
                            await databaseService.InsertAsync(existing);
                        }
                        else
                        {
                            existing.Value = kvp.Value.ToString();
                            await databaseService.UpdateAsync(existing);
                        }
                        successCount++;
                    }
                    catch (Exception individualEx)
                    {
                        // A failed key is logged and skipped; the loop carries on with the
                        // remaining keys.
                        logger.LogError(individualEx, "Failed to save count for step '{StepName}'", kvp.Key);
                    }
                }

                // This is logged as a warning even when every key saved, because the batch path
                // had already failed.
                logger.LogWarning("⚠️ Fallback save completed: {SuccessCount}/{TotalCount} counts saved", successCount, counts.Count);
            }
        }


        // ============================================================
        // STEP-LEVEL DELEGATION MINMAX METHODS
        // ============================================================

        /// <summary>
        /// Checks if the exception is a SQL timeout or connection timeout error
        /// </summary>
        private static bool IsSqlTimeoutException(Exception? ex)
        {
            if (ex == null) return false;
            // SQL Server reports a client-side command timeout as error number -2, so this catches
            // it without relying on the message text.
            if (ex is Microsoft.Data.SqlClient.SqlException sqlEx && sqlEx.Number == -2)
                return true;
            if (ex is TimeoutException)
                return true;
            // Message matching is case-insensitive and catches timeouts from other providers or
            // wrappers that are neither a SqlException nor a TimeoutException.
            if (ex.Message != null && (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                ex.Message.Contains("timeout expired", StringComparison.OrdinalIgnoreCase)))
                return true;
            // Recurses down the InnerException chain so a timeout wrapped by another layer is
            // still recognized; the chain ends when InnerException is null.
            return IsSqlTimeoutException(ex.InnerException);
        }

        /// <summary>
        /// Detects if any rule in the step actions uses a MinMax strategy.
        /// Returns: (IsUsingMinMax, minMaxStrategyName, minMaxConfig)
        /// </summary>
        private (bool IsUsingMinMax, string minMaxStrategyName, MinMaxStrategyModel? minMaxConfig) DetectMinMaxUsage(
            List<string> futurePriceActionList)
        {
            // Check if any action contains "ACTIONMINMAX~" pattern
            var minMaxAction = futurePriceActionList.FirstOrDefault(a => a.StartsWith("ACTIONMINMAX~"));

            // When no action starts with ACTIONMINMAX~, MinMax is reported as not in use.
            if (string.IsNullOrEmpty(minMaxAction))
            {
                return (false, string.Empty, null);
            }

            // Extract the strategy name from the action string
            // Format: "ACTIONMINMAX~StrategyName~description~..."
            var actionParts = minMaxAction.Split('~');
            // An action with no text after the first '~' has no strategy name, so it is treated as
            // not using MinMax.
            if (actionParts.Length < 2)
            {
                return (false, string.Empty, null);
            }

            // Only the first MinMax action is examined; any later ones in the list are ignored.
            var strategyName = actionParts[1];

            // Load the MinMax strategy configuration
            var getResult = minMaxService.GetMinMaxStrategyModel(strategyName);
            if (!getResult.IsSuccess)
            {
                logger.LogWarning("MinMax strategy '{StrategyName}' referenced but could not be loaded", strategyName);
                // IsUsingMinMax is still true here, but the config is null, so callers must check
                // the config before using it.
                return (true, strategyName, null);
            }

            return (true, strategyName, getResult.Value);
        }

        /// <summary>
        /// Captures prices before MinMax execution for impact analysis.
        /// Stores current FuturePrice values for active SKUs.
        /// </summary>
        private async Task<Dictionary<string, decimal>> CapturePricesBeforeMinMaxAsync(List<string> futurePriceActionList)
        {
            try
            {
                var tableName = "mainTable";
                // In multi-table mode only the first table is snapshotted.
                // AnalyzeMinMaxImpactAsync picks its table the same way, so before and after read
                // the same table.
                if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                {
                    var mainTablesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
                    if (mainTablesToSearch?.Count > 0)
                    {
                        tableName = mainTablesToSearch.First();
                    }
                }

                var query = MinMaxSnapshotSql(tableName);

                var dataList = await databaseService.QueryAsync<(string RowKey, string SKU, decimal Price)>(query, commandTimeout: 600);

                logger.LogDebug("Captured {Count} pre-MinMax prices from {Table}", dataList?.Count ?? 0, tableName);

                // Build dictionary keyed by RowKey so a SKU priced under two
                // different PSRules in the same store gets a pre-price for each of its
                // rows instead of only the first one the query returned.
                var dict = new Dictionary<string, decimal>(dataList?.Count ?? 0);
                if (dataList != null)
                {
                    foreach (var (rowKey, _, price) in dataList)
                    {
                        // TryAdd keeps the first price seen for a RowKey, so a repeated key in the
                        // result neither throws nor overwrites the earlier value.
                        dict.TryAdd(rowKey, price);
                    }
                }

                return dict;
            }
            catch (Exception ex)
            {
                // On failure this returns an empty dictionary, and AnalyzeMinMaxImpactAsync then
                // returns an empty analysis instead of failing the run.
                logger.LogError(ex, "Failed to capture pre-MinMax prices");
                return new Dictionary<string, decimal>();
            }
        }

        /// <summary>
        /// Analyzes the impact of MinMax on pricing after execution.
        /// Compares current prices with pre-MinMax prices.
        /// </summary>
        private async Task<MinMaxImpactAnalysis> AnalyzeMinMaxImpactAsync(
            Dictionary<string, decimal> pricesBefore,
            MinMaxStrategyModel minMaxConfig,
            List<string> futurePriceActionList)
        {
            var analysis = new MinMaxImpactAnalysis();

            try
            {
                // With no before prices there is nothing to compare against, so every count stays
                // at zero.
                if (pricesBefore == null || pricesBefore.Count == 0)
                {
                    logger.LogWarning("No pre-MinMax prices available for comparison");
                    return analysis;
                }

                var tableName = "mainTable";
                // This must choose the same table as CapturePricesBeforeMinMaxAsync, otherwise
                // RowKeys from the two snapshots would not match.
                if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                {
                    var mainTablesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
                    if (mainTablesToSearch?.Count > 0)
                    {
                        tableName = mainTablesToSearch.First();
                    }
                }

                // This reuses the same query as the capture step, so RowKey, filter and grain
                // scope are identical on both sides of the comparison.
                var query = MinMaxSnapshotSql(tableName);

                var dataList = await databaseService.QueryAsync<(string RowKey, string SKU, decimal Price)>(query, commandTimeout: 600);
                dataList ??= new List<(string RowKey, string SKU, decimal Price)>();

                // Calculate impact metrics
                var changes = new List<SkuPriceChange>();

                foreach (var (rowKey, sku, currentPrice) in dataList)
                {
                    // Only rows captured before MinMax are compared. A row that first gained a
                    // PSRule or a FuturePrice above 0 during MinMax is counted in no bucket.
                    if (pricesBefore.TryGetValue(rowKey, out var priceBefore))
                    {
                        var difference = currentPrice - priceBefore;

                        // Differences under one cent count as unchanged, so 10.004 against 10.000
                        // is unchanged and 10.01 against 10.00 is an increase.
                        if (Math.Abs(difference) < 0.01m) // No change
                        {
                            analysis.SkusUnchanged++;
                        }
                        else if (difference > 0)
                        {
                            analysis.SkusIncreased++;
                            analysis.TotalAdjustment += difference;
                            analysis.SkusChanged++;
                            changes.Add(new SkuPriceChange
                            {
                                SKU = sku,
                                PriceBefore = priceBefore,
                                PriceAfter = currentPrice,
                                Difference = difference,
                                PercentChange = priceBefore > 0 ? (difference / priceBefore) * 100 : 0
                            });
                        }
                        else
                        {
                            analysis.SkusDecreased++;
                            analysis.TotalAdjustment += difference;
                            analysis.SkusChanged++;
                            changes.Add(new SkuPriceChange
                            {
                                SKU = sku,
                                PriceBefore = priceBefore,
                                PriceAfter = currentPrice,
                                Difference = difference,
                                PercentChange = priceBefore > 0 ? (difference / priceBefore) * 100 : 0
                            });
                        }
                    }
                }

                // Calculate average
                if (analysis.SkusChanged > 0)
                {
                    // This is the signed mean over changed rows only. For example, +2.00 and -1.00
                    // give a total of 1.00 and an average of 0.50.
                    analysis.AverageAdjustment = analysis.TotalAdjustment / analysis.SkusChanged;
                }

                // Get top 3 samples
                analysis.TopSamples = changes
                    .OrderByDescending(x => Math.Abs(x.Difference))
                    .Take(3)
                    .ToList();

                logger.LogDebug("MinMax Impact Analysis: {Changed} changed, {Increased} increased, {Decreased} decreased, {Unchanged} unchanged",
                    analysis.SkusChanged, analysis.SkusIncreased, analysis.SkusDecreased, analysis.SkusUnchanged);

                return analysis;
            }
            catch (Exception ex)
            {
                // Any counts gathered before the exception are returned as they stand, never
                // thrown.
                logger.LogError(ex, "Failed to analyze MinMax impact");
                return analysis;
            }
        }

        /// <summary>
        /// Builds the query that reads RowKey, SKU and FuturePrice for every row of the table
        /// that has a PSRule and a FuturePrice above 0, limited to the table's grain scope.
        /// </summary>
        private string MinMaxSnapshotSql(string tableName)
        {
            var scope = databaseService.GrainScopeSql(tableName);
            // RowKey is used instead of SKU, so a SKU that appears on several rows in the table
            // gets one entry per row.
            return $@"
                SELECT {SingleMainTablePolicy.RowKeySql()} AS RowKey, SKU, FuturePrice
                FROM [{tableName}]
                WHERE PSRule IS NOT NULL AND FuturePrice > 0{(string.IsNullOrEmpty(scope) ? string.Empty : " AND " + scope)}";
        }

        /// <summary>
        /// Records whether a strategy run has completed at least once and refreshes the commands that depend on it.
        /// </summary>
        private async Task RefreshStrategyResultsAvailabilityAsync()
        {
            try
            {
                var rows = await databaseService.QueryAsync<int>(
                    "SELECT TOP 1 1 FROM GlobalFileConfig WHERE Section = 'STRATEGYCOUNTS'");
                // Results count as available as soon as any STRATEGYCOUNTS row exists, for any
                // strategy, including rows reset to '0'.
                strategyResultsAvailable = rows != null && rows.Count > 0;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not determine whether a strategy run has completed");
                // Any error is treated as no results, which keeps the dependent commands disabled.
                strategyResultsAvailable = false;
            }

            // CanExecute changes are raised on the dispatcher because the commands are bound to
            // the WPF UI.
            ExecuteOnDispatcher(() =>
            {
                this.RaiseCanExecuteChanged(x => x.ShowSkusNotInStrategy());
                this.RaiseCanExecuteChanged(x => x.ExportSkusNotPricedAsync());
            }, DispatcherPriority.Normal);
        }

        public bool CanExecuteStrategy()
        {
            // This blocks a second run from starting while one is in progress.
            return DoButtonsWork && !strategyRunInProgress;
        }

        public bool CanExecuteStrategyFromMenu()
        {
            return CanExecuteStrategy();
        }

        /// <summary>
        /// Runs the strategy from the Pricing Procedure menu, marking the run as menu-triggered.
        /// </summary>
        public async Task ExecuteStrategyFromMenu()
        {
            // The trigger source is set before the run starts so that ExecuteStrategy records
            // where the run came from.
            nextStrategyTriggerSource = "Menu";
            await ExecuteStrategy();
        }

        /// <summary>
        /// Runs the strategy after a scheduled data update.
        /// </summary>
        internal async Task ExecuteStrategyForBackgroundRunAsync()
        {
            // This marks the run as coming from a scheduled data update, as opposed to a menu run.
            nextStrategyTriggerSource = "ScheduledDataUpdate";
            await ExecuteStrategy();
        }
    }
}
