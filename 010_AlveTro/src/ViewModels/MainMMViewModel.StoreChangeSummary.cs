/*
 * Builds the store change summary grid and keeps the post-update step list. BuildSummaryAsync
 * reads the current filters and passes them to ComputeStoreChangeSummariesAsync. That method turns
 * the selected main tables into a de-duplicated list of summary units (a table paired with a store
 * or group), builds SQL for each unit along a MySQL-import-manager, Mi9 or generic path, and runs
 * it. BuildSummaryAsync then keeps the returned rows, folds them into one row per group with
 * RollupSummariesByGroup, or sorts them by store number, and stores the result in
 * StoreChangeSummaries. The splash screen and SummaryOptionIndex are state shared across these
 * calls.
 */
using DevExpress.Mvvm;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.DataImport.Helpers;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        #region Commands

        #region Update Summary

        /// <summary>
        /// Async implementation for refreshing/updating the store change summary.
        /// </summary>
        private async Task BuildSummaryAsync(bool showProgressScreen, string whereSqlOverride = null)
        {
            // SummaryOptionIndex 2 clears the collection and returns before the try block. The
            // finally block therefore does not run in this case, so the splash hide and the
            // explicit property-change notification are skipped and no query is made.
            if (SummaryOptionIndex == 2)
            {
                StoreChangeSummaries = new ObservableCollection<StoreChangeSummary>();
                return;
            }

            try
            {
                // The flag only controls the initial show and the "Refreshing Summary..." text.
                // The splash is shown again just before the fetch whatever the flag says.
                if (showProgressScreen)
                {
                    ShowSplashScreen();
                    SetSplashScreenState("Refreshing Summary...");
                }

                // ComputeStoreChangeSummariesAsync can remove the "StoreNumber" entry from this
                // dictionary in Mi9 mode, so the dictionary should not be reused after the call.
                Dictionary<string, List<string>> selectionFiltersDictionary = GetFiltersDictionary();

                // Setting the collection to null before the fetch means that a failure in the
                // computation leaves it null instead of showing the previous rows as if they were
                // current.
                if (StoreChangeSummaries != null)
                {
                    StoreChangeSummaries = null;
                }

                // ensure splash is visible while we fetch/compute summaries
                ShowSplashScreen();

                // Progress reporting is always on here, so the splash shows an "[n of total]"
                // message for each summary unit.
                List<StoreChangeSummary> storeChangeSummaries =
                    await ComputeStoreChangeSummariesAsync(
                        selectionFiltersDictionary,
                        true,
                        whereSqlOverride);

                // MMLIVE-819/821: a single multi-store main table with grouping is two summary
                // grains (store-level default OR one row per group). Mirror the primary-grid
                // logic: the surfaced table then holds only the matching grain.
                bool isMi9 = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9;

                // In grouping mode the rows keep the order the SQL returned and get no C# sort.
                // Option 1 shows them per store, and option 0 rolls them up per group. Any other
                // index leaves StoreChangeSummaries null.
                if (databaseService.UseStoreGrouping && (databaseService.UseMySqlImportManager || databaseService.UseSingleMainTable || isMi9))
                {
                    if (SummaryOptionIndex == 1)
                    {
                        StoreChangeSummaries = new ObservableCollection<StoreChangeSummary>(storeChangeSummaries);
                    }
                    else if (SummaryOptionIndex == 0)
                    {
                        StoreChangeSummaries = new ObservableCollection<StoreChangeSummary>(RollupSummariesByGroup(storeChangeSummaries));
                    }
                }
                else
                {
                    // Without grouping, rows are sorted with NumericStringComparer whatever
                    // SummaryOptionIndex is. This happens in C# because each unit was queried
                    // separately.
                    StoreChangeSummaries = new ObservableCollection<StoreChangeSummary>(storeChangeSummaries
                        .OrderBy(x => x.StoreNumber, AlveTro.Helper.NumericStringComparer.Instance)
                   .ToList());
                }

            }
            catch (Exception ex)
            {
                // Errors are only logged and are not shown to the user. The finally block still
                // hides the splash and raises the notification.
                logger.LogError(ex, ex.Message);
            }
            finally
            {
                // update UI and hide splash
                DispatcherService.Invoke(() =>
                {
                    // Runs through DispatcherService so the splash hide and the
                    // StoreChangeSummaries notification reach the UI thread after the awaited
                    // work.
                    HideSplashScreen();
                    RaisePropertyChanged(nameof(StoreChangeSummaries));
                });
            }
        }

        /// <summary>
        /// Describes which store (or group) a summary row represents, from a main table name.
        /// Returns a human-readable <c>storeLabel</c> and the bare <c>storeNumber</c> token
        /// (<see cref="Common.Constants.SingleMainTablePolicy"/>).
        /// </summary>
        private static (string storeLabel, string storeNumber) DescribeMainTable(string mainTableName)
        {
            // The single main table covers every store, so it is labelled "All Stores" with the
            // token "ALL".
            if (Common.Constants.SingleMainTablePolicy.IsSingleMainTable(mainTableName))
            {
                return ("All Stores", "ALL");
            }

            // Only the first two underscore-separated parts are read. For example, "StoreGroup_12"
            // gives ("Group 12", "12"). Any other prefix, such as "X_7", gives ("Store 7", "7"),
            // and "A_B_C" takes "B" as the number.
            if (mainTableName.Contains('_'))
            {
                var parts = mainTableName.Split('_');
                var storeNumber = parts[1];
                var storeLabel = parts[0] == "StoreGroup" ? $"Group {storeNumber}" : $"Store {storeNumber}";
                return (storeLabel, storeNumber);
            }

            // A name with no underscore that is not the single main table falls back to the label
            // "mainTable" with the token "ALL".
            return ("mainTable", "ALL");
        }

        /// <summary>
        /// Computes the store change summaries for the current selection and returns them.
        /// </summary>
        private async Task<List<StoreChangeSummary>> ComputeStoreChangeSummariesAsync(Dictionary<string, List<string>> selectionFiltersDictionary, bool reportProgress, string whereSqlOverride = null)
        {
            // A null result from the service becomes an empty list, so no selected tables gives an
            // empty summary with no queries run.
            List<string> mainTablesInSelection = await databaseService.GetMainTablesToSummarize(selectionFiltersDictionary) ?? new List<string>();

            // Mi9: the store filter is applied through branch codes, not the main-table WHERE clause.
            List<string> mi9StoreNumbers = null;
            // The Mi9 store filter is taken out of the dictionary so WhereMainTableSQL leaves it
            // out of the WHERE text. It is applied later by rewriting the branch-code join or
            // group predicate of the generated SQL.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9 &&
                selectionFiltersDictionary.Keys.Contains("StoreNumber", StringComparer.OrdinalIgnoreCase))
            {
                mi9StoreNumbers = selectionFiltersDictionary["StoreNumber"];
                selectionFiltersDictionary.Remove("StoreNumber");
            }

            var storeChangeSummaries = new List<StoreChangeSummary>();

            // MMLIVE-821: in single-main-table + grouping mode, each main table is both a
            // store-level and a store-group-level (aggregate) grain, so it contributes one
            // summary entry per group. SummaryOptionIndex picks the grain to surface.
            var summaryUnits = new List<(string mainTableName, string storeLabel, string storeNumber)>();
            // Keyed on the table plus the store or group, so a table listed twice or a repeated
            // group name yields only one unit and one query.
            var seenUnits = new HashSet<(string mainTable, string store)>();
            foreach (string currentMainTableName in mainTablesInSelection)
            {
                var (currentTableStoreLabel, currentStoreNumber) = DescribeMainTable(currentMainTableName);

                // The single main table under grouping is split into one unit per group name. The
                // group name becomes the unit's storeNumber, which is later bound as @GroupName.
                // The group names are fetched again for each such table.
                if (Common.Constants.SingleMainTablePolicy.IsSingleMainTable(currentMainTableName) && databaseService.UseStoreGrouping)
                {
                    var groupNames = await GetStoreGroupNamesAsync();
                    foreach (var groupName in groupNames)
                    {
                        if (seenUnits.Add((currentMainTableName, groupName)))
                        {
                            summaryUnits.Add((currentMainTableName, $"Group {groupName}", groupName));
                        }
                    }
                }
                else
                {
                    // Every other table gives exactly one unit, using the label and token from
                    // DescribeMainTable.
                    if (seenUnits.Add((currentMainTableName, currentStoreNumber)))
                    {
                        summaryUnits.Add((currentMainTableName, currentTableStoreLabel, currentStoreNumber));
                    }
                }
            }

            // The index is 1-based for display. With three units the splash reads "[1 of 3]", then
            // "[2 of 3]", then "[3 of 3]", and the progress value goes from 1/3 up to 3/3.
            int index = 0;
            foreach (var unit in summaryUnits)
            {
                var (currentMainTableName, storeLabel, storeNumber) = (unit.mainTableName, unit.storeLabel, unit.storeNumber);
                index++;
                int totalCount = summaryUnits.Count;

                if (reportProgress)
                {
                    // update splash progress
                    SetSplashScreenProgress((double)index, (double)totalCount);
                    SetSplashScreenState($"Summarizing Results for {storeLabel}.  [{index} of {totalCount}]");
                }

                var query = new System.Text.StringBuilder();

                string sqlCommandText;
                // whereSqlOverride is used only by the generic branch below. The
                // MySQL-import-manager and Mi9 branches always build their WHERE text from the
                // filters dictionary.
                if (databaseService.UseStoreGrouping && databaseService.UseMySqlImportManager)
                {
                    var groupWhere = selectionService.WhereMainTableSQL(selectionFiltersDictionary, "");
                    query.Append(MeltaNex.ChangeSummarySelectMySqlSingleCompassINTableExpandedSQL(
                        currentMainTableName, groupWhere, Common.Constants.SingleMainTablePolicy.IsSingleMainTable(currentMainTableName)));
                }
                else if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
                {
                    const string tableAlias = "mm";

                    string whereSql = selectionService.WhereMainTableSQL(selectionFiltersDictionary, tableAlias);
                    // Strips the duplicated alias that WhereMainTableSQL produces when given "mm",
                    // e.g. "[mm].[mm.Cost]" becomes "[mm].[Cost]".
                    whereSql = whereSql.Replace($"[{tableAlias}].[{tableAlias}.", $"[{tableAlias}].[");

                    // Since filterByGroupName is the single-table-and-grouping case,
                    // storeLevelGrain below reduces to "grouping is off" for every table kind.
                    // Single with grouping gives false, single without gives true, per-store with
                    // grouping gives false, and per-store without gives true.
                    bool filterByGroupName = Common.Constants.SingleMainTablePolicy.IsSingleMainTable(currentMainTableName) && databaseService.UseStoreGrouping;
                    // storeLevelGrain is true for a single main table without grouping and whenever
                    // grouping is off; per-store tables under grouping use the group path of the generated SQL.
                    bool storeLevelGrain = (Common.Constants.SingleMainTablePolicy.IsSingleMainTable(currentMainTableName) && !filterByGroupName) || !databaseService.UseStoreGrouping;

                    if (filterByGroupName)
                    {
                        // The grain scope goes first and the user filter is wrapped in
                        // parentheses. For example, the filter "A OR B" becomes "grain AND (A OR
                        // B)", so the OR cannot widen the grain restriction.
                        string grainWhere = Common.Constants.SingleMainTablePolicy.GrainScopeSql(true, $"{tableAlias}.");
                        whereSql = string.IsNullOrWhiteSpace(whereSql)
                            ? grainWhere
                            : $"{grainWhere} AND ({whereSql})";
                    }

                    sqlCommandText = AlveTro.DataImport.Services.Mi9.Mi9DataService.GetStoreSummarySql(
                        currentMainTableName,
                        whereSql,
                        storeLevelGrain);

                    // The branch filter is added by text replacement, so it takes effect only
                    // where the generated SQL contains exactly that join or WHERE text. It narrows
                    // the store-level join or the group-level WHERE to the listed branch codes.
                    if (mi9StoreNumbers?.Count > 0)
                    {
                        var branchPredicate = storeLevelGrain
                            ? $"ON g.BranchCode = mi9.StoreNumber AND g.BranchCode IN ({Mi9BranchCodeCSVString(mi9StoreNumbers)})"
                            : $"WHERE g.GroupName = @GroupName AND g.BranchCode IN ({Mi9BranchCodeCSVString(mi9StoreNumbers)})";

                        sqlCommandText = storeLevelGrain
                            ? sqlCommandText.Replace("ON g.BranchCode = mi9.StoreNumber", branchPredicate)
                            : sqlCommandText.Replace("WHERE g.GroupName = @GroupName", branchPredicate);
                    }

                    query.Append(sqlCommandText);
                }
                else
                {
                    // Generic path: only rows with a nonzero FuturePrice are counted, grouped by
                    // StoreNumber. With no filter the tail is "WHERE FuturePrice <> 0 GROUP BY
                    // StoreNumber". With a filter it becomes "WHERE <filter> AND FuturePrice <> 0
                    // GROUP BY StoreNumber".
                    query.Append(MeltaNex.ChangeSummarySelectSQL(currentMainTableName));
                    string whereClause = whereSqlOverride ?? selectionService.WhereMainTableSQL(selectionFiltersDictionary, "");

                    if (whereClause.Length > 0)
                    {
                        query.Append($"WHERE {whereClause} AND FuturePrice <> 0");
                    }
                    else
                    {
                        query.Append("WHERE FuturePrice <> 0");
                    }
                    query.AppendLine(" GROUP BY StoreNumber ");
                }

                // Rebuilt from the builder for every path, so the Mi9 text appended above is what
                // is executed.
                sqlCommandText = query.ToString();

                if (databaseService.UseStoreGrouping && databaseService.UseMySqlImportManager)
                {
                    // For grouping units the storeNumber holds the group name, which is why it is
                    // bound as @GroupName.
                    List<StoreChangeSummary> summaries = await databaseService.QueryAsync<StoreChangeSummary>(sqlCommandText, new { GroupName = storeNumber }) ?? new List<StoreChangeSummary>();

                    // When a group has no changes, each non-excluded, undeleted store in the group
                    // is still listed as an empty row carrying its group name. This keeps the
                    // group's stores visible.
                    if (summaries.Count == 0)
                    {
                        var storeManagerInfoTable = databaseService.UseStoreManagerInfo
                            ? "StoreManagerInfo"
                            : "MySqlStoreManagerInfo";

                        // The ORDER BY sorts by the leading number, then by the leading letter,
                        // then by the number after that letter. For example, "10", "2", "B1" and
                        // "A3" come out as 2, 10, A3, B1, because letter-led codes get the key
                        // 2147483647 in the first CASE.
                        var sql = @$"
SELECT VendorStoreNumber as StoreNumber
	FROM [{storeManagerInfoTable}] m
	INNER JOIN StoreGroups g on g.id = m.StoreGroupID
	WHERE g.GroupName = @GroupName and Excluded = 0 AND DeleteDate IS NULL
	ORDER BY
    CASE
        WHEN VendorStoreNumber LIKE '[0-9]%'
        THEN CAST(
            SUBSTRING(VendorStoreNumber, 1,
                PATINDEX('%[^0-9]%', VendorStoreNumber + 'A') - 1
            ) AS INT
        )
        ELSE 2147483647
    END,
    CASE
        WHEN VendorStoreNumber LIKE '[A-Z]%'
        THEN LEFT(VendorStoreNumber, 1)
        ELSE 'Z'
    END,
    CASE
        WHEN VendorStoreNumber LIKE '[A-Z][0-9]%'
        THEN CAST(
            SUBSTRING(VendorStoreNumber, 2,
                PATINDEX('%[^0-9]%', SUBSTRING(VendorStoreNumber, 2, LEN(VendorStoreNumber)) + 'A') - 1
            ) AS INT
        )
        ELSE 0
    END,
    StoreNumber;";

                        var storeNumbers = await databaseService.QueryAsync<string>(sql, new { GroupName = storeNumber }) ?? new List<string>();

                        if (storeNumbers.Count > 0)
                        {
                            foreach (var vendorStoreNumber in storeNumbers)
                            {
                                var item = new StoreChangeSummary
                                {
                                    StoreNumber = vendorStoreNumber,
                                    GroupName = storeNumber
                                };

                                storeChangeSummaries.Add(item);
                            }
                        }
                    }
                    else
                    {
                        storeChangeSummaries.AddRange(summaries);
                    }
                }
                else if (databaseService.UseStoreGrouping && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
                {

                    // Collapses the duplicated alias that can remain around FuturePrice in the Mi9
                    // text, in both its bracketed and dotted forms.
                    if (sqlCommandText.Contains("[mm].[mm.FuturePrice]"))
                    {
                        sqlCommandText = sqlCommandText.Replace("[mm].[mm.FuturePrice]", "[mm].[FuturePrice]");
                    }

                    if (sqlCommandText.Contains("mm.mm.FuturePrice"))
                    {
                        sqlCommandText = sqlCommandText.Replace("mm.mm.FuturePrice", "mm.FuturePrice");
                    }

                    var summaries = await databaseService.QueryAsync<StoreChangeSummary>(
                        sqlCommandText,
                        new
                        {
                            GroupName = storeNumber
                        });

                    // An empty result, as opposed to null, produces placeholder rows. A null
                    // result adds nothing for this unit.
                    if (summaries != null && summaries.Count == 0)
                    {
                        if (mi9StoreNumbers?.Count > 0)
                        {
                            var resolvedBranchCodes = Mi9BranchCodeList(mi9StoreNumbers);
                            // This lookup selects by branch code only, not by @GroupName. Each
                            // filtered branch comes back with its own group name, so the
                            // placeholder rows can be rolled up under the right group.
                            var namedRows = await databaseService.QueryAsync<(string StoreNumber, string GroupName)>(@"SELECT g.BranchCode, g.GroupName FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
        m.IgnoreRetailForGroupPrice
 FROM StoreManagerInfo m
 INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
 WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g WHERE g.BranchCode IN @BranchCodes ORDER BY CASE WHEN g.BranchCode LIKE '[0-9]%'
     THEN CAST(SUBSTRING(g.BranchCode, 1, PATINDEX('%[^0-9]%', g.BranchCode + 'A') - 1) AS INT)
     ELSE 2147483647 END,
CASE WHEN g.BranchCode LIKE '[A-Z]%' THEN LEFT(g.BranchCode, 1) ELSE 'Z' END,
CASE WHEN g.BranchCode LIKE '[A-Z][0-9]%'
     THEN CAST(SUBSTRING(g.BranchCode, 2, PATINDEX('%[^0-9]%', SUBSTRING(g.BranchCode, 2, LEN(g.BranchCode)) + 'A') - 1) AS INT)
     ELSE 0 END,
g.BranchCode", new { BranchCodes = resolvedBranchCodes }) ?? new List<(string StoreNumber, string GroupName)>();

                            // Null columns become empty strings. A row with an empty GroupName is
                            // later dropped by RollupSummariesByGroup.
                            foreach (var (storeNumberValue, groupNameValue) in namedRows.ToList())
                            {
                                var item = new StoreChangeSummary
                                {
                                    StoreNumber = storeNumberValue ?? string.Empty,
                                    GroupName = groupNameValue ?? string.Empty
                                };

                                storeChangeSummaries.Add(item);
                            }
                        }
                        else
                        {
                            // Without a store filter, every active branch of this unit's group is
                            // listed in the same numeric-then-letter order.
                            var storeNumbers = await databaseService.QueryAsync<string>(@"SELECT g.BranchCode FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
        m.IgnoreRetailForGroupPrice
 FROM StoreManagerInfo m
 INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
 WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g WHERE g.GroupName = @GroupName ORDER BY CASE WHEN g.BranchCode LIKE '[0-9]%'
     THEN CAST(SUBSTRING(g.BranchCode, 1, PATINDEX('%[^0-9]%', g.BranchCode + 'A') - 1) AS INT)
     ELSE 2147483647 END,
CASE WHEN g.BranchCode LIKE '[A-Z]%' THEN LEFT(g.BranchCode, 1) ELSE 'Z' END,
CASE WHEN g.BranchCode LIKE '[A-Z][0-9]%'
     THEN CAST(SUBSTRING(g.BranchCode, 2, PATINDEX('%[^0-9]%', SUBSTRING(g.BranchCode, 2, LEN(g.BranchCode)) + 'A') - 1) AS INT)
     ELSE 0 END,
g.BranchCode", new { GroupName = storeNumber }) ?? new List<string>();

                            if (storeNumbers.Count > 0)
                            {
                                foreach (var branchCode in storeNumbers)
                                {
                                    var item = new StoreChangeSummary
                                    {
                                        StoreNumber = branchCode,
                                        GroupName = storeNumber
                                    };

                                    storeChangeSummaries.Add(item);
                                }
                            }
                        }
                    }
                    else if (summaries != null)
                    {
                        // Rows whose StoreNumber already appears from an earlier unit are skipped,
                        // so the first row seen for a store wins. The placeholder paths above do
                        // not apply this check.
                        foreach (var storeChangeSummary in summaries)
                        {
                            if (!storeChangeSummaries.Any(x => x.StoreNumber == storeChangeSummary.StoreNumber))
                            {
                                storeChangeSummaries.Add(storeChangeSummary);
                            }
                        }
                    }
                }
                else
                {
                    // Only the first row is read. The unit's own token replaces the returned
                    // StoreNumber, so a single main table row shows "ALL". When no row comes back,
                    // an empty row still represents the store.
                    var summary = await databaseService.QueryFirstOrDefaultAsync<StoreChangeSummary>(sqlCommandText, null);

                    if (summary == null)
                    {
                        storeChangeSummaries.Add(new StoreChangeSummary { StoreNumber = storeNumber });
                    }
                    else
                    {
                        summary.StoreNumber = storeNumber;
                        storeChangeSummaries.Add(summary);
                    }
                }
            }
            return storeChangeSummaries;
        }

        /// <summary>
        /// MMLIVE-819: the group-level summary view folds the per-store rows up into one row
        /// per group: additive amounts sum and AvgChg is a straight average of the per-store
        /// averages.
        /// </summary>
        private static List<StoreChangeSummary> RollupSummariesByGroup(IEnumerable<StoreChangeSummary> stores)
        {
            // Rows with a blank GroupName are excluded, and StoreNumber is set to the group name
            // so the store column shows the group. AvgChg is not weighted by row counts. For
            // example, stores averaging 2 and 4 give 3 even if one has far more changes. Each
            // group has at least one row, so Average never sees an empty set.
            return stores
                .Where(s => !string.IsNullOrWhiteSpace(s.GroupName))
                .GroupBy(s => s.GroupName)
                .Select(g => new StoreChangeSummary
                {
                    GroupName = g.Key,
                    StoreNumber = g.Key,
                    Increases = g.Sum(s => s.Increases),
                    Decreases = g.Sum(s => s.Decreases),
                    AvgChg = g.Average(s => s.AvgChg),
                    H1 = g.Sum(s => s.H1),
                    H2 = g.Sum(s => s.H2),
                    H3 = g.Sum(s => s.H3),
                    H4 = g.Sum(s => s.H4),
                    H5 = g.Sum(s => s.H5),
                    H6 = g.Sum(s => s.H6),
                    H7 = g.Sum(s => s.H7),
                    H8 = g.Sum(s => s.H8),
                    H9 = g.Sum(s => s.H9),
                    H10 = g.Sum(s => s.H10),
                    H11 = g.Sum(s => s.H11),
                    H12 = g.Sum(s => s.H12),
                    InvValue = g.Sum(s => s.InvValue)
                })
                .ToList();
        }
        #endregion

        #region ShowStoreGroupInSummary
        /// <summary>
        /// True under the same two settings that select the MySQL-import-manager path when
        /// computing summaries.
        /// </summary>
        public virtual bool ShowStoreGroupInSummary
        {
            get
            {
                return databaseService.UseMySqlImportManager && databaseService.UseStoreGrouping;
            }
        }
        #endregion
        #endregion

        #region Methods


        /// <summary>
        /// Keeps a set-like list of pending step types, created on first use.
        /// </summary>
        private void PostUpdateProcessingStep(PostUpdateProcessingAddRemoveEventArg postUpdateProcessingAddRemove)
        {
            if (PostUpdateProcessingSteps == null)
                PostUpdateProcessingSteps = new List<PostUpdateProcessingStepType>();

            // Adds are ignored if the type is already present. During a running cycle a
            // RebuildMainTables request only sets _rebuildNeededAfterProcessing and is not added
            // to the list.
            if (postUpdateProcessingAddRemove.AddRemove == PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add)
            {
                // MMLIVE-651: a rebuild request that arrives while a processing cycle is
                // already running is flagged instead of being queued.
                if (_isProcessingSteps
                    && postUpdateProcessingAddRemove.PostUpdateProcessingStepType == PostUpdateProcessingStepType.RebuildMainTables)
                {
                    _rebuildNeededAfterProcessing = true;
                    logger.LogInformation("RebuildMainTables deferred — processing cycle already in progress");
                }
                else if (!PostUpdateProcessingSteps.Contains(postUpdateProcessingAddRemove.PostUpdateProcessingStepType))
                    PostUpdateProcessingSteps.Add(postUpdateProcessingAddRemove.PostUpdateProcessingStepType);
            }
            else
            {
                // Because adds never create duplicates, one Remove clears the step. A remove does
                // not reset the deferred-rebuild flag.
                if (PostUpdateProcessingSteps.Contains(postUpdateProcessingAddRemove.PostUpdateProcessingStepType))
                    PostUpdateProcessingSteps.Remove(postUpdateProcessingAddRemove.PostUpdateProcessingStepType);
            }

        }

        /// <summary>
        /// Returns true only when the user answers Yes to both prompts. A No at either step returns
        /// false.
        /// </summary>
        private bool ProceedAfterDatabaseBackupWarning()
        {
            var message =
            $"Database {connectionStringProvider.ActiveServerName} MUST be upgraded to support the\n" +
            $"latest version of AlveTro!\n\n" +
            $"Make sure you have a CURRENT Database Backup Before proceeding.\n\n" +
            $"If you need assistance backing up your database, please contact support.\n\n" +
            $"Would you like to PROCEED with the Database Upgrade?";

            if (MessageBoxService.ShowMessage(
                message,
                "Backup Verification",
                MessageButton.YesNo,
                MessageIcon.Warning) == MessageResult.Yes)
            {
                // One more check
                message =
                $"Are you SURE you have a CURRENT backup of\n" +
                $"AlveTro Database [{connectionStringProvider.ActiveServerName}]\n" +
                $"and that you would like to continue upgrading this database?";

                // The second prompt repeats the server name so the user confirms which database is
                // about to be upgraded.
                if (MessageBoxService.ShowMessage(
                        message,
                        "Backup Verification",
                        MessageButton.YesNo,
                        MessageIcon.Question) == MessageResult.Yes)
                {

                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
