using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Dapper.FastCrud;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using System.Text;
using AlveTro.Common.Enums;
using AlveTro.Database.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Data;
using AlveTro.Database;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Views;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AlveTro.Common.Constants;
using System.Text.Json;
using AlveTro.Common.Models;
using Newtonsoft.Json;
using AlveTro.Common.Models.DapperModels;
namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Applies all active SKU exceptions in one batch: each exception is resolved to its
        /// (table, grain, SKU) write targets, duplicate targets are deduped by rule ID, and one
        /// SQL script runs per formula family. Falls back to per-rule blocks if the batch fails.
        /// </summary>
        private async Task<int> ExecuteSkuExceptionsBatchAsync(List<SkuLevelException> activeExceptions, List<StrategyProcessingStepResult> strategyProcessingStepResults, MessageRotator messageRotator)
        {
            // This result is added to the step list only when the whole batch succeeds. The
            // fallback adds its own per-block results instead.
            StrategyProcessingStepResult batchResult = new StrategyProcessingStepResult("Sku Level Ex", "Batch", 1, 1, false);

            // Parse every exception into a (table, sku) update, carrying its rule ID.
            var parsedRows = new List<(int Id, SkuExceptionBatchRow Row, string StoreKey, Dictionary<string, List<string>> Filter, string StoreNumber)>();
            foreach (var sx in activeExceptions)
            {
                var row = ParseExceptionForBatch(sx);
                if (row == null) continue;
                var filter = GetStoreNumbersSearchDictionary(sx.RuleText);
                parsedRows.Add((sx.ID, row, BuildStoreFilterKey(filter), filter, sx.StoreNumber));
            }

            // Only rows that ParseExceptionForBatch returned as null are counted here.
            int skippedParse = activeExceptions.Count - parsedRows.Count;
            if (skippedParse > 0)
                logger.LogInformation("SKU exceptions: {Skipped} skipped (no action level)", skippedParse);

            if (parsedRows.Count == 0) return 0;

            // Resolve which tables each target store's filter reaches — once per DISTINCT store
            // combination (rows with the same stores share a resolution), not per rule.
            var targetsByStoreKey = new Dictionary<string, List<(string Table, string Grain)>>();
            // This stays null unless some single main table is reached without a grain key in its
            // filter.
            List<string> activeGrainKeys = null;   // fetched lazily, only if a bucket-only store is hit
            bool scopeByGroup = databaseService.UseStoreGrouping;

            foreach (var storeKey in parsedRows.Select(r => r.StoreKey).Distinct())
            {
                // Rows with the same StoreKey are treated as having equivalent filters, so the
                // first row's filter stands for all of them.
                var storeFilter = parsedRows.First(r => r.StoreKey == storeKey).Filter;
                // The call gets a copy, so each row's own Filter is never passed to it. The copy
                // is what is later read for grain keys.
                var filterCopy = storeFilter.ToDictionary(kvp => kvp.Key, kvp => new List<string>(kvp.Value));
                var tables = await databaseService.GetMainTablesToSearchAsync(filterCopy);

                // The "ALL" key is excluded from the fallback. An empty result for it stays empty.
                if (tables.Count == 0 && storeKey != "ALL")
                {
                    // No table resolved: fall back to all tables only when none of the rules for
                    // this store filter carries a store number of its own.
                    if (parsedRows.Where(r => r.StoreKey == storeKey).All(r => r.StoreNumber == "~"))
                    {
                        logger.LogWarning(
                            "SKU exceptions: store filter '{StoreKey}' resolved to 0 tables — " +
                            "DB StoreNumber is ALL, falling back to all tables (stale RuleText store numbers)",
                            storeKey);
                        // An empty filter carries no grain key, so any single main table it
                        // reaches expands over every active grain key.
                        filterCopy = new Dictionary<string, List<string>>();
                        tables = await databaseService.GetMainTablesToSearchAsync(filterCopy);
                    }
                }

                var targets = new List<(string Table, string Grain)>();
                foreach (var t in tables)
                {
                    // Tables other than the single main table get one target with an empty grain.
                    // Their joins are never scoped.
                    if (!SingleMainTablePolicy.IsSingleMainTable(t))
                    {
                        targets.Add((t, string.Empty));
                        continue;
                    }
                    var grainKeyName = scopeByGroup ? "StoreGroup" : "StoreNumber";
                    if (!filterCopy.TryGetValue(grainKeyName, out var grainKeys))
                    {
                        // This is fetched at most once per call and shared by every store key that
                        // lacks a grain key.
                        if (activeGrainKeys == null)
                            activeGrainKeys = await databaseService
                                .GetSingleTableActiveGrainKeysAsync();
                        grainKeys = activeGrainKeys;
                    }
                    foreach (var gk in grainKeys)
                        targets.Add((t, gk));
                }
                targetsByStoreKey[storeKey] = targets;
            }

            // Expand each row across its reached (table, grain) targets; one write target
            // (table, grain, sku) may collect several candidate rules.
            var writeTargets = new Dictionary<(string Table, string Grain, string Sku), List<(int Id, SkuExceptionBatchRow Row)>>();
            foreach (var pr in parsedRows)
            {
                // Rows whose store filter reached no tables are dropped here without logging, and
                // they are not part of skippedParse.
                if (!targetsByStoreKey.TryGetValue(pr.StoreKey, out var targets) || targets.Count == 0) continue;
                foreach (var tg in targets)
                {
                    var t = tg.Table;
                    var g = tg.Grain;
                    var key = (t, g, pr.Row.Sku);
                    if (!writeTargets.TryGetValue(key, out var list))
                    {
                        list = new List<(int Id, SkuExceptionBatchRow Row)>();
                        writeTargets[key] = list;
                    }
                    list.Add((pr.Id, pr.Row));
                }
            }

            // Each write target receives exactly ONE formula: the rule with the highest ID wins.
            // Every other candidate whose row differs from the winner is counted as a conflict
            // with the loser's and winner's IDs; identical rows are not conflicts.
            var winners = new Dictionary<(string Table, string Grain, string Sku), SkuExceptionBatchRow>();
            var conflictLog = new Dictionary<(int LoserId, int WinnerId, string Sku), int>();
            foreach (var wt in writeTargets)
            {
                // Candidates are ordered by rule ID, highest first, so the newest rule wins. For
                // example, rules 5, 9 and 12 on one target: 12 is applied, and 5 and 9 are logged
                // as conflicts only if their rows differ from rule 12's row.
                var survivors = wt.Value.OrderByDescending(c => c.Id).ToList();
                var winner = survivors[0];
                winners[wt.Key] = winner.Row;
                for (int i = 1; i < survivors.Count; i++)
                {
                    var loser = survivors[i];
                    if (loser.Row.Equals(winner.Row)) continue;   // identical rows — not a conflict
                    var pair = (loser.Id, winner.Id, wt.Key.Sku);
                    // The count is per (loser, winner, SKU). If the same pair collides on 3 tables
                    // or grains, that is one entry with value 3, not three entries.
                    conflictLog[pair] = conflictLog.TryGetValue(pair, out var c) ? c + 1 : 1;
                }
            }

            // Group the deduped winners by shared formula (identical formula → one scoped UPDATE).
            var combos = winners
                .GroupBy(w => (w.Value.ActionType, w.Value.RoundingScheme, w.Value.AddSubtractRaw, w.Value.PlusMinusSql, w.Value.MarginCostBasis))
                .ToList();

            // Per-table join clause: only the single main table is scoped by the grain key
            // (store group or store number); every other table joins on table and SKU alone.
            var scopeJoinByTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in winners.Keys.Select(k => k.Table).Distinct())
            {
                // e.Scope holds the Grain value written to #SkuExBatch. Under store grouping, a
                // null StoreGroup matches an empty scope through ISNULL.
                scopeJoinByTable[t] = !SingleMainTablePolicy.IsSingleMainTable(t)
                    ? string.Empty
                    : scopeByGroup
                        ? " AND " + SingleMainTablePolicy.GrainScopeSql(true, "[" + t + "].") + " AND ISNULL([" + t + "].StoreGroup,'') = e.Scope"
                        : " AND [" + t + "].StoreNumber = e.Scope";
            }

            // This holds the number of distinct conflicting pairs, not the total number of
            // collisions.
            _skuExceptionConflictsNotApplied = conflictLog.Count;
            int totalCombos = combos.Count;
            logger.LogInformation(
                "SKU exceptions: {Winners} deduped (table,SKU) targets → {Families} families; {Conflicts} conflicting duplicate(s) not applied",
                winners.Count, totalCombos, conflictLog.Count);

            int comboIndex = 0;
            try
            {
                // One SQL script per formula family; cancellation is checked between families.
                foreach (var combo in combos)
                {
                    comboIndex++;
                    string actionType = combo.Key.ActionType;
                    string roundingScheme = combo.Key.RoundingScheme;
                    string plusMinusSql = combo.Key.PlusMinusSql;
                    string addSubtractRaw = combo.Key.AddSubtractRaw;
                    MarginCostBasis marginCostBasis = combo.Key.MarginCostBasis;

                    // Apply each distinct (table,scope,sku,numericvalue) once; rows stay per table.
                    var familyRows = combo.Select(w => (w.Key.Table, w.Key.Grain, w.Key.Sku, w.Value.NumericValue)).ToList();
                    var familyTables = familyRows.Select(r => r.Table).Distinct().ToList();

                    // The singular label is used only for exactly one row. Larger counts get
                    // thousands separators.
                    string sizeLabel = familyRows.Count == 1
                        ? "1 SKU"
                        : $"{familyRows.Count:N0} SKUs";

                    // Progress: formula index, strategy with rounding scheme, and SKU count.
                    string multiplier = roundingScheme.Equals("NONE", StringComparison.OrdinalIgnoreCase)
                        ? string.Empty
                        : $" + {roundingScheme}";
                    // Setting Messages replaces the rotator's lines. ForceUpdate shows them at
                    // once instead of waiting for the next rotation.
                    messageRotator.Messages = new[]
                    {
                        $"SKU Exceptions: formula {comboIndex} of {totalCombos}",
                        $"{actionType}{multiplier} — {sizeLabel}"
                    };
                    messageRotator.ForceUpdate();

                    // One script covers every table the family resolves to.
                    string sql = BuildFamilyExceptionSql(
                        familyRows, familyTables, scopeJoinByTable,
                        actionType, roundingScheme, plusMinusSql, addSubtractRaw, marginCostBasis);
                    // Each family runs as its own script. If one fails, earlier families have
                    // already run before the fallback starts.
                    await databaseService.ExecuteAsync(sql, null, null, 600);

                    logger.LogInformation(
                        "SKU exceptions family {Index}/{Total}: {Action}+{Scheme} — {Count} (table,scope,SKU) across {TableCount} table(s)",
                        comboIndex, totalCombos, actionType, roundingScheme, familyRows.Count, familyTables.Count);

                    // Cancellation is checked only after a family's script has run, so families
                    // already executed stay applied.
                    if (IsCancellationRequestedSafe) throw new TaskCanceledException();
                }

                // Conflicts are logged only after every family has succeeded.
                await LogConflictingSkuExceptionsAsync(conflictLog);

                // Count, per distinct table, the deduped SKUs whose future price now differs from
                // the current price.
                int distinctSkuRuleCount = 0;
                int futurePricecnt = 0;
                {
                    foreach (var tg in winners.Keys.GroupBy(k => k.Table))
                    {
                        var tSkus = tg.Select(k => k.Sku).Distinct().ToList();
                        if (tSkus.Count == 0) continue;
                        // Quotes in each SKU are doubled. The IN list grows with the number of
                        // distinct SKUs in the table.
                        string inList = string.Join(",", tSkus.Select(s => "N'" + s.Replace("'", "''") + "'"));
                        // This counts rows, not SKUs. A SKU present under several store grains in
                        // one table is counted once per row. Rows whose future price is null or
                        // zero are excluded.
                        string cnt = $"SELECT COUNT(*) FROM [{tg.Key}] WHERE SKU IN ({inList}) AND (ISNULL(CurrentPrice,0) <> ISNULL(FuturePrice,0)) AND (ISNULL(FuturePrice,0) > 0)";
                        futurePricecnt += await databaseService.QueryFirstOrDefaultAsync<int>(cnt, null, 600);
                    }
                }
                // A SKU reached in two tables or grains counts once here.
                distinctSkuRuleCount = winners.Keys.Select(k => k.Sku).Distinct().Count();

                batchResult.SkusAffected = distinctSkuRuleCount;   // distinct SKUs the surviving rules reached
                batchResult.RecordWithFPChangeFromCP = futurePricecnt;
                strategyProcessingStepResults.Add(batchResult);

                // Record the distinct SKU count for the grand total.
                strategyCounts["SkuExceptions-Batch"] = distinctSkuRuleCount;
                return distinctSkuRuleCount;
            }
            catch (TaskCanceledException)
            {
                // Cancellation is rethrown as is and never triggers the per-block fallback.
                throw;
            }
            catch (Exception ex)
            {
                // Per-block fallback: run each group of rules with the same rule text through the
                // single-block path.
                logger.LogError(ex, "SKU exceptions batch SQL failed — falling back to per-block mode");

                // The fallback works from every active exception, including those that failed to
                // parse and those that lost a conflict. Any families that ran before the failure
                // are processed again.
                var groupedByRuleText = activeExceptions.GroupBy(x => x.RuleText).ToList();
                int groupIndex = 0;
                foreach (var ruleGroup in groupedByRuleText)
                {
                    groupIndex++;
                    // The first exception of each rule-text group supplies the ID, description and
                    // rule used for the whole group.
                    var representative = ruleGroup.First();
                    var skus = ruleGroup.Select(x => x.Sku).Distinct().ToList();

                    var skuObject = AlveTro.Extensions.DI.Get<SkuLevelExceptionViewModel>();
                    skuObject.Initialize(representative.ID, representative.Sku, representative.Description, representative.RuleText, null, priceLevelListService.GetFuturePriceSetToLevelList());

                    // The returned total sums every "Sku Level Ex" result in the list, including
                    // any that were already in it before this call.
                    await ExecuteSingleSkuExceptionBlockAsync(skuObject, skus, groupIndex, groupedByRuleText.Count, strategyProcessingStepResults, messageRotator);
                }

                // Sum the SKUs affected by the per-block steps.
                return strategyProcessingStepResults
                    .Where(r => r.StepType == "Sku Level Ex")
                    .Sum(r => r.SkusAffected);
            }
        }


        private static string BuildFamilyExceptionSql(
            List<(string Table, string Grain, string Sku, decimal NumericValue)> familyRows,
            List<string> familyTables,
            IReadOnlyDictionary<string, string> scopeJoinByTable,
            string actionType, string roundingScheme, string plusMinusSql,
            string addSubtractRaw = "", MarginCostBasis marginCostBasis = default)
        {
            var sb = new StringBuilder();

            // Batch scaffolding: (table, scope, sku) + typed per-row value; the SKUs are joined
            // ON (TableName, SKU).
            sb.AppendLine("IF OBJECT_ID('tempdb..#SkuExBatch') IS NOT NULL DROP TABLE #SkuExBatch");
            // SKU is limited to 25 characters and NumericValue to decimal(10,4). A value beyond
            // these makes SQL Server raise an error, which sends the batch into the fallback.
            sb.AppendLine("CREATE TABLE #SkuExBatch (TableName nvarchar(128) COLLATE DATABASE_DEFAULT NOT NULL, Scope nvarchar(100) COLLATE DATABASE_DEFAULT NOT NULL, SKU nvarchar(25) COLLATE DATABASE_DEFAULT NOT NULL, NumericValue decimal(10,4) NOT NULL)");
            sb.AppendLine();

            // Batched INSERTs of up to 1000 rows each, with quotes escaped in every literal.
            for (var i = 0; i < familyRows.Count; i += 1000)
            {
                // A VALUES list in SQL Server takes at most 1000 row constructors, so rows are
                // split into chunks. For example, 2500 rows become INSERTs of 1000, 1000 and 500.
                sb.Append("INSERT INTO #SkuExBatch (TableName, Scope, SKU, NumericValue) VALUES ");
                var first = true;
                foreach (var r in familyRows.Skip(i).Take(1000))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    var tn = r.Table.Replace("'", "''");
                    var sv = r.Grain.Replace("'", "''");
                    var sk = r.Sku.Replace("'", "''");
                    // The invariant culture keeps a dot as the decimal separator in the SQL
                    // literal, whatever the UI culture is.
                    sb.Append($"(N'{tn}',N'{sv}','{sk}',{r.NumericValue.ToString(CultureInfo.InvariantCulture)})");
                }
                sb.AppendLine();
            }
            sb.AppendLine();

            // Index on (TableName, SKU, Scope) for the per-table joins.
            sb.AppendLine("CREATE INDEX IX_SkuExBatch_TableSKU ON #SkuExBatch(TableName, SKU, Scope)");
            sb.AppendLine();

            // ROUNDING: resolve the formula's rounding scheme ONCE into a shared temp table,
            // used by every table's UPDATE in this script.
            bool hasRoundingScheme = !roundingScheme.Equals("NONE", StringComparison.OrdinalIgnoreCase);
            // Points-shaped formulas (ADDPOINTS/SUBPOINTS) do not use the shared rounding table.
            bool isPointsShape = addSubtractRaw.Length >= 7 &&
                                 (addSubtractRaw.Substring(0, 7) == "ADDPOIN" || addSubtractRaw.Substring(0, 7) == "SUBPOIN");
            bool useRoundingCte = hasRoundingScheme && !isPointsShape;
            string extractedRoundingSubquery = null;
            if (useRoundingCte)
            {
                string schemeNameSql = roundingScheme.Replace("'", "''");
                sb.AppendLine("IF OBJECT_ID('tempdb..#Rounding') IS NOT NULL DROP TABLE #Rounding");
                // The scheme name is trimmed on both sides before comparing. If no scheme matches,
                // #Rounding is empty and the left join yields nulls.
                sb.AppendLine($"SELECT rsd.LevelIndex, rsd.FromAmount, rsd.ToAmount, rsd.SetAmount, rs.UpperLimit\r\nINTO #Rounding\r\nFROM RoundingSchemeDetail rsd\r\nJOIN RoundingScheme rs ON rs.ID = rsd.RoundingScheme_ID\r\nWHERE LTRIM(RTRIM(rs.SchemeName)) = LTRIM(RTRIM('{schemeNameSql}'))");
                sb.AppendLine("CREATE INDEX IX_Rounding_Range ON #Rounding(FromAmount, ToAmount)");
                sb.AppendLine();
                // This stays null when rounding is not used, and the update builder receives null
                // in that case.
                extractedRoundingSubquery = "LEFT OUTER JOIN #Rounding AS r";
            }

            foreach (var table in familyTables)
            {
                // A table missing from the map gets no scope clause and joins on table and SKU
                // alone.
                string scopeJoin = scopeJoinByTable.TryGetValue(table, out var sj) ? sj : string.Empty;
                // The e.TableName filter keeps each table's UPDATE to its own batch rows.
                string joinPredicate = $"[{table}].SKU = e.SKU AND e.TableName = N'{table.Replace("'", "''")}'" + scopeJoin;

                string portableUpdate = BuildBatchUpdateSqlForCombo(
                    table, actionType, roundingScheme, plusMinusSql, addSubtractRaw,
                    joinPredicate, extractedRoundingSubquery, marginCostBasis);
                // A null update means this table gets no write in this family.
                if (portableUpdate != null)
                {
                    sb.AppendLine(portableUpdate);
                    sb.AppendLine();
                }
            }

            // Drop the shared rounding table when it was created.
            if (useRoundingCte)
                sb.AppendLine("IF OBJECT_ID('tempdb..#Rounding') IS NOT NULL DROP TABLE #Rounding");

            sb.AppendLine("IF OBJECT_ID('tempdb..#SkuExBatch') IS NOT NULL DROP TABLE #SkuExBatch");

            return sb.ToString();
        }
    }
}
