/*
 * Builds and runs the SKU-level exception phase of a pricing strategy.
 * ExecuteSingleSkuExceptionBlockAsync handles one block. It registers a step result, refreshes
 * progress text, and turns the exception into an action list and a filter dictionary (an optional
 * store filter read from the rule text, plus the block's SKUs). It then passes these through
 * ApplySkuExceptionAsync to ApplyFuturePriceActionsAsync, and only when executingStrategy is set
 * does it write detail rows to the strategy execution log. BuildBatchUpdateSqlForCombo is a
 * separate static generator of T-SQL UPDATE statements that join the main table to a #SkuExBatch
 * temp table, which the caller must already have created in the same session.
 * LogConflictingSkuExceptionsAsync records duplicate exceptions that lost to a higher Id.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Data.Migrations;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        private async Task LogConflictingSkuExceptionsAsync(
    Dictionary<(int FirstId, int ChosenId, string Sku), int> conflictLog)
        {
            // An empty log writes nothing: no detail row and no warning.
            if (conflictLog.Count == 0) return;

            // The two summary entries come first, and one entry per losing exception is appended
            // after them, so the count shown matches the number of "Not applied" lines.
            var skuDetail = new Dictionary<string, string>
            {
                ["Conflicting duplicate exceptions NOT applied"] = conflictLog.Count.ToString("N0"),
                ["Resolution"] = "When one (SKU, store) had multiple exceptions, the most-recently-added " +
                                 "(highest Id) was applied; each entry below was NOT applied."
            };
            // The running counter gives each entry a distinct key, because the dictionary indexer
            // would otherwise overwrite entries that share a key.
            int notApplied = 0;
            // Entries are sorted by SKU and then by newest winner first, so numbering is stable.
            // For example, key (12, 40, "A100") with value 3 becomes "SKU A100: exception Id 12
            // superseded by Id 40 (3 store table(s))".
            foreach (var c in conflictLog.OrderBy(c => c.Key.Sku).ThenByDescending(c => c.Key.ChosenId))
            {
                notApplied++;
                skuDetail[$"Not applied #{notApplied}"] =
                    $"SKU {c.Key.Sku}: exception Id {c.Key.FirstId} superseded by Id {c.Key.ChosenId} ({c.Value} store table(s))";
            }
            // The start, end and timestamp are all "now", so the row marks a single point-in-time
            // event rather than a timed step.
            await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
            {
                Timestamp = DateTime.Now,
                StrategyName = ActiveStrategy,
                StepName = "Sku Level Exceptions",
                StepType = "SKU Exception Phase",
                StepStartTime = DateTime.Now,
                StepEndTime = DateTime.Now,
                LoadedSuccessfully = true,
                Status = "Conflicting Duplicates Not Applied",
                AdditionalInfo = skuDetail
            });
            // The application log gets only the count; the per-SKU detail is in the strategy
            // detail row written above.
            logger.LogWarning("SKU exceptions: {Count} conflicting duplicate exception(s) were not applied (highest-Id winner kept). See strategy detail log.",
                conflictLog.Count);
        }
        /// <summary>
        /// Returns one UPDATE statement that joins the main table to #SkuExBatch (alias e), or null
        /// when the action type is not recognised. The action type is matched case-insensitively
        /// after upper-casing. A rounding scheme of "NONE" disables rounding. marginCostBasis is
        /// read only by MARGIN, and plusMinusSql, poinShift and addSubtractRaw are passed on to
        /// BuildAdjustUpdateSql for the adjust-style actions.
        /// </summary>
        internal static string? BuildBatchUpdateSqlForCombo(
string mainTableName,
string actionType,
string roundingScheme,
string plusMinusSql,
string addSubtractRaw = "",
string? batchJoinFilterOverride = null,
string? schemeJoinOverride = null,
MarginCostBasis marginCostBasis = MarginCostBasis.StoreCost)
        {
            // Doubling single quotes keeps the scheme name a valid T-SQL string literal inside the
            // rounding subquery; for example, O'Neil becomes O''Neil.
            string safeSchemeName = roundingScheme.Replace("'", "''");

            // poinShift stays null unless addSubtractRaw is "ADDPOIN" or "SUBPOIN" followed by an
            // integer. "SUBPOIN5" gives -5 and "ADDPOIN12" gives 12, while "ADDPOIN" alone or
            // "ADDPOINx" leaves it null because TryParse fails. The length check keeps
            // Substring(0, 7) from throwing.
            int? poinShift = null;
            if (!string.IsNullOrEmpty(addSubtractRaw) && addSubtractRaw.Length >= 7)
            {
                string prefix = addSubtractRaw.Substring(0, 7);
                if (prefix == "ADDPOIN" || prefix == "SUBPOIN")
                {
                    if (int.TryParse(addSubtractRaw.Substring(7), out int pts))
                        poinShift = prefix == "SUBPOIN" ? -pts : pts;
                }
            }

            // This is the SET fragment shared by every statement. It stamps the rule and lock icon
            // and appends "SkuExceptions|" to PSRuleHistory only when the history does not already
            // end with it. So 'Base|' becomes 'Base|SkuExceptions|', and rerunning leaves that
            // value unchanged.
            string psRuleSet =
                $"PSRule = 'SkuExceptions', " +
                $"[Lock] = '{LockIconForActionType(actionType)}', " +
                $"PSRuleHistory = CASE WHEN ISNULL([{mainTableName}].PSRuleHistory,'') LIKE '%SkuExceptions|' " +
                $"THEN ISNULL([{mainTableName}].PSRuleHistory,'') " +
                $"ELSE ISNULL([{mainTableName}].PSRuleHistory,'') + 'SkuExceptions|' END";

            // The comparison ignores case, so "none" also disables rounding; any other value is
            // treated as a scheme name.
            bool useRounding = !roundingScheme.Equals("NONE", StringComparison.OrdinalIgnoreCase);

            // The join text ends at "AS r" with no ON clause, and each rounding branch appends its
            // own band condition on FromAmount and ToAmount. Any override must likewise end with
            // an alias r and no ON.
            string schemeJoin = useRounding
                ? (schemeJoinOverride ?? $@"LEFT OUTER JOIN (
    SELECT rsd.LevelIndex, rsd.FromAmount, rsd.ToAmount, rsd.SetAmount, rs.UpperLimit
    FROM RoundingSchemeDetail rsd
    JOIN RoundingScheme rs ON rs.ID = rsd.RoundingScheme_ID
    WHERE LTRIM(RTRIM(rs.SchemeName)) = LTRIM(RTRIM('{safeSchemeName}'))
) AS r")
                : string.Empty;

            // By default each main-table row is tied to the batch row with the same SKU; an
            // override can replace that with other join conditions.
            string batchJoinFilter = batchJoinFilterOverride
                ?? $"[{mainTableName}].SKU = e.SKU";
            // Upper-casing once here lets both the sentinel check and the switch compare against
            // upper-case literals.
            string actionTypeUpper = actionType.ToUpperInvariant();
            // CURRENTPRICE and KEEPCURRENTPRICE with no add/subtract text are treated like
            // REMOVECHANGE. With an adjustment, they fall through to their own switch case
            // instead.
            bool isCurrentPriceSentinel =
                (actionTypeUpper == "CURRENTPRICE" || actionTypeUpper == "KEEPCURRENTPRICE")
                && string.IsNullOrEmpty(addSubtractRaw);
            if (actionTypeUpper == "REMOVECHANGE" || isCurrentPriceSentinel)
            {
                // FuturePrice is cleared to 0 and the variances are computed against CurrentPrice;
                // rounding is not applied on this path.
                return $@"UPDATE [{mainTableName}]
SET FuturePrice = 0,
    {psRuleSet},
    {RoundingSql.SetFuturePriceVariancesSQL($"ISNULL([{mainTableName}].CurrentPrice, 0)", mainTableName)}
FROM [{mainTableName}]
JOIN #SkuExBatch e ON {batchJoinFilter}";
            }
            switch (actionTypeUpper)
            {
                // Except for the default basis, each basis column has no fallback: a zero or NULL
                // cost makes the whole expression NULL.
                case "MARGIN":
                    {
                        // Default basis is the store cost, falling back to Cost then .01
                        // when StoreCost isn't populated.
                        string costBasisExpr = marginCostBasis switch
                        {
                            MarginCostBasis.Cost => $"NULLIF([{mainTableName}].Cost,0)",
                            MarginCostBasis.Cost2 => $"NULLIF([{mainTableName}].Cost2,0)",
                            MarginCostBasis.ReplacementCost => $"NULLIF([{mainTableName}].ReplacementCost,0)",
                            MarginCostBasis.AverageCost => $"NULLIF([{mainTableName}].AverageCost,0)",
                            MarginCostBasis.MfgCost => $"NULLIF([{mainTableName}].MfgCost,0)",
                            _ => $"COALESCE(NULLIF([{mainTableName}].StoreCost,0), [{mainTableName}].Cost, .01)"
                        };
                        // Price is cost divided by (1 - margin%), times TaxRate (1 when NULL),
                        // cast to two decimals. For example, cost 6.00 at NumericValue 40 gives 6
                        // / 0.6 = 10.00.
                        string baseMarginExpr =
                            $"CAST(({costBasisExpr} " +
                            $"/ (1 - (e.NumericValue * .01))) * ISNULL([{mainTableName}].TaxRate,1) AS decimal(18,2))";

                        // Without rounding, the computed margin price is stored as is and its
                        // variances are derived from the same expression.
                        if (!useRounding)
                        {
                            return $@"UPDATE [{mainTableName}]
SET FuturePrice = {baseMarginExpr},
    {psRuleSet},
    {RoundingSql.SetFuturePriceVariancesSQL(baseMarginExpr, mainTableName)}
FROM [{mainTableName}]
JOIN #SkuExBatch e ON {batchJoinFilter}";
                        }

                        // When a band's SetAmount reaches the scheme's positive UpperLimit, the
                        // margin price rounded to cents is kept; otherwise the band's SetAmount is
                        // used. If no band matches, the LEFT JOIN leaves r NULL and the result is
                        // 0. For example, 10.00 in the band 9.50–10.49 with SetAmount 9.99 and
                        // UpperLimit 100 gives 9.99.
                        string resultExpr =
                            $"CASE WHEN ISNULL(r.UpperLimit, 0) > 0 " +
                            $"AND ISNULL(r.SetAmount, 0) >= r.UpperLimit " +
                            $"THEN ROUND({baseMarginExpr}, 2) " +
                            $"ELSE ISNULL(r.SetAmount, 0) END";

                        // The ON condition is placed directly after schemeJoin and compares the
                        // cent-rounded price against the band's inclusive From/To range.
                        return $@"UPDATE [{mainTableName}]
SET FuturePrice = {resultExpr},
    {psRuleSet},
    {RoundingSql.SetFuturePriceVariancesSQL(resultExpr, mainTableName)}
FROM [{mainTableName}]
JOIN #SkuExBatch e ON {batchJoinFilter}
{schemeJoin}    ON ROUND({baseMarginExpr}, 2) >= r.FromAmount
   AND ROUND({baseMarginExpr}, 2) <= r.ToAmount";
                    }

                // SETPRICE stores the batch row's NumericValue, passing it through the same band
                // and upper-limit logic when rounding is on.
                case "SETPRICE":
                    {
                        if (!useRounding)
                        {
                            // Without rounding, the batch value becomes FuturePrice directly.
                            return $@"UPDATE [{mainTableName}]
SET FuturePrice = e.NumericValue,
    {psRuleSet},
    {RoundingSql.SetFuturePriceVariancesSQL("e.NumericValue", mainTableName)}
FROM [{mainTableName}]
JOIN #SkuExBatch e ON {batchJoinFilter}";
                        }

                        // This mirrors the MARGIN rule with the literal value as the base. For
                        // example, 4.37 in the band 4.00–4.49 with SetAmount 4.49 and UpperLimit 0
                        // gives 4.49.
                        string resultExpr =
                            $"CASE WHEN ISNULL(r.UpperLimit, 0) > 0 " +
                            $"AND ISNULL(r.SetAmount, 0) >= r.UpperLimit " +
                            $"THEN ROUND(e.NumericValue, 2) " +
                            $"ELSE ISNULL(r.SetAmount, 0) END";

                        return $@"UPDATE [{mainTableName}]
SET FuturePrice = {resultExpr},
    {psRuleSet},
    {RoundingSql.SetFuturePriceVariancesSQL(resultExpr, mainTableName)}
FROM [{mainTableName}]
JOIN #SkuExBatch e ON {batchJoinFilter}
{schemeJoin}    ON ROUND(e.NumericValue, 2) >= r.FromAmount
   AND ROUND(e.NumericValue, 2) <= r.ToAmount";
                    }

                // The adjust-style actions all delegate to BuildAdjustUpdateSql and differ only in
                // the base column expression; ISNULL makes a NULL column count as 0.
                case "RETAIL":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Retail, 0)", poinShift, addSubtractRaw);
                case "LEVEL1":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Level1, 0)", poinShift, addSubtractRaw);
                case "LEVEL2":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Level2, 0)", poinShift, addSubtractRaw);
                case "LEVEL3":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Level3, 0)", poinShift, addSubtractRaw);
                case "LEVEL4":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Level4, 0)", poinShift, addSubtractRaw);
                case "LEVEL5":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Level5, 0)", poinShift, addSubtractRaw);

                // Zone actions fall back from the zone column to the matching level column and
                // then to CurrentPrice, with no final 0.
                case "LEVEL1ZONE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet,
                        $"COALESCE([{mainTableName}].Level1Zone, [{mainTableName}].Level1, [{mainTableName}].CurrentPrice)",
                        poinShift, addSubtractRaw);
                case "LEVEL2ZONE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet,
                        $"COALESCE([{mainTableName}].Level2Zone, [{mainTableName}].Level2, [{mainTableName}].CurrentPrice)",
                        poinShift, addSubtractRaw);
                case "LEVEL3ZONE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet,
                        $"COALESCE([{mainTableName}].Level3Zone, [{mainTableName}].Level3, [{mainTableName}].CurrentPrice)",
                        poinShift, addSubtractRaw);
                case "LEVEL4ZONE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet,
                        $"COALESCE([{mainTableName}].Level4Zone, [{mainTableName}].Level4, [{mainTableName}].CurrentPrice)",
                        poinShift, addSubtractRaw);
                case "LEVEL5ZONE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet,
                        $"COALESCE([{mainTableName}].Level5Zone, [{mainTableName}].Level5, [{mainTableName}].CurrentPrice)",
                        poinShift, addSubtractRaw);
                case "RETAILZONE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet,
                        $"COALESCE([{mainTableName}].RetailZone, [{mainTableName}].Retail, [{mainTableName}].CurrentPrice)",
                        poinShift, addSubtractRaw);

                // This case is reached only when addSubtractRaw is non-empty, because the empty
                // case already returned above.
                case "CURRENTPRICE":
                case "KEEPCURRENTPRICE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].CurrentPrice, 0)",
                        poinShift, addSubtractRaw);

                case "FUTUREPRICE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].FuturePrice, 0)", poinShift, addSubtractRaw);
                // Store cost falls back to Cost when it is zero or NULL, and then to 0.00.
                case "STORECOST":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet,
                        $"COALESCE(NULLIF([{mainTableName}].StoreCost, 0), [{mainTableName}].Cost, 0.00)",
                        poinShift, addSubtractRaw);
                case "LISTPRICE":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].ListPrice, 0)", poinShift, addSubtractRaw);
                case "MFGCOST":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].MfgCost, 0)", poinShift, addSubtractRaw);
                // These three cases read their same-named columns, each defaulting to 0 when NULL.
                case "SYBEFEN_MSURETAIL":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Sybefen_MSURetail, 0)", poinShift, addSubtractRaw);
                case "SYBEFEN_MAPPRICEAMT":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Sybefen_MapPriceAmt, 0)", poinShift, addSubtractRaw);
                case "SYBEFEN_IMAPPRICEAMT":
                    return BuildAdjustUpdateSql(mainTableName, plusMinusSql, roundingScheme,
                        batchJoinFilter, psRuleSet, $"ISNULL([{mainTableName}].Sybefen_ImapPriceAmt, 0)", poinShift, addSubtractRaw);
            }

            // An unrecognised action type yields null, so callers must check for null before
            // executing.
            return null;
        }

        // ── Sku Level Exception Blocks ─────────────────────────────

        private async Task ExecuteSingleSkuExceptionBlockAsync(
            SkuLevelExceptionViewModel skuException,
            List<string> skuList,
            int stepNumber,
            int stepCount,
            List<StrategyProcessingStepResult> strategyProcessingStepResults,
            MessageRotator messageRotator)
        {

            // The step result is added to the shared list before any work runs, so a block that
            // throws still shows up with its Exception set.
            var stepResult = new StrategyProcessingStepResult(
                "Sku Level Ex",
                skuException.FuturePriceAction,
                stepNumber,
                stepCount,
                false
            );

            stepResult.RuleText = skuException.RuleText;
            stepResult.FuturePriceAction = skuException.FuturePriceAction;
            stepResult.RoundingApplied = skuException.UseRounding;
            stepResult.RoundingSchemeName = skuException.RoundingSchemeName;

            strategyProcessingStepResults.Add(stepResult);

            // The start time is captured once so that every detail row for this block (success,
            // skip or failure) reports the same start.
            var executionStartTime = DateTime.Now;

            try
            {
                // Progress is shown before the actions and filters are built, so the user sees
                // which block is running even if building fails.
                UpdateProgressForSkuException(skuException, skuList, stepNumber, stepCount, messageRotator);

                var futurePriceActionList = PrepareSkuExceptionActions(skuException, stepNumber);
                var filters = PrepareSkuExceptionFilters(skuException, skuList);

                logger.LogInformation($"   📋 SKU Exception Block {stepNumber}: {skuList.Count} SKU(s) with action '{skuException.FuturePriceAction}'");
                logger.LogInformation($"   📋 Future Price Actions: {string.Join(", ", futurePriceActionList)}");
                // Only the first 10 SKUs are logged; with 25 SKUs the line ends "... (+15 more)".
                logger.LogInformation($"   📋 SKUs in block: {string.Join(", ", skuList.Take(10))}{(skuList.Count > 10 ? $"... (+{skuList.Count - 10} more)" : "")}");

                // The block runs only if some action starts with ACTIONLEVEL or ACTIONSET; the
                // ACTIONLOCK and ACTIONSTRATEGYSTEP entries added by PrepareSkuExceptionActions do
                // not satisfy this check.
                if (futurePriceActionList.Where(x => x.StartsWith("ACTIONLEVEL") || x.StartsWith("ACTIONSET")).FirstOrDefault() != null)
                {
                    // Apply errors are stored on stepResult instead of being thrown, so the detail
                    // row below can report them as Failed.
                    await ApplySkuExceptionAsync(futurePriceActionList, filters, skuException, skuList, stepNumber, stepCount, stepResult);

                    // Also log detailed execution info for this SKU exception block
                    if (executingStrategy)
                    {
                        // A failure while writing the log is caught here, so it neither fails the
                        // block nor reaches the outer catch.
                        try
                        {
                            // AppliedFilters shows each filter key with at most five values, and
                            // Status picks Failed, Executed Successfully or Executed (No Changes)
                            // from the exception and the affected count.
                            var skuExceptionDetailLog = new StrategyExecutionDetailLog
                            {
                                Timestamp = DateTime.Now,
                                StrategyName = ActiveStrategy,
                                StepName = $"SKU Exception Block {stepNumber} - {skuException.FuturePriceAction}",
                                StepType = "SKU Exception",
                                StepNumber = stepNumber,
                                TotalSteps = stepCount,
                                StepStartTime = executionStartTime,
                                StepEndTime = DateTime.Now,
                                RuleText = skuException.RuleText,
                                FuturePriceAction = string.Join(", ", futurePriceActionList),
                                SkusAffected = stepResult.SkusAffected,
                                SqlExecutedSuccessfully = stepResult.Exception == null,
                                LoadedSuccessfully = true,
                                RoundingApplied = skuException.UseRounding,
                                RoundingSchemeName = skuException.RoundingSchemeName ?? "",
                                HasException = stepResult.Exception != null,
                                ExceptionType = stepResult.Exception?.GetType().Name ?? "",
                                ExceptionMessage = stepResult.Exception?.Message ?? "",
                                AppliedFilters = filters.Select(kvp => $"{kvp.Key}: {(kvp.Value.Count > 5 ? $"{string.Join(",", kvp.Value.Take(5))}... (+{kvp.Value.Count - 5} more)" : string.Join(",", kvp.Value))}").ToList(),
                                Status = stepResult.Exception != null ? "Failed" :
                                        stepResult.SkusAffected > 0 ? "Executed Successfully" : "Executed (No Changes)",
                                AdditionalInfo = new Dictionary<string, string>
                                {
                                    ["TotalSkusInBlock"] = skuList.Count.ToString(),
                                    ["ExceptionType"] = skuException.ExceptionType ?? "Unknown",
                                    ["OriginalSku"] = skuException.Sku ?? "",
                                    ["AllSkusInBlock"] = skuList.Count <= 20 ? string.Join(", ", skuList) :
                                                        $"{string.Join(", ", skuList.Take(20))}... (+{skuList.Count - 20} more)"
                                }
                            };

                            await strategyExecutionLoggerService.LogStepDetailAsync(skuExceptionDetailLog);

                            logger.LogDebug("📝 Logged SKU Exception execution details for block {BlockNumber}", stepNumber);
                        }
                        catch (Exception logEx)
                        {
                            logger.LogWarning(logEx, "Failed to log SKU Exception execution details for block {BlockNumber}", stepNumber);
                        }
                    }
                }
                else
                {
                    // A skipped block leaves stepResult with zero SKUs affected and no exception.
                    logger.LogError($"❌ Sku Exception: {skuException.Sku} Has No ActionLevel - block {stepNumber} skipped");

                    // Log skipped SKU Exception
                    if (executingStrategy)
                    {
                        try
                        {
                            var skippedSkuExceptionDetailLog = new StrategyExecutionDetailLog
                            {
                                Timestamp = DateTime.Now,
                                StrategyName = ActiveStrategy,
                                StepName = $"SKU Exception Block {stepNumber} - {skuException.FuturePriceAction}",
                                StepType = "SKU Exception",
                                StepNumber = stepNumber,
                                TotalSteps = stepCount,
                                StepStartTime = executionStartTime,
                                StepEndTime = DateTime.Now,
                                RuleText = skuException.RuleText,
                                FuturePriceAction = string.Join(", ", futurePriceActionList),
                                SkusAffected = 0,
                                LoadedSuccessfully = false,
                                LoadFailureReason = "No ActionLevel found in future price actions",
                                Status = "Skipped - No ActionLevel",
                                AdditionalInfo = new Dictionary<string, string>
                                {
                                    ["TotalSkusInBlock"] = skuList.Count.ToString(),
                                    ["OriginalSku"] = skuException.Sku ?? "",
                                    ["SkipReason"] = "No ACTIONLEVEL or ACTIONSET in futurePriceActionList"
                                }
                            };

                            await strategyExecutionLoggerService.LogStepDetailAsync(skippedSkuExceptionDetailLog);
                        }
                        catch (Exception logEx)
                        {
                            logger.LogWarning(logEx, "Failed to log skipped SKU Exception for block {BlockNumber}", stepNumber);
                        }
                    }
                }

                // Track for strategy counts
                if (stepResult.SkusAffected > 0)
                {
                    // Counts are recorded only when rows changed, under the same
                    // "SkuException-{stepNumber}" key that PrepareSkuExceptionActions tags onto
                    // the actions.
                    strategyCounts[$"SkuException-{stepNumber}"] = stepResult.SkusAffected;
                }

                // The cancellation check comes after the block's work and logging, so a cancelled
                // run still records the finished block.
                if (IsCancellationRequestedSafe) throw new TaskCanceledException();
            }
            catch (TaskCanceledException)
            {
                // This catch comes before the general one; without that order, a cancellation
                // would be recorded as a block failure and swallowed.
                throw; // Re-throw cancellation exceptions to be handled by caller
            }
            catch (Exception ex)
            {
                // Any other exception is recorded on the step result and logged, and the method
                // then returns normally rather than rethrowing.
                stepResult.Exception = ex;
                logger.LogError(ex, $"❌ Sku Exception block {stepNumber}: {skuException.Sku}");

                // Log error details
                if (executingStrategy)
                {
                    try
                    {
                        // The failure row includes the stack trace and whatever SKU count had been
                        // recorded before the exception.
                        var errorSkuExceptionDetailLog = new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = ActiveStrategy,
                            StepName = $"SKU Exception Block {stepNumber} - {skuException.FuturePriceAction}",
                            StepType = "SKU Exception",
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = executionStartTime,
                            StepEndTime = DateTime.Now,
                            RuleText = skuException.RuleText,
                            SkusAffected = stepResult.SkusAffected,
                            HasException = true,
                            ExceptionType = ex.GetType().Name,
                            ExceptionMessage = ex.Message,
                            ExceptionStackTrace = ex.StackTrace ?? "",
                            Status = "Failed",
                            AdditionalInfo = new Dictionary<string, string>
                            {
                                ["TotalSkusInBlock"] = skuList.Count.ToString(),
                                ["OriginalSku"] = skuException.Sku ?? ""
                            }
                        };

                        await strategyExecutionLoggerService.LogStepDetailAsync(errorSkuExceptionDetailLog);
                    }
                    catch (Exception logEx)
                    {
                        logger.LogWarning(logEx, "Failed to log SKU Exception error for block {BlockNumber}", stepNumber);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces the rotator's messages with this block's two lines and forces an immediate
        /// refresh; "Sku" is singular only for exactly one SKU.
        /// </summary>
        private void UpdateProgressForSkuException(SkuLevelExceptionViewModel skuException, List<string> skuList, int stepNumber, int stepCount, MessageRotator messageRotator)
        {
            string skusWord = skuList.Count == 1 ? "Sku" : "Skus";
            messageRotator.Messages = new string[]
            {
                $"SKU Exception Block {stepNumber}/{stepCount}",
                $"Processing {skuList.Count} {skusWord} - {skuException.FuturePriceAction}"
            };
            messageRotator.ForceUpdate();
        }
        /// <summary>
        /// Starts from the panel's action list and appends this block's lock and step-tag entries
        /// to it.
        /// </summary>
        private List<string> PrepareSkuExceptionActions(SkuLevelExceptionViewModel skuException, int stepNumber)
        {
            // Get the standard future price action list from the panel
            var futurePriceActionList = skuException.FuturePricePanel.GetFuturePriceActionList();

            // Add SKU Exception specific parameters
            if (!string.IsNullOrEmpty(skuException.ExceptionType))
                futurePriceActionList.Add($"ACTIONLOCK~{skuException.ExceptionType[0]}");

            // The step tag is always appended last and matches the key used for strategyCounts.
            futurePriceActionList.Add($"ACTIONSTRATEGYSTEP~SkuException-{stepNumber}");

            return futurePriceActionList;
        }

        private Dictionary<string, List<string>> PrepareSkuExceptionFilters(SkuLevelExceptionViewModel skuException, List<string> skuList)
        {
            // A new dictionary is built on each call, so it ends up holding only the store filter
            // (if any) and the SKU list.
            var filters = new Dictionary<string, List<string>>();

            // A store filter from the original rule text wins and REPLACES the strategy's
            // StoreGroup/StoreNumber table selection. None -> apply to every store.
            var storeFilter = GetStoreNumbersSearchDictionary(skuException.OriginalInstructions);
            // Only a single store-filter entry is used. With two or more entries neither branch
            // runs, so no store filter is added and nothing is logged.
            if (storeFilter.Count == 1)
            {
                filters.Remove("StoreGroup");
                filters.Remove("StoreNumber");
                filters.Add(storeFilter.First().Key, storeFilter.First().Value);

                logger.LogInformation(
                    "SKU Exception store filter applied: {FilterKey} = [{FilterValues}]",
                    storeFilter.First().Key,
                    string.Join(", ", storeFilter.First().Value));
            }
            else if (storeFilter.Count == 0)
            {
                // With no store filter, the statement relies on whatever table selection the
                // action code performs.
                logger.LogInformation(
                    "No store filter in SKU exception — rule will apply to ALL stores via table selection");
            }

            // Set the SKU filter
            if (filters.Keys.Contains("SKU", StringComparer.OrdinalIgnoreCase))
            {
                // The SKU key holds the block's list itself, so later changes to skuList would
                // show through the filter.
                filters["SKU"] = skuList;
            }
            else
            {
                filters.Add("SKU", skuList);
            }

            return filters;
        }

        private async Task ApplySkuExceptionAsync(List<string> futurePriceActionList, Dictionary<string, List<string>> filters,
            SkuLevelExceptionViewModel skuException, List<string> skuList, int stepNumber, int stepCount, StrategyProcessingStepResult stepResult)
        {
            // Results come back as a value rather than an exception, so the code checks
            // result.Exception first.
            var result = await ApplyFuturePriceActionsAsync(futurePriceActionList, false, filters, null);

            if (result.Exception != null)
            {
                stepResult.Exception = result.Exception;
                logger.LogError(stepResult.Exception, $"❌ Error Applying Sku Level Exception block {stepNumber}");
                // The missing-target case is handled only when the apply also reported an
                // exception.
                if (result.TargetSkuNotFound)
                {
                    await HandleTargetSkuNotFoundAsync(skuException);
                }
            }
            else
            {
                // The affected count is added to stepResult rather than assigned, so it builds on
                // any value already set.
                stepResult.SkusAffected += result.RecordsUpdated;
                logger.LogInformation($"✓ Applied {skuList.Count} Sku Level Exceptions [Block {stepNumber} of {stepCount}] - {result.RecordsUpdated} records updated");
            }
        }

        private async Task HandleTargetSkuNotFoundAsync(SkuLevelExceptionViewModel skuException)
        {
            // The old instructions are read before RemoveInstructionSetError, so the database row
            // can still be matched by its current text; reversing these steps would leave that row
            // unchanged.
            skuException.ErrorMessage = "Target Sku NOT Found";
            string instructions = skuException.GetInstructions();

            // Replace error-inserted instruction-set identifier (e.g., "{A1_23}") with original identifier (e.g.,"{A1}")
            skuException.RemoveInstructionSetError();
            // This text, read after the error identifier is removed, is what gets saved to the
            // database and assigned back to the exception.
            string noErrRuleTExt = skuException.GetInstructions();

            // Update database
            var query = "UPDATE [SkuExceptions] SET [RuleText] = @NewRuleText " +
                       "WHERE [StrategyName] = @StrategyName AND ([RuleText] = @OldRuleText OR [RuleText] = @NewRuleText)";

            // Values are passed as named parameters taken from the anonymous object's property
            // names.
            await databaseService.ExecuteAsync(query, new
            {
                StrategyName = ActiveStrategy,
                OldRuleText = instructions,
                NewRuleText = noErrRuleTExt
            });

            // Update the exception's rule text
            skuException.RuleText = noErrRuleTExt;
        }
    }
}
