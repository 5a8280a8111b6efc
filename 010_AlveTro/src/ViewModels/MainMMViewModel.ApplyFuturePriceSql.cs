/*
 * Sets the FuturePrice column for the rows of one main table that match a set of filters, all in
 * SQL, and then runs optional follow-up passes on those same rows. A price expression is fetched
 * from the selection service and then either wrapped in rounding SQL from RoundingSql or placed in
 * a plain UPDATE. Extra assignments (Level5, Lock, PSRule) are spliced in as text, and a margin
 * snapshot join is added when a request is given. Afterwards it may stamp unpriced rows with the
 * step name, apply a min/max strategy, revert decreases and compute impact. Each stage is
 * bracketed by audit calls that share one WHERE fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Rounding;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel
    {
        /// <summary>
        /// Returns the number of rows priced, less any rows whose decrease was reverted, or a
        /// failure when there are no actions, the expression can't be built, or the main update
        /// reports a negative count.
        /// </summary>
        public async Task<Result<int>> ApplyFuturePriceSqlAsync(Dictionary<string, List<string>> filters, string mainTableName, List<string> futurePriceActionList, string? stepName = null, bool applyRounding = true, string? roundingName = null, string? plusminusOption = null, MarginSnapshotRequest? marginSnapshotRequest = null, bool noDecreases = false, string? lockIcon = null)
        {
            // This fails before any audit row is written or any SQL runs.
            if (futurePriceActionList.Count == 0)
                return Result<int>.Failure(new Exception("Not Future Price Setting to Load"));
            // The min/max entry is taken out before the price SQL is built, so it never reaches
            // GetFuturePriceEqualsSQL; its id is only read again after pricing.
            var splitOut = AlveTro.Helper.FuturePriceActionListHelper.SplitOutMinMaxOption(futurePriceActionList);
            var applyMinMaxName = splitOut.MinMaxId;
            futurePriceActionList = splitOut.Actions;

            // The prefix check ignores case, and any ACTIONROUNDING entry sends the step to the
            // no-rounding path even when applyRounding is true.
            var hasActionRounding = futurePriceActionList.Any(x => x.StartsWith("ACTIONROUNDING", StringComparison.OrdinalIgnoreCase));
            // This one fragment limits every statement, audit and min/max update below, so all
            // passes touch the same rows.
            var additionalCriteria = ResolveApplyWhereSql(filters);
            // The before-step audit runs ahead of any update, so it records prices as they were.
            await ProcessAuditStepAsync(AuditStep.BeforeStep, mainTableName, additionalCriteria, stepName, $"PreApply {(string.IsNullOrEmpty(stepName) ? "ManualProcess" : stepName)}");
            logger.LogInformation("ApplyFuturePriceSqlAsync: table={Table}, actions=[{Actions}], applyRounding={Rounding}, roundingName={RoundingName}, whereSQL={Where}",
                                mainTableName, string.Join(", ", futurePriceActionList), applyRounding, roundingName, additionalCriteria);

            // ── get the base FuturePrice SQL (price waterfall CASE expression) ──
            var getSqlResult = selectionService.GetFuturePriceEqualsSQL(
                mainTableName,
                futurePriceActionList,
                plusminusOption ?? string.Empty,
                false,
                applicationSettingsService.PointOfSaleSystemType,
                marginSnapshotRequest);

            if (!getSqlResult.IsSuccess)
            {
                // Only the first exception is logged and returned; a failed result with no
                // exceptions becomes a generic error.
                logger.LogError("GetFuturePriceEqualsSQL FAILED: {Error}", getSqlResult.Exceptions?.FirstOrDefault()?.Message);
                return Result<int>.Failure(getSqlResult.Exceptions?.FirstOrDefault() ?? new Exception("Error getting Future Price SQL"));
            }

            var setFuturePriceEquals = getSqlResult.Value ?? string.Empty;
            logger.LogInformation("ApplyFuturePriceSqlAsync: setFuturePriceEquals={SQL}", setFuturePriceEquals);

            // A bare 0 expression prices every row at zero, and rounding that would be pointless,
            // so the plain update is used instead.
            if (string.Equals(setFuturePriceEquals, "0"))
                applyRounding = false;

            // On ROSS, rows with UserM '2' keep MemberRetail, or failing that their current
            // FuturePrice; for example MemberRetail 0 and FuturePrice 4.99 keeps 4.99.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.ROSS)
                setFuturePriceEquals = $"CASE WHEN UserM = '2' THEN COALESCE(NullIF(MemberRetail,0), NULLIF(FuturePrice, 0), 0) ELSE {setFuturePriceEquals} END ";

            // The join to SnapshotMargins exists so that the price expression can read that
            // snapshot's margin columns. It must use the same request that was passed to
            // GetFuturePriceEqualsSQL, and each statement below that runs the expression needs it.
            var marginSnapshotJoin = marginSnapshotRequest is null ? string.Empty : $@"LEFT OUTER JOIN
	(SELECT * FROM [SnapshotMargins] WHERE (StepName = '{marginSnapshotRequest.SavedSelectionName?.Replace("'", "''")}' AND StrategyName = '{marginSnapshotRequest.StrategyName?.Replace("'", "''")}')) marginSnapshot
		on marginSnapshot.SKU = [{mainTableName}].SKU AND marginSnapshot.StoreNumber = [{mainTableName}].StoreNumber ";

            // This stays 0 when no rounding SQL is produced, and that in turn skips the min/max,
            // decrease and impact passes.
            var recordsAffected = 0;

            // ── ROUNDING PATH (rounding scheme) ──
            // Taken when rounding is requested and the action list carries no ACTIONROUNDING entry.
            // A scheme whose levels hold values but which has no right/left tiers is increment-only
            // and uses the boundary-conditional increment SQL; otherwise the basic rounding SQL runs.
            var incrementRounding = applyRounding && !hasActionRounding;
            if (incrementRounding)
            {
                // A named scheme that can't be found (null) falls back to the active scheme on the
                // next line.
                var resolvedSchemeModel = !string.IsNullOrEmpty(roundingName)
                    ? roundingSchemeService!.GetSchemeModel(roundingName)
                    : roundingSchemeService!.ActiveScheme;
                resolvedSchemeModel ??= roundingSchemeService!.ActiveScheme;
                var roundingIncrements = resolvedSchemeModel?.RoundingIncrement ?? new List<RoundingLevel>();
                // A scheme counts as having increments only if at least one level has a positive
                // SetValue other than 9999999.99.
                var roundingTimes = incrementRounding && roundingIncrements.Any(x => x.SetValue > 0 && x.SetValue != 9999999.99m);
                var isIncrementOnly = roundingTimes
                    && (resolvedSchemeModel == null
                        || (resolvedSchemeModel.RoundingRight.Count == 0 && resolvedSchemeModel.RoundingLeft.Count == 0));

                // The splash text is only shown outside strategy runs.
                if (!executingStrategy)
                    SetSplashScreenState("Setting Rounded Future Price..");

                var roundingSql = string.Empty;
                var runBasicRounding = false;
                // A plus/minus option takes precedence over both the increment-only and the basic
                // rounding SQL.
                if (plusminusOption != null)
                {
                    roundingSql = RoundingSql.GetPlusMinusOptionSQL(mainTableName, plusminusOption, setFuturePriceEquals, roundingName, additionalCriteria, noDecreases);
                }
                else if (isIncrementOnly)
                {
                    // boundary-conditional increment: IIF(FuturePrice BETWEEN above AND below, inc+FP, FP)
                    roundingSql = RoundingSql.Rounding_IncrementOnly_SetSourcePrice(mainTableName, setFuturePriceEquals, additionalCriteria);
                }
                else
                {
                    roundingSql = RoundingSql.Rounding_Basic(mainTableName, setFuturePriceEquals, roundingName, additionalCriteria, noDecreases);
                    // This flag limits the memory-grant cap below to the basic rounding statement.
                    runBasicRounding = true;
                }

                if (!string.IsNullOrEmpty(roundingSql))
                {
                    // The snapshot is joined right where the rounding SQL names the main table, so
                    // its SET, ON and WHERE clauses can all read the margin columns.
                    if (marginSnapshotRequest is not null)
                        roundingSql = Regex.Replace(roundingSql, $@"(FROM|JOIN)\s+\[{Regex.Escape(mainTableName)}\]", m => $"{m.Value} {marginSnapshotJoin}");

                    // Every occurrence of " FuturePrice =" with its leading space gets the new
                    // assignment put in front of it, and so do the Lock and PSRule replacements
                    // below. The final order is therefore Level5, Lock, PSRule, FuturePrice. If
                    // the SQL lacks that exact text, nothing is added.
                    if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.ROSS)
                    {
                        var level5Assignment = $"[Level5]={setFuturePriceEquals}";
                        roundingSql = roundingSql.Replace(" FuturePrice =", $" {level5Assignment}, FuturePrice =");

                    }

                    if (!string.IsNullOrEmpty(lockIcon))
                    {
                        // Only the first character of lockIcon is stored, with any quote doubled.
                        var lockAssignment = $"[Lock]='{lockIcon[0].ToString().Replace("'", "''")}'";
                        roundingSql = roundingSql.Replace(" FuturePrice =", $" {lockAssignment}, FuturePrice =");
                    }

                    if (!string.IsNullOrEmpty(stepName))
                    {
                        // Quotes are doubled because the step name is placed inside a SQL string
                        // literal.
                        var safeStepName = stepName.Replace("'", "''");
                        var psRuleAssignment = $"PSRule='{safeStepName}',  PSRuleHistory = {RoundingSql.AppendPsRuleHistorySql(safeStepName)}";
                    
                        roundingSql = roundingSql.Replace(" FuturePrice =", $" {psRuleAssignment}, FuturePrice =");
                    }
                    // The cap is worked out from the SQL Server major version that the database
                    // reports.
                    if (runBasicRounding)
                    {
                        // cap the per-query memory grant of the basic rounding statement
                        roundingSql = AlveTro.Common.Helper.SqlMemoryGrant.Cap(roundingSql,
                            await databaseService.GetSqlServerMajorVersionAsync());
                    }
                    logger.LogInformation("ApplyFuturePriceSqlAsync ROUNDING PATH SQL:\n{SQL}", roundingSql);
                    // A negative count from here is turned into a failed step further down.
                    recordsAffected = await databaseService.ExecuteAsync(roundingSql, commandTimeout: PricingStepCommandTimeout);
                    logger.LogInformation("ApplyFuturePriceSqlAsync ROUNDING PATH: {Records} rows updated", recordsAffected);

                    // apply the first usable increment level of the scheme to the rows just updated
                    if (recordsAffected > 0 && roundingTimes)
                    {
                        // First cannot throw here, because roundingTimes is true only when such a
                        // level exists. The increment runs as a second, parameterised update with
                        // PlusMinus fixed at 0 and its own 300-second timeout.
                        var incLevel = roundingIncrements.First(x => x.SetValue > 0 && x.SetValue != 9999999.99m).AsIncrementRoundingModel();
                        await databaseService.ExecuteAsync(
                            RoundingSql.Rounding_Increment(mainTableName, noDecreases, additionalCriteria),
                            new { Increment = incLevel.IncrementAmount,
                                  RoundingMethod = incLevel.RoundingMethodIndex,
                                  PlusMinus = 0,
                                  AboveAmount = incLevel.AboveAmount,
                                  Offset = incLevel.OffsetAmount },
                            commandTimeout: 300);
                    }
                }
            }
            else
            {
                // ── NO-ROUNDING PATH ──
                var futurePriceAssignmentSql = new StringBuilder();
                // Each fragment ends with ", " so the variance SQL must come last, because it
                // closes the SET list.
                futurePriceAssignmentSql.AppendLine(selectionService.UpdateTableSQL(mainTableName));
                futurePriceAssignmentSql.AppendLine($"SET FuturePrice={setFuturePriceEquals}, ");

                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.ROSS)
                {
                    futurePriceAssignmentSql.AppendLine($"[Level5]={setFuturePriceEquals}, ");
                }

                if (!string.IsNullOrEmpty(lockIcon))
                {
                    var lockAssignment = $"[Lock]='{lockIcon[0].ToString().Replace("'", "''")}', ";
                    futurePriceAssignmentSql.AppendLine(lockAssignment);
                }

                if (!string.IsNullOrEmpty(stepName))
                {
                    var safeStepName = stepName.Replace("'", "''");
                    // History is a '|'-terminated list: a row with 'A|' run under step B becomes
                    // 'A|B|', and NULL history starts from an empty string.
                    var psRuleAssignment = $"PSRule='{safeStepName}', PSRuleHistory=ISNULL(PSRuleHistory,'')+'{safeStepName}|', ";
                    futurePriceAssignmentSql.AppendLine(psRuleAssignment);
                }

                futurePriceAssignmentSql.Append($"{RoundingSql.SetFuturePriceVariancesSQL(setFuturePriceEquals, mainTableName)} ");
                // A FROM clause is written only when there is a join, so the snapshot columns used
                // in the expression can be resolved.
                if (marginSnapshotRequest is not null)
                {
                    futurePriceAssignmentSql.AppendLine($"FROM [{mainTableName}] {marginSnapshotJoin}");
                }
                // With no criteria the update covers the whole table.
                if (additionalCriteria.Length > 0)
                {
                    futurePriceAssignmentSql.Append("WHERE ");
                    futurePriceAssignmentSql.Append(additionalCriteria);
                }

                if (!executingStrategy)
                    SetSplashScreenState("Setting Future Price..");

                var noRoundingSql = futurePriceAssignmentSql.ToString();
                logger.LogInformation("ApplyFuturePriceSqlAsync NO-ROUNDING PATH SQL:\n{SQL}", noRoundingSql);
                recordsAffected = await databaseService.ExecuteAsync(noRoundingSql, commandTimeout: PricingStepCommandTimeout);
                logger.LogInformation("ApplyFuturePriceSqlAsync NO-ROUNDING PATH: {Records} rows updated", recordsAffected);
            }

            // By this point the before-step audit has run, but the after-step audit, min/max and
            // decrease passes are skipped.
            if (recordsAffected < 0)
            {
                // a pricing statement that errors fails the step instead of letting the run go on
                return Result<int>.Failure(new Exception(
                    $"Step '{stepName}' failed in [{mainTableName}]: the pricing SQL returned an error (see the log)."));
            }

            // CATCH-ALL PSRule STAMP: rows still unpriced under this step's routing keys are
            // attributed to this step.
            if ((string.IsNullOrEmpty(additionalCriteria)
                    || (SybefenCriticalPricingApplyWhere == null && SingleMainTablePolicy.HasOnlyStoreRoutingKeys(filters)))
                && !string.IsNullOrEmpty(stepName))
            {
                // With no criteria the stamp covers the whole table; otherwise it is narrowed to
                // the routing-key filters only, not the full WHERE.
                var owningMainTableCriteria = string.IsNullOrEmpty(additionalCriteria)
                    ? string.Empty
                    : selectionService.WhereMainTableSQL(SingleMainTablePolicy.RoutingKeysOnly(filters), "");
                var psRuleStampSql = RoundingSql.StampUnpricedPsRuleSql(mainTableName, stepName, setFuturePriceEquals, owningMainTableCriteria);
                // The join goes in front of the "\nWHERE NOT (" text, newline included, so the
                // stamp statement can read the snapshot columns.
                if (marginSnapshotRequest is not null)
                    psRuleStampSql = psRuleStampSql.Replace("\nWHERE NOT (", $"\nFROM [{mainTableName}] {marginSnapshotJoin}\nWHERE NOT (");
                logger.LogInformation("ApplyFuturePriceSqlAsync CATCH-ALL PSRULE STAMP SQL:\n{SQL}", psRuleStampSql);
                var psRuleStampRecords = await databaseService.ExecuteAsync(psRuleStampSql, commandTimeout: PricingStepCommandTimeout);
                logger.LogInformation("ApplyFuturePriceSqlAsync CATCH-ALL PSRULE STAMP: {Records} unpriced rows attributed to '{Step}'", psRuleStampRecords, stepName);
            }

            // The after-step audit runs whether or not the stamp ran.
            await ProcessAuditStepAsync(AuditStep.AfterStep, mainTableName, additionalCriteria, stepName, $"Applied {(string.IsNullOrEmpty(stepName) ? "ManualProcess" : stepName)}");
            // Min/max needs rows to have been priced and an id containing '~'; Split takes the
            // text between the first and second '~', so "MM~Summer" gives "Summer".
            if (recordsAffected > 0 && !string.IsNullOrEmpty(applyMinMaxName) && applyMinMaxName.Contains('~'))
            {
                // the min/max strategy name follows the '~'
                var minMaxStrategyName = applyMinMaxName.Split('~')[1];
                var param = await minMaxService!.GetMinMaxStrategyModelAsync(minMaxStrategyName);
                if (param.IsSuccess)
                {
                    var strategy = param.Value!;
                    // The applied-table name stays empty when no saved selection is loaded.
                    var minMaxAppliedTable = string.IsNullOrEmpty(loadedSavedSelectionName)
                        ? string.Empty
                        : $"MinMax-{strategy.Name}";
                    var minMaxUpdateSql = strategy.GetUpdateSQL(mainTableName, additionalCriteria, minMaxAppliedTable);
                    await databaseService.ExecuteAsync(minMaxUpdateSql, commandTimeout: 300);
                    await ProcessAuditStepAsync(AuditStep.AfterMinMax, mainTableName, additionalCriteria, stepName, $"Applied MinMax {strategy.Name}");
                }
                else
                {
                    // A missing strategy is only logged, and the step still succeeds with its row
                    // count.
                    logger.LogWarning(
                        "MinMax strategy '{MinMaxStrategy}' referenced by step '{Step}' was not found in this database — min/max was NOT applied to [{Table}].",
                        minMaxStrategyName, string.IsNullOrEmpty(stepName) ? "ManualProcess" : stepName, mainTableName);
                }
            }

            // ── secondary pass: Remove Decreases ──
            if (recordsAffected > 0 && noDecreases)
            {
                if (!executingStrategy)
                    SetSplashScreenState("Removing Decreases...");
                // Prices below CurrentPrice are raised back to it, while zero prices are left
                // alone; for example 3.49 against 3.99 becomes 3.99.
                var removeDecreasesSql =
                    $"UPDATE [{mainTableName}] \nSET FuturePrice = CurrentPrice \nWHERE (FuturePrice < CurrentPrice AND FuturePrice > 0) ";
                // Trimming both parts keeps the joined WHERE clause tidy, as in "... > 0) AND
                // <criteria>".
                if (!string.IsNullOrEmpty(additionalCriteria))
                    removeDecreasesSql = removeDecreasesSql.Trim() + " AND " + additionalCriteria.Trim();
                var decreaseRows = await databaseService.ExecuteAsync(
                    removeDecreasesSql, commandTimeout: PricingStepCommandTimeout);
                await ProcessAuditStepAsync(AuditStep.AfterNoDecreases, mainTableName, additionalCriteria, stepName, "Removed Decreases");
                // For example, 120 rows priced with 20 reverted reports 100.
                recordsAffected -= decreaseRows;
            }



            // Impact is only calculated for ROSS, outside strategy runs, and only when rows are
            // still counted as priced.
            if (recordsAffected > 0 && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.ROSS && !executingStrategy)
            {
                await CalculateMi9ImpactAsync(mainTableName, filters);
            }

            return Result<int>.Success(recordsAffected);
        }
    }
}
