/*
 * Turns saved strategy filters and future-price actions into SQL text for the main pricing table.
 * WhereMainTableSQL walks a filter dictionary and calls StepQuerySQL once per field; each call
 * reads that field's saved operator and values and returns one parenthesized predicate, and the
 * predicates are joined with AND. For plain-text PSRule values, StepQuerySQL calls
 * ResolvePSRuleForms, which queries GlobalFileConfig for the active strategy so the rule can be
 * matched by both name and index. GetFuturePriceEqualsSQL reads an action list, takes an
 * add/subtract suffix from GetPlusMinusSQL and a cost basis from an ACTIONMARGINCOST entry, and
 * builds the future-price expression, calling BuildCostBreakSQL for cost-break models.
 * Select_MainTableSQL and UpdateTableSQL return only the SELECT…FROM and UPDATE heads for the main
 * table.
 */
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace AlveTro.Services
{
    /// <summary>
    /// Builds the final main-table mini-SQL for a strategy from a saved filter dictionary plus a
    /// future-price action list (the engine behind "step" strategies).
    /// </summary>
    public class SelectionService : ISelectionService
    {
        private readonly ILogger<SelectionService> logger;
        /// <summary>
        /// Looks up cost-break models by name for BuildCostBreakSQL; a null model there is reported
        /// as not found.
        /// </summary>
        private readonly ICostBreakService costBreakService;
        /// <summary>
        /// Path of a CostBreak.log file under the application's common log folder; the constructor
        /// deletes any file already at this path, so each new instance starts without one.
        /// </summary>
        private string costBreakLogFilename = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro), "CostBreak.log");
        /// <summary>
        /// Used only by ResolvePSRuleForms for its two scalar lookups.
        /// </summary>
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;

        // Deterministic ordering + name at rank, computed once per query rather than per row.
        private const string PSRuleRankedSteps = @"
FROM (
    SELECT
        ROW_NUMBER() OVER (ORDER BY [ID]) AS RowNumber,
        [Key]
    FROM GlobalFileConfig
    WHERE
        Section = 'STRATEGIES'
        AND Name = @Name
        AND [Key] NOT IN ('Custom Groups', 'Sku Level Exceptions')
        AND Value NOT LIKE '%ACTIVE~FALSE%'
) AS Ranked";

        /// <summary>
        /// Cost fallback for the StoreCost basis and for any basis MarginCostSql does not list: a
        /// nonzero StoreCost wins, else a nonzero Cost, else 0. Example: StoreCost 0 and Cost 5.40
        /// give 5.40; both 0 or NULL give 0, so a margin price computed on it comes out as 0 rather
        /// than NULL.
        /// </summary>
        public const string NoCostSafeCostSQL = "COALESCE(NULLIF(StoreCost,0), NULLIF(Cost,0), 0)";

        /// <summary>
        /// SQL expression (main-table alias) for the cost the future-price margin math uses.
        /// Unwritten columns are 0/NULL and NULLIF(,0)-safe.
        /// </summary>
        internal static string MarginCostSql(MarginCostBasis basis) => basis switch
        {
            MarginCostBasis.Cost => "NULLIF(Cost,0)",
            MarginCostBasis.ReplacementCost => "NULLIF(Cost2,0)",
            MarginCostBasis.MillCost => "NULLIF(ReplacementCost,0)",
            MarginCostBasis.AverageCost => "NULLIF(AverageCost,0)",
            MarginCostBasis.MfgCost => "NULLIF(MfgCost,0)",
            _ => NoCostSafeCostSQL
        };

        /// <summary>
        /// Stores the injected services and deletes the cost-break log file if one exists.
        /// Construction therefore touches the file system, and a failed delete, for example on a
        /// locked file, throws from the constructor.
        /// </summary>
        public SelectionService(ILogger<SelectionService> logger,
            IGlobalFileConfigService globalFileConfigService, ICostBreakService costBreakService, DatabaseService databaseService)
        {
            this.databaseService = databaseService;
            this.costBreakService = costBreakService;
            this.logger = logger;
            this.globalFileConfigService = globalFileConfigService;
            if (File.Exists(costBreakLogFilename))
            {
                File.Delete(costBreakLogFilename);
            }
        }

        /// <summary>
        /// Builds the PSRule filter comparison against the name and, as a fallback, the index form.
        /// Equality forms join with OR, the exclusion form with AND; every form is a specific value
        /// with no wildcard. Empty forms collapse to the raw filter value.
        /// </summary>
        internal static string BuildPSRuleComparisonSql(string key, string filterValue, string ruleName, string ruleIndex, MMListSelectionType selectionType)
        {
            // Example with key PSRule, name 'Clearance' and index '3': INCLUDE gives
            // (ISNULL(PSRule, '') = 'Clearance' OR ISNULL(PSRule, '') = '3'). EXCLUDE gives the
            // same pair with <> joined by AND, so a row is dropped if its column holds either
            // form. Any selection type other than EXCLUDE is treated as include.
            var isExcluded = selectionType == MMListSelectionType.EXCLUDE;
            var forms = new List<string>();
            if (!string.IsNullOrEmpty(ruleName)) forms.Add(ruleName);
            // The index is skipped when it equals the name, for example a rule literally named '3'
            // that resolves to index 3, so the same comparison isn't written twice.
            if (!string.IsNullOrEmpty(ruleIndex) && !forms.Contains(ruleIndex, StringComparer.Ordinal)) forms.Add(ruleIndex);
            // When there is neither form, a null filter value becomes '', so an include matches
            // rows whose column is empty or NULL.
            if (forms.Count == 0) forms.Add(filterValue ?? string.Empty);

            // ISNULL keeps <> constructs from silently dropping NULL-column rows.
            var op = isExcluded ? "<>" : "=";
            var joiner = isExcluded ? " AND " : " OR ";
            // Each form has its single quotes doubled inside this method, so a name such as O'Neil
            // is written as the literal 'O''Neil'.
            var clauses = string.Join(joiner, forms.Select(f => $"ISNULL({key}, '') {op} '{f.Replace("'", "''")}'"));
            return $"({clauses})";
        }

        /// <summary>
        /// Resolves a PSRule filter value to its name/index forms for the comparison. A positive
        /// integer value is an index and resolves to its name; anything else is the name and resolves
        /// to its index; an unresolvable value falls back to the raw value with no index so the SQL
        /// degrades to a plain name comparison.
        /// </summary>
        internal (string ruleName, string ruleIndex) ResolvePSRuleForms(string filterValue)
        {
            // Blank input returns two empty forms, which BuildPSRuleComparisonSql then replaces
            // with the raw filter value. Both lookups below use the ranked subquery in
            // PSRuleRankedSteps. That subquery numbers the active strategy's STRATEGIES rows by ID
            // after leaving out the two named keys and any value containing ACTIVE~FALSE, so an
            // index and a name refer to the same numbering.
            if (string.IsNullOrWhiteSpace(filterValue)) return (string.Empty, string.Empty);
            try
            {
                var activeStrategyName = globalFileConfigService.ActiveStrategyName;
                // Example: '3' is read as an index and returns the Key of the third ranked row
                // plus '3'. If there is no third row, the name form is empty and only '3' is
                // compared. Values such as '0', '-2' or 'Clearance' go to the name lookup instead.
                if (int.TryParse(filterValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asIndex) && asIndex > 0)
                {
                    var name = databaseService.ExecuteScalar<string?>($"SELECT [Key] {PSRuleRankedSteps} WHERE RowNumber = @RowNumber;", new { Name = activeStrategyName, RowNumber = asIndex }) ?? string.Empty;
                    return (name, asIndex.ToString(CultureInfo.InvariantCulture));
                }
                // For a name, the row number of the matching Key is fetched. A result that isn't
                // positive gives no index form, which leaves a plain name comparison.
                var index = databaseService.ExecuteScalar<int>($"SELECT RowNumber {PSRuleRankedSteps} WHERE [Key] = @Key;", new { Name = activeStrategyName, Key = filterValue });
                return (filterValue, index > 0 ? index.ToString(CultureInfo.InvariantCulture) : string.Empty);
            }
            catch (Exception exception)
            {
                // Any lookup failure, such as a database error, is logged as a warning. The raw
                // value is then returned as the name, so the filter is still built instead of
                // failing.
                logger.LogWarning(exception, "Unable to resolve PSRule filter value '{FilterValue}' to name/index forms", filterValue);
                return (filterValue, string.Empty);
            }
        }

        /// <summary>
        /// Builds a CASE expression that prices an item from its cost using the levels of a named
        /// cost-break model. It returns the expression as a success result, or a failure when the
        /// model isn't found or building throws.
        /// </summary>
        private Result<string> BuildCostBreakSQL(string costBreakName, string mainTableName, string plusMinusSQL, PointOfSaleSystemTypeEnum pointOfSaleSystemType)
        {
            try
            {
                var costBreakJSONModel = costBreakService.GetCostBreakJSONModel(costBreakName);
                if (costBreakJSONModel != null)
                {
                    // The overall band runs from the smallest FromAmount to the largest ToAmount
                    // across all levels. A model with no levels makes Min throw, and the catch
                    // below turns that into a failure.
                    var minAmount = costBreakJSONModel.Levels.Min(x => x.FromAmount);
                    var maxAmount = costBreakJSONModel.Levels.Max(x => x.ToAmount);
                    // Cost is read from the table-qualified Cost column, or from AverageCost for
                    // the one point-of-sale type checked below; NULL counts as 0.
                    var totalCostSQL = $"ISNULL([{mainTableName}].[Cost],0)";
                    if (pointOfSaleSystemType == PointOfSaleSystemTypeEnum.RS5FusionLight)
                    {
                        totalCostSQL = $"ISNULL([{mainTableName}].[AverageCost],0)";
                    }
                    var invariantCulture = CultureInfo.InvariantCulture;
                    var sbCostBreak = new StringBuilder();
                    // Costs outside the overall band price to 0. Example: levels 1–10 and 10–50
                    // give bounds 1 and 50, so a cost of 0.50 or 75 yields 0.
                    sbCostBreak.AppendLine($"CASE WHEN {totalCostSQL} < {minAmount.ToString(invariantCulture)} OR {totalCostSQL} > {maxAmount.ToString(invariantCulture)} THEN 0  ");
                    foreach (var level in costBreakJSONModel.Levels)
                    {
                        // Both ends of a level are inclusive. SQL CASE takes the first matching
                        // WHEN, so with levels 1–10 and 10–50 a cost of exactly 10 uses whichever
                        // level is listed first. A cost inside the overall band but in a gap
                        // between levels matches no WHEN, and because the CASE has no ELSE it
                        // gives NULL.
                        var costBreakWhere = $"{totalCostSQL} >= {level.FromAmount.ToString(invariantCulture)} AND {totalCostSQL} <= {level.ToAmount.ToString(invariantCulture)}";

                        // The level's margin goes through CostBreakTargetMargin.Normalize first;
                        // the division below uses the result as a fraction of price.
                        var targetMargin = CostBreakTargetMargin.Normalize(level.TargetMargin);

                        // A fixed price wins over the margin only when it is enabled and positive;
                        // a zero or negative fixed price falls through to the margin test.
                        if (level.UseFixedPrice && level.FixedPrice > 0)
                        {
                            sbCostBreak.AppendLine($"     WHEN {costBreakWhere}  THEN  {level.FixedPrice.ToString(invariantCulture)} ");
                        }
                        else if (targetMargin != 0)
                        {
                            // Margin pricing is cost / (1 - margin). Example: a cost of 30 with a
                            // normalized margin of 0.25 gives 30 / 0.75 = 40.
                            sbCostBreak.AppendLine($"     WHEN {costBreakWhere}  THEN  {totalCostSQL}/(1 - {targetMargin.ToString(invariantCulture)}) ");
                        }
                        else
                        {
                            // A level with neither a usable fixed price nor a nonzero margin
                            // writes no WHEN, so costs in its range fall into the no-ELSE NULL
                            // case described above.
                            logger.LogWarning($"Excluding LEVEL {level.Level} from CostBreak Model {costBreakName} because Target Margin is {level.TargetMargin} and UseFixedPrice is false");
                        }
                    }
                    sbCostBreak.AppendLine($"END ");
                    return Result<string>.Success(sbCostBreak.ToString());
                }
                // A null model logs an error and returns a failure carrying a not-found exception,
                // which GetFuturePriceEqualsSQL passes on as its own failure.
                logger.LogError("CostBreak Model " + costBreakName + " NOT FOUND");
                return Result<string>.Failure(new Exception($"CostBreak Model {costBreakName} NOT FOUND."));
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error in BuildCostBreakSQL for Model " + costBreakName);
                return Result<string>.Failure(exception);
            }
        }

        /// <summary>
        /// "Cost" in a margin target means the effective buy cost, resolved by the strategy's margin
        /// cost basis instead of a hardcoded default.
        /// </summary>
        public Result<string> GetFuturePriceEqualsSQL(string mainTableName, List<string> futurePriceActionList, string plusMinusAction, bool noDecreases, PointOfSaleSystemTypeEnum pointOfSaleSystemType, MarginSnapshotRequest? marginSnapshotRequest = null)
        {
            // The optional add/subtract suffix is built once, and every priced expression below
            // appends the same plusMinusSQL, e.g. ' * (1.1)' for a 10 percent increase.
            // GetPlusMinusSQL is called outside the per-action try, so an exception it raises
            // reaches the caller directly instead of coming back as a failure result.
            string plusMinusSQL = string.Empty;
            if (!string.IsNullOrEmpty(plusMinusAction))
            {
                plusMinusSQL = GetPlusMinusSQL(plusMinusAction);
            }
            // Which column the future-price margin math uses as its cost, stamped by the strategy builder.
            var marginCostBasis = MarginCostBasis.StoreCost;
            // The first ACTIONMARGINCOST~token entry, matched without regard to case, picks the
            // cost basis for both margin actions below. With no such entry the StoreCost basis
            // applies, which MarginCostSql maps to NoCostSafeCostSQL.
            var marginCostAction = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONMARGINCOST~", StringComparison.OrdinalIgnoreCase));
            if (marginCostAction != null)
            {
                // Split('~', 2) keeps everything after the first '~' as the token. An entry with
                // no '~' has no second element and throws here, outside the per-action try.
                marginCostBasis = MarginCostBasisExtensions.FromToken(marginCostAction.Split('~', 2)[1]);
            }
            var marginCostSql = MarginCostSql(marginCostBasis);
            var futurePriceEquals = string.Empty;
            // ACTIONMINMAX and ACTIONMARGINCOST entries produce no expression in this loop; all
            // other actions are processed in list order. Each pass overwrites futurePriceEquals,
            // so the returned SQL is the one built by the last action. That is an empty string if
            // the last action's name is not recognized.
            foreach (string futurePriceAction in futurePriceActionList.Where(x => !x.StartsWith("ACTIONMINMAX") && !x.StartsWith("ACTIONMARGINCOST")).ToList())
            {
                try
                {
                    // Only the first '~' separates the action name from its argument, so an
                    // argument can itself contain '~'. An action with no '~' has no argument, so
                    // reading actionParts[1] throws, and the catch below turns that into a
                    // failure.
                    string[] actionParts = futurePriceAction.Split(new char[] { '~' }, 2);
                    string actionExpression = string.Empty;
                    switch (actionParts[0].ToUpper(CultureInfo.InvariantCulture))
                    {
                        case "ACTIONSETPRICE":
                            // Example: 'ACTIONSETPRICE~12.99' with a ' + 0.5' suffix gives (12.99
                            // + 0.5). An empty or unreadable price returns a failure at once, and
                            // later actions are not processed.
                            if (!decimal.TryParse(actionParts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal sp))
                            {
                                return Result<string>.Failure(new FormatException($"Action '{futurePriceAction}' has an empty or invalid price value: '{actionParts[1]}'"));
                            }
                            // The decimal is written with the invariant culture, so the SQL always
                            // uses a period decimal separator.
                            actionExpression = $"({sp.ToString(CultureInfo.InvariantCulture)}{plusMinusSQL})";
                            break;
                        case "ACTIONSETMARGIN":
                            if (!decimal.TryParse(actionParts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal marginParsed))
                            {
                                return Result<string>.Failure(new FormatException($"Action '{futurePriceAction}' has an empty or invalid margin value: '{actionParts[1]}'"));
                            }
                            // "Cost" is the strategy's resolved cost basis (marginCostSql), not a hardcoded alias.
                            actionExpression = $"(CAST(({marginCostSql} / (1 - ({marginParsed.ToString(CultureInfo.InvariantCulture)} * .01))) * (ISNULL(TaxRate,1)) as decimal(18,2)){plusMinusSQL}) ";
                            break;
                        case "ACTIONLEVEL":
                            // The argument is upper-cased before matching, so 'level1' and
                            // 'LEVEL1' pick the same column. Plain level columns read NULL as 0.
                            // Zone columns fall back to the matching non-zone column and then to
                            // CurrentPrice.
                            switch (actionParts[1].ToUpper(CultureInfo.InvariantCulture))
                            {
                                case "RETAIL":
                                    actionExpression = $"(ISNULL(Retail, 0){plusMinusSQL})";
                                    break;
                                case "LEVEL1":
                                    actionExpression = $"(ISNULL(Level1, 0){plusMinusSQL})";
                                    break;
                                case "LEVEL2":
                                    actionExpression = $"(ISNULL(Level2, 0){plusMinusSQL})";
                                    break;
                                case "LEVEL3":
                                    actionExpression = $"(ISNULL(Level3, 0){plusMinusSQL})";
                                    break;
                                case "LEVEL4":
                                    actionExpression = $"(ISNULL(Level4, 0){plusMinusSQL})";
                                    break;
                                case "LEVEL5":
                                    actionExpression = $"(ISNULL(Level5, 0){plusMinusSQL})";
                                    break;
                                case "RETAILZONE":
                                    // Example: a NULL RetailZone with a Retail of 9.99 gives 9.99;
                                    // with both NULL, CurrentPrice is used.
                                    actionExpression = $"(COALESCE(RetailZone, Retail, CurrentPrice){plusMinusSQL})";
                                    break;
                                case "LEVEL1ZONE":
                                    actionExpression = $"(COALESCE(Level1Zone, Level1, CurrentPrice){plusMinusSQL})";
                                    break;
                                case "LEVEL2ZONE":
                                    actionExpression = $"(COALESCE(Level2Zone, Level2, CurrentPrice){plusMinusSQL})";
                                    break;
                                case "LEVEL3ZONE":
                                    actionExpression = $"(COALESCE(Level3Zone, Level3, CurrentPrice){plusMinusSQL})";
                                    break;
                                case "LEVEL4ZONE":
                                    actionExpression = $"(COALESCE(Level4Zone, Level4, CurrentPrice){plusMinusSQL})";
                                    break;
                                case "LEVEL5ZONE":
                                    actionExpression = $"(COALESCE(Level5Zone, Level5, CurrentPrice){plusMinusSQL})";
                                    break;
                                case "CURRENTPRICE":
                                case "KEEPCURRENTPRICE":
                                    // With no add/subtract action, keeping the current price is
                                    // written as the literal 0. With one, the current price is
                                    // adjusted by the suffix. REMOVECHANGE below also writes 0.
                                    actionExpression = string.IsNullOrEmpty(plusMinusAction)
                                        ? "0" : $"(ISNULL(CurrentPrice, 0){plusMinusSQL})";
                                    break;
                                case "FUTUREPRICE":
                                    actionExpression = $"(ISNULL(FuturePrice, 0){plusMinusSQL})";
                                    break;
                                case "STORECOST":
                                    // Store cost uses a nonzero StoreCost, else Cost when it is
                                    // not NULL (even a zero Cost), else .00.
                                    actionExpression = $"(COALESCE(Nullif(StoreCost, 0), Cost, .00){plusMinusSQL})";
                                    break;
                                case "REMOVECHANGE":
                                    actionExpression = "0";
                                    break;
                                case "SYBEFEN_MSURETAIL":
                                    actionExpression = $"(ISNULL(Sybefen_MSURetail, 0){plusMinusSQL})";
                                    break;
                                case "SYBEFEN_MAPPRICEAMT":
                                    actionExpression = $"(ISNULL(Sybefen_MapPriceAmt, 0){plusMinusSQL})";
                                    break;
                                case "SYBEFEN_IMAPPRICEAMT":
                                    actionExpression = $"(ISNULL(Sybefen_ImapPriceAmt, 0){plusMinusSQL})";
                                    break;
                                case "LISTPRICE":
                                    actionExpression = $"(ISNULL(ListPrice, 0){plusMinusSQL})";
                                    break;
                                case "MFGCOST":
                                    actionExpression = $"(ISNULL(MfgCost, 0){plusMinusSQL})";
                                    break;
                                case "SNAPSHOTMARGIN":
                                    // Uses the margin captured when the Strategy was saved and writes the
                                    // recalculated Future Price as a normal Strategy step. Guarded by the
                                    // snapshot request; without one the current price is kept.
                                    actionExpression = marginSnapshotRequest != null
                                        ? $"(CASE WHEN ISNULL(marginSnapshot.CalculatedMargin,0) > 0 AND ISNULL([{mainTableName}].Cost,0) > 0 THEN CAST([{mainTableName}].Cost / (1 - marginSnapshot.CalculatedMargin) as decimal(12,2)) ELSE 0.00 END{plusMinusSQL})"
                                        : $"(ISNULL(CurrentPrice, 0){plusMinusSQL})";
                                    break;
                                default:
                                    // The prefix tests below use the argument as written rather
                                    // than upper-cased, so only the exact prefixes MARGIN,
                                    // COSTBREAK, SKU and Comp match. Any other argument leaves the
                                    // expression empty.
                                    if (actionParts[1].StartsWith("MARGIN")) // ex. MARGIN30
                                    {
                                        // "Cost" is the strategy's resolved cost basis, not a hardcoded alias.
                                        string marginValue = actionParts[1].Replace("%", string.Empty).Replace("MARGIN", string.Empty).Replace(":", string.Empty).Trim();

                                        if (!decimal.TryParse(marginValue, out decimal margin))
                                        {
                                            return Result<string>.Failure(new FormatException($"Strategy action '{futurePriceAction}' has an empty or invalid margin value: '{marginValue}'"));
                                        }
                                        else
                                        {
                                            // This uses the same percent-to-fraction formula as
                                            // ACTIONSETMARGIN, with the same cost basis and tax
                                            // multiplier.
                                            actionExpression = $"(CAST(({marginCostSql} / (1 - ({margin} * .01))) * (ISNULL(TaxRate,1)) as decimal(18,2)){plusMinusSQL}) ";
                                        }
                                    }
                                    else if (actionParts[1].StartsWith("COSTBREAK")) // ex. COSTBREAKMODEL3
                                    {
                                        // The model name is the rest of the argument after
                                        // COSTBREAK, so 'COSTBREAKMODEL3' looks up model 'MODEL3'.
                                        string costBreakName = actionParts[1].Substring("COSTBREAK".Length);
                                        var costBreakSqlResult = BuildCostBreakSQL(costBreakName, mainTableName, plusMinusSQL, pointOfSaleSystemType);
                                        if (!costBreakSqlResult.IsSuccess)
                                        {
                                            // A failure from the cost-break builder is passed on
                                            // with its first exception, or with a generic one if
                                            // it carries none.
                                            return Result<string>.Failure(costBreakSqlResult.Exceptions.FirstOrDefault() ?? new InvalidOperationException("Cost break SQL generation failed."));
                                        }
                                        actionExpression = costBreakSqlResult.Value;
                                    }
                                    else if (actionParts[1].StartsWith("SKU") || actionParts[1].StartsWith("Comp"))
                                    {
                                        // An argument starting with SKU names a column directly:
                                        // 'SKURetail' becomes (Retail followed by the suffix) with
                                        // no NULL guard. A 'Comp' argument is itself the column
                                        // name and reads NULL as 0. Either name is written into
                                        // the SQL without brackets or quotes.
                                        string fieldName = actionParts[1];
                                        if (fieldName.StartsWith("SKU"))
                                        {
                                            fieldName = fieldName.Substring("SKU".Length);
                                            actionExpression = $"({fieldName}{plusMinusSQL}) ";
                                        }
                                        else
                                        {
                                            actionExpression = $"(ISNULL({fieldName}, 0){plusMinusSQL}) ";
                                        }
                                    }
                                    break;
                            }
                            break;
                        case "ACTIONROUNDING":
                            // Rounding SQL comes from RoundingSql.Rounding_Basic, given the table
                            // name, the FuturePrice column and the rule text; no add/subtract
                            // suffix is appended here.
                            string roundingRule = actionParts[1];
                            actionExpression = RoundingSql.Rounding_Basic(mainTableName, "FuturePrice", roundingRule);
                            break;
                        default:
                            break;
                    }
                    // With noDecreases, any result below CurrentPrice is replaced by CurrentPrice.
                    // Example: an expression of 9.50 with a current price of 10 gives 10, and a 0
                    // from REMOVECHANGE also gives CurrentPrice wherever that is positive. An
                    // empty expression is not wrapped.
                    if (!string.IsNullOrEmpty(actionExpression) && noDecreases == true)
                    {
                        futurePriceEquals = $"CASE WHEN {actionExpression} < CurrentPrice THEN CurrentPrice ELSE {actionExpression} END ";
                    }
                    else
                    {
                        futurePriceEquals = actionExpression ?? string.Empty;
                    }
                }
                catch (Exception exception)
                {
                    // Any exception inside an action, such as a missing argument, is logged with
                    // the action text and ends the whole call with a failure.
                    logger.LogError(exception, "Error in GetFuturePriceEqualsSQL for Action " + futurePriceAction);
                    return Result<string>.Failure(exception);
                }
            }

            // An empty list, or one holding only ACTIONMINMAX and ACTIONMARGINCOST entries,
            // returns a successful empty string.
            return Result<string>.Success(futurePriceEquals);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Build", "EXTEXP0001:Type is for evaluation purposes only and is subject to change or removal in future updates.", Justification = "<Pending>")]
        public string Select_MainTableSQL(string mainTableName, System.Collections.Generic.List<string>? fields = null)
        {
            // Builds only the SELECT list and FROM clause, with the table aliased as main.
            // Example: fields Sku and Retail on table Items give 'SELECT main.[Sku] ',
            // ',main.[Retail] ' and 'FROM [Items] main ', each on its own line. A null or empty
            // list selects main.*.
            var sbSQL = new System.Text.StringBuilder();
            sbSQL.Append($"SELECT ");
            if (fields == null || fields.Count == 0)
            {
                sbSQL.Append($"main.* ");  //would like to use main.ID and main.SKU but some tables don't have these fields
            }
            else
            {
                foreach (string field in fields)
                {
                    if (fields.IndexOf(field) > 0)
                    {
                        sbSQL.Append($",");
                    }
                    sbSQL.AppendLine($"main.[{field}] ");
                }
            }
            sbSQL.AppendLine($"FROM [{mainTableName}] main ");
            return sbSQL.ToString();
        }

        /// <summary>
        /// Returns the SQL pattern comparison operator for a filter value that carries SQL wildcards
        /// (i.e. contains '%'), or null for an exact value so the caller uses the '='/'<>' constructs.
        ///   INCLUDE  contains '%'  -> LIKE
        ///   EXCLUDE  contains '%'  -> NOT LIKE
        /// The pattern joiner (firstBool) is decided by the caller; only the operator changes here.
        /// </summary>
        internal static string? PatternOperatorOrNull(string filterValue, MMListSelectionType selectionType)
        {
            // Example: 'ab%' with EXCLUDE returns NOT LIKE, while 'ab' returns null and the caller
            // keeps its '=' or '<>'.
            if (!filterValue.Contains('%'))
                return null;
            return selectionType == MMListSelectionType.EXCLUDE ? "NOT LIKE" : "LIKE";
        }

        /// <summary>
        /// True when the filter value is a pure '%' wildcard (e.g. '%'), which SQL LIKE treats as
        /// "everything". Comparing NOT equal to it yields no rows, so these entries are skipped rather
        /// than filtering. A value that mixes '%' with text is a real partial match and is not all-wildcard.
        /// </summary>
        internal static bool IsMatchEverythingPattern(string filterValue)
        {
            // Example: '%' and '%%%' are all-wildcard, while 'a%' and the empty string are not.
            // Blank values therefore reach the BLANK handling in StepQuerySQL.
            return filterValue.Length > 0 && filterValue.All(c => c == '%');
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Build", "EXTEXP0001:Type is for evaluation purposes only and is subject to change or removal in future updates.", Justification = "<Pending>")]
        public string StepQuerySQL(Dictionary<string, List<string>> filterListDictionary, string filterKey, Type filterType, string tableNameOrAlias)
        {
            // Returns one parenthesized predicate for a single filter field, or an empty string
            // when nothing applies. The saved values are read from filterListDictionary under the
            // key as given, including any leading '-'. The filter type picks one of five branches:
            // numeric, date, bool, Y/N text or plain text. The numeric, date and bool branches use
            // only the first saved value, split on '~' into an operator and up to two operands.
            var sb = new System.Text.StringBuilder();
            try
            {
                var orginalFilterKey = filterKey;
                MMListSelectionType mmListSelectionType = MMListSelectionType.INCLUDE;
                if (filterKey.StartsWith('-')) // Exclude filter fields appear with a leading '-' (e.g. -Upc, -Retail); lookups use the bare field name.
                {
                    filterKey = filterKey.Substring(1);
                    mmListSelectionType = MMListSelectionType.EXCLUDE;
                }
                // Qualify with the table/alias when one is supplied.
                string fieldSql = string.IsNullOrEmpty(tableNameOrAlias) ? filterKey : $"[{tableNameOrAlias}].[{filterKey}]";
                // Currency fields are rounded to two places on both sides of the comparison, so a
                // stored 4.999 equals a filter of 5.00.
                var isCurrencyValue = this.IsCurrencyValue(filterKey);
                if (isCurrencyValue)
                {
                    fieldSql = $"ROUND({fieldSql}, 2)";
                }
                if (filterType == typeof(decimal) || filterType == typeof(decimal?) || filterType == typeof(double) || filterType == typeof(double?) || filterType == typeof(int) || filterType == typeof(int?))
                {
                    // Example: 'GREATER~25' splits into an operator and one operand, and
                    // 'GREATERLESS~10~20' carries a low and a high bound. An operand that does not
                    // parse as a number is taken as the name of another column to compare against.
                    string[] filterParts = filterListDictionary[orginalFilterKey].First().Split('~');
                    decimal originalDecimalValue = 0.00M;
                    decimal setDecimalValue = 0.00M;
                    string originalValueSource = string.Empty;
                    string setValueSource = string.Empty;
                    if (filterParts.Length >= 2)
                    {
                        // GetFieldStatus maps 'Price' to FuturePrice and passes other text
                        // through, so 'EQUAL~Price' compares with the FuturePrice column. These
                        // column names are taken from the raw parts, before any scaling below.
                        originalValueSource = GetFieldStatus(filterParts[1]);
                    }
                    if (filterParts.Length == 3)
                    {
                        setValueSource = GetFieldStatus(filterParts[2]);
                    }
                    // Variance fields: the entered values are scaled by 100 before comparing.
                    var absolutePriceField = (
                                        filterKey == "CPSybefenRetailVar" ||
                                                filterKey == "FPSybefenRetailVar" ||
                                                filterKey == "CPFPVar" ||
                                                filterKey == "CPL1Var" ||
                                                filterKey == "FPL1Var" ||
                                                filterKey == "CPL2Var" ||
                                                filterKey == "FPL2Var" ||
                                                filterKey == "C1CPVar" ||
                                                filterKey == "C1FPVar" ||
                                                filterKey == "C2CPVar" ||
                                                filterKey == "C2FPVar" ||
                                                filterKey == "C3CPVar" ||
                                                filterKey == "C3FPVar" ||
                                                filterKey == "C4CPVar" ||
                                                filterKey == "C4FPVar" ||
                                                filterKey == "C5CPVar" ||
                                                filterKey == "C5FPVar");
                    // CPFPDif is a signed difference: a bound applies to both sides of zero.
                    var signedPercentField = filterKey == "CPFPDif";
                    // Margin filters entered as whole percentages become two-decimal fractions: 30
                    // becomes 0.30, while 0.3 (not above 1) is left as typed.
                    if (filterKey == "CMargin" || filterKey == "FMargin")
                    {
                        decimal.TryParse(filterParts[1], out decimal cm);
                        if (cm > 1) 
                        {
                            decimal cmValue = cm / 100; filterParts[1] = cmValue.ToString("n2");
                        }

                        if (filterParts.Length > 2)
                        {
                            decimal.TryParse(filterParts[2], out decimal dm);
                            if (dm > 1) 
                            { 
                                decimal dmValue = dm / 100; filterParts[2] = dmValue.ToString("n2"); 
                            }
                        }
                    }
                    // Example for the variance fields: 0.05 is written as 5.00 and 12 as 1200. A
                    // value that does not parse is left as text and is later treated as a column
                    // name.
                    if (absolutePriceField)
                    {
                        if (decimal.TryParse(filterParts[1], out decimal atp))
                        {
                            decimal atpValue = atp * 100; filterParts[1] = atpValue.ToString("G");
                        }
                        if (filterParts.Length > 2 && decimal.TryParse(filterParts[2], out decimal dtp))
                        {
                            decimal dtpValue = dtp * 100; filterParts[2] = dtpValue.ToString("G");
                        }
                    }
                    if (string.IsNullOrEmpty(originalValueSource)) // an operator with no compare value compares the column to itself (matches nothing for > and <)
                    {
                        originalValueSource = this.GetFieldStatus(filterKey);
                        logger.LogWarning("StepQuerySQL: filter '{FilterKey}' has operator '{Operator}' with no comparison value; comparing the column to itself, which matches no rows. The saved comparison field is most likely absent from the current column view.", filterKey, filterParts[0]);
                    }
                    // For each operator, a numeric first operand is written as a literal.
                    // Otherwise the operand names a column, and ISNULL(column,0) <> 0 is added, so
                    // rows where that column is NULL or zero are left out in both the include and
                    // exclude forms. An exclusion writes the complement of the operator.
                    switch (filterParts[0])
                    {
                        case "EQUAL":
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue))
                            {
                                // Example: EQUAL~5 on a currency field gives ROUND(field, 2) =
                                // ROUND(5,2); as an exclusion it uses <> instead.
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    if (sb.Length > 0)
                                    {
                                        sb.Append(" AND ");
                                    }
                                    sb.Append($"{fieldSql} <> {originalValueSql}");
                                }
                                else
                                {
                                    if (sb.Length > 0)
                                    {
                                        sb.Append(" OR ");
                                    }
                                    sb.Append($"{fieldSql} = {originalValueSql}");
                                }

                            }
                            else
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    if (sb.Length > 0)
                                    {
                                        sb.Append(" AND ");
                                    }
                                    // Example: '-Retail' with 'EQUAL~Level1' keeps rows whose
                                    // Retail differs from a nonzero Level1.
                                    sb.Append($"{fieldSql} <> {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                                else
                                {
                                    if (sb.Length > 0)
                                    {
                                        sb.Append(" OR ");
                                    }
                                    sb.Append($"{fieldSql} = {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                            }
                            break;
                        case "GREATER":
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    if (signedPercentField)
                                    {
                                        // For the signed CPFPDif field, excluding GREATER 5 keeps
                                        // the band from -5 to 5 inclusive, which is the complement
                                        // of the two-sided include below.
                                        sb.Append($"({fieldSql} <= {originalValueSql} AND {fieldSql} >= -{originalValueSql})"); // Inside the positive-and-negative band
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} <= {originalValueSql}"); // Greater than 25 excluded means <= 25 stays.
                                    }
                                }
                                else
                                {
                                    // Example: CPFPDif or a variance field with GREATER 5 includes
                                    // values above 5 or below -5. The OR is not parenthesized
                                    // here. The whole step is wrapped in parentheses at the end,
                                    // which keeps it together when WhereMainTableSQL joins steps
                                    // with AND.
                                    if (absolutePriceField || signedPercentField) // Variance and signed difference fields match either side, not just positive
                                    {
                                        sb.Append($"{fieldSql} > {originalValueSql} OR {fieldSql} < -{originalValueSql}");
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} > {originalValueSql}");
                                    }
                                }
                            }
                            else
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{fieldSql} <= {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                                else
                                {
                                    sb.Append($"{fieldSql} > {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                            }
                            break;
                        case "GREATEREQUAL":
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    if (signedPercentField)
                                    {
                                        // For CPFPDif, GREATEREQUAL 5 includes values at or beyond
                                        // 5 on either side, and its exclusion keeps the open band
                                        // -5 to 5. For this operator only CPFPDif is two-sided;
                                        // variance fields compare one-sided.
                                        sb.Append($"({fieldSql} < {originalValueSql} AND {fieldSql} > -{originalValueSql})"); 
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} < {originalValueSql}");
                                    }
                                }
                                else
                                {
                                    if (signedPercentField) 
                                    {
                                        sb.Append($"({fieldSql} >= {originalValueSql} OR {fieldSql} <= -{originalValueSql})");
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} >= {originalValueSql}");
                                    }
                                }
                            }
                            else
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{fieldSql} < {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                                else
                                {
                                    sb.Append($"{fieldSql} >= {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                            }
                            break;
                        case "LESS":
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    if (signedPercentField)
                                    {
                                        // For CPFPDif, LESS 5 includes the open band between -5
                                        // and 5, and its exclusion keeps values at 5 or above and
                                        // at -5 or below.
                                        sb.Append($"({fieldSql} >= {originalValueSql} OR {fieldSql} <= -{originalValueSql})"); 
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} >= {originalValueSql}");
                                    }
                                }
                                else
                                {
                                    if (signedPercentField)
                                    {
                                        sb.Append($"({fieldSql} < {originalValueSql} AND {fieldSql} > -{originalValueSql})"); 
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} < {originalValueSql}");
                                    }
                                }
                            }
                            else
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{fieldSql} >= {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                                else
                                {
                                    sb.Append($"{fieldSql} < {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                            }
                            break;
                        case "LESSEQUAL":
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    if (signedPercentField)
                                    {
                                        // For CPFPDif, LESSEQUAL 5 includes -5 to 5 inclusive, and
                                        // its exclusion keeps values beyond either end.
                                        sb.Append($"({fieldSql} > {originalValueSql} OR {fieldSql} < -{originalValueSql})"); 
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} > {originalValueSql}");
                                    }
                                }
                                else
                                {
                                    if (signedPercentField)
                                    {
                                        sb.Append($"({fieldSql} <= {originalValueSql} AND {fieldSql} >= -{originalValueSql})"); 
                                    }
                                    else
                                    {
                                        sb.Append($"{fieldSql} <= {originalValueSql}");
                                    }
                                }
                            }
                            else
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{fieldSql} > {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                                else
                                {
                                    sb.Append($"{fieldSql} <= {originalValueSource} AND ISNULL({originalValueSource},0) <> 0");
                                }
                            }
                            break;
                        // The branches depend on which bounds parse as numbers: both, only the low
                        // one, only the high one, or neither. A bound that doesn't parse is used
                        // as a column name and guarded by a nonzero test.
                        case "GREATERLESS":
                            // GREATERLESS is an exclusive range (low, high). Its exclusion is
                            // written as <= low OR >= high.
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue) && decimal.TryParse(filterParts[2], out setDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                var setValueSql = isCurrencyValue ? $"ROUND({setDecimalValue},2)" : $"{setDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"({fieldSql} <= {originalValueSql} OR {fieldSql} >= {setValueSql})");
                                }
                                else
                                {
                                    // Example: GREATERLESS~10~20 includes rows strictly between 10
                                    // and 20, and its exclusion keeps rows at or below 10 or at or
                                    // above 20.
                                    sb.Append($"{fieldSql} > {originalValueSql} AND {fieldSql} < {setValueSql}");
                                }
                            }
                            else if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue) && !decimal.TryParse(filterParts[2], out setDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    // Example: GREATERLESS~10~Level2 includes rows above 10 and
                                    // below a nonzero Level2.
                                    sb.Append($"({fieldSql} <= {originalValueSql} OR {fieldSql} >= {setValueSource}) AND {setValueSource} <> 0");
                                }
                                else
                                {
                                    sb.Append($"{fieldSql} > {originalValueSql} AND {fieldSql} < {setValueSource} AND {setValueSource} <> 0");
                                }
                            }
                            else if (filterParts.Length > 1 && !decimal.TryParse(filterParts[1], out originalDecimalValue) && decimal.TryParse(filterParts[2], out setDecimalValue))
                            {
                                var setValueSql = isCurrencyValue ? $"ROUND({setDecimalValue},2)" : $"{setDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"({fieldSql} <= {originalValueSource} OR {fieldSql} >= {setValueSql}) AND ISNULL({originalValueSource},0) <> 0");
                                }
                                else
                                {
                                    sb.Append($"{fieldSql} > {originalValueSource} AND {fieldSql} < {setValueSql} AND ISNULL({originalValueSource},0) <> 0");
                                }
                            }
                            else // we don't have any information
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"(({fieldSql} <= {originalValueSource}) OR ({fieldSql} >= {setValueSource})) AND (ISNULL({originalValueSource},0) <> 0) AND ({setValueSource} <> 0)");
                                }
                                else
                                {
                                    sb.Append($"({fieldSql} > {originalValueSource}) AND ({fieldSql} < {setValueSource}) AND (ISNULL({originalValueSource},0) <> 0) AND ({setValueSource} <> 0)");
                                }
                            }
                            break;
                        case "LESSGREATER":
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue) && decimal.TryParse(filterParts[2], out setDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                var setValueSql = isCurrencyValue ? $"ROUND({setDecimalValue},2)" : $"{setDecimalValue}";
                                // Example: LESSGREATER~10~20 gives (x > 10) AND (x < 20).
                                sb.Append($"({fieldSql} > {originalValueSql}) AND ({fieldSql} < {setValueSql})");
                            }
                            else // we don't have any information
                            {
                                sb.Append($"({fieldSql} <= {originalValueSource}) AND ({fieldSql} >= {setValueSource})");
                            }
                            break;
                        case "GREATERLESSEQUAL":
                            if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue) && decimal.TryParse(filterParts[2], out setDecimalValue))
                            {
                                // Example: GREATERLESSEQUAL~10~20 includes values from 10 to 20
                                // inclusive.
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                var setValueSql = isCurrencyValue ? $"ROUND({setDecimalValue},2)" : $"{setDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"({fieldSql} < {originalValueSql}) AND ({fieldSql} > {setValueSql})");
                                }
                                else
                                {
                                    sb.Append($"({fieldSql} >= {originalValueSql}) AND ({filterKey} <= {setValueSql})");
                                }
                            }
                            else if (filterParts.Length > 1 && decimal.TryParse(filterParts[1], out originalDecimalValue) && !decimal.TryParse(filterParts[2], out setDecimalValue))
                            {
                                var originalValueSql = isCurrencyValue ? $"ROUND({originalDecimalValue},2)" : $"{originalDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} < {originalValueSql} AND {filterKey} > {setValueSource} AND {setValueSource} <> 0");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} >= {originalValueSql} AND {filterKey} <= {setValueSource} AND {setValueSource} <> 0");
                                }
                            }
                            else if (filterParts.Length > 1 && !decimal.TryParse(filterParts[1], out originalDecimalValue) && decimal.TryParse(filterParts[2], out setDecimalValue))
                            {
                                var setValueSql = isCurrencyValue ? $"ROUND({setDecimalValue},2)" : $"{setDecimalValue}";
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} < {originalValueSource} AND {filterKey} > {setValueSql} AND ISNULL({originalValueSource},0) <> 0");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} >= {originalValueSource} AND {filterKey} <= {setValueSql} AND ISNULL({originalValueSource},0) <> 0");
                                }
                            }
                            else // we don't have any information
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} < {originalValueSource} AND {filterKey} > {setValueSource} AND ISNULL({originalValueSource},0) <> 0 AND {setValueSource} <> 0");
                                }
                                else
                                {
                                    sb.Append($"({filterKey} <= {originalValueSource}) AND ({filterKey} >= {setValueSource}) AND (ISNULL({originalValueSource},0) <> 0) AND ({setValueSource} <> 0)");
                                }
                            }
                            break;
                        default:
                            // An unrecognized operator returns an empty string at once, so this
                            // field adds no condition.
                            return string.Empty;
                    }
                }
                else if (filterType == typeof(DateTime) || filterType == typeof(DateTime?))
                {
                    // Date comparisons use the bare field name rather than the table-qualified
                    // fieldSql. EQUAL through LESSEQUAL need one date operand. The two range
                    // operators need exactly three parts, and otherwise add nothing, so the step
                    // comes back empty.
                    string[] filterParts = filterListDictionary[orginalFilterKey].First().Split('~');
                    switch (filterParts[0])
                    {
                        case "EQUAL":
                            if (filterParts.Length > 1)
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    // Dates are re-rendered by SqlDateText and passed to CONVERT as
                                    // text.
                                    sb.Append($"{filterKey} <> CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} = CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                            }
                            break;
                        case "GREATER":
                            if (filterParts.Length > 1)
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} <= CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} > CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                            }
                            break;
                        case "GREATEREQUAL":
                            if (filterParts.Length > 1)
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} < CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} >= CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                            }
                            break;
                        case "LESS":
                            if (filterParts.Length > 1)
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} >= CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} < CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                            }
                            break;
                        case "LESSEQUAL":
                            if (filterParts.Length > 1)
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} > CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} <= CONVERT(datetime, '{SqlDateText(filterParts[1])}')");
                                }
                            }
                            break;
                        case "GREATERLESS":
                            if (filterParts.Length == 3)
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} <= CONVERT(datetime, '{SqlDateText(filterParts[1])}') AND {filterKey} >= CONVERT(datetime, '{SqlDateText(filterParts[2])}')");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} > CONVERT(datetime, '{SqlDateText(filterParts[1])}') AND {filterKey} < CONVERT(datetime, '{SqlDateText(filterParts[2])}')");
                                }
                            }
                            break;
                        case "GREATERLESSEQUAL":
                            if (filterParts.Length == 3)
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"{filterKey} < CONVERT(datetime, '{SqlDateText(filterParts[1])}') AND {filterKey} > CONVERT(datetime, '{SqlDateText(filterParts[2])}')");
                                }
                                else
                                {
                                    sb.Append($"{filterKey} >= CONVERT(datetime, '{SqlDateText(filterParts[1])}') AND {filterKey} <= CONVERT(datetime, '{SqlDateText(filterParts[2])}')");
                                }
                            }
                            break;
                        default:
                            return string.Empty;
                    }
                }
                else if (filterType == typeof(bool) || filterType == typeof(bool?))
                {
                    // Yes and Y (in any case) and 1 give 1, as does any text bool.TryParse reads
                    // as true, such as 'True'. Everything else, including unreadable text, gives
                    // 0. Example: excluding 'No' writes the bare field name followed by <> 0.
                    string[] filterParts = filterListDictionary[orginalFilterKey].First().Split('~');
                    int intBoolean = 0;
                    string boolString = filterParts[0];

                    if (boolString.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                        boolString.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                        boolString.Equals("1"))
                    {
                        intBoolean = 1;
                    }
                    else if (!boolString.Equals("No", StringComparison.OrdinalIgnoreCase) &&
                             !boolString.Equals("N", StringComparison.OrdinalIgnoreCase) &&
                             !boolString.Equals("0") &&
                             bool.TryParse(boolString, out bool parsedBool) && parsedBool)
                    {
                        intBoolean = 1;
                    }

                    if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                    {
                        sb.Append($"{filterKey} <> {intBoolean}");
                    }
                    else
                    {
                        sb.Append($"{filterKey} = {intBoolean}");
                    }
                }
                else if (TypeConverterHelper.IsStringBooleanField(filterKey))
                {
                    // Text columns storing "Y"/"N", not a .NET bool: normalize the display value to the stored code before comparing.
                    string[] filterParts = filterListDictionary[orginalFilterKey].First().Split('~');
                    // NormalizeBooleanValue decides the stored code: a result of 'Yes' compares
                    // with 'Y', and anything else compares with 'N'. The exclusion wraps the
                    // column in ISNULL so rows holding NULL stay in the result.
                    string storedValue = TypeConverterHelper.NormalizeBooleanValue(filterParts[0]) == "Yes" ? "Y" : "N";
                    if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                    {
                        sb.Append($"ISNULL({fieldSql}, '') <> '{storedValue}'");
                    }
                    else
                    {
                        sb.Append($"{fieldSql} = '{storedValue}'");
                    }
                }
                else
                {
                    // Plain-text filters use every saved value for the key, not only the first.
                    var filterValueList = filterListDictionary[orginalFilterKey];
                    // IN() only when every value is a plain literal: blank values, 'Like:' patterns and '*' wildcards take the per-value path.
                    var hasPatternValue = filterValueList.Any(f =>
                        string.IsNullOrEmpty(f) || f.Equals("BLANK", StringComparison.OrdinalIgnoreCase) ||
                        f.StartsWith("Like:", StringComparison.OrdinalIgnoreCase) || f.Contains('*'));
                    // PSRule is excluded from IN(): a saved filter can hold both the name and the bare
                    // index as separate entries, so each entry goes per-value below and
                    // ResolvePSRuleForms checks it against BOTH forms.
                    if (filterKey != "PSRule" && !hasPatternValue && filterValueList.Count > 10)
                    {
                        // IN() beats a giant OR-chain; values are chunked at 1000 per IN().
                        var quoted = filterValueList.Select(f => "'" + f.Replace("'", "''").Trim() + "'").ToList();
                        // Example: 2,500 values give three IN lists of 1,000, 1,000 and 500,
                        // joined by OR for an include, or NOT IN lists joined by AND for an
                        // exclude, with the column wrapped in ISNULL so NULL rows are kept. Ten
                        // values or fewer use the per-value path, as does any list containing a
                        // blank, BLANK, Like: or '*' value.
                        if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                        {
                            for (int chunkStart = 0; chunkStart < quoted.Count; chunkStart += 1000)
                            {
                                if (chunkStart > 0) sb.Append(" AND ");
                                var chunkValues = string.Join(",", quoted.Skip(chunkStart).Take(1000));
                                sb.Append($"ISNULL({fieldSql}, '') NOT IN ({chunkValues})");
                            }
                        }
                        else
                        {
                            for (int chunkStart = 0; chunkStart < quoted.Count; chunkStart += 1000)
                            {
                                if (chunkStart > 0) sb.Append(" OR ");
                                var chunkValues = string.Join(",", quoted.Skip(chunkStart).Take(1000));
                                sb.Append($"{fieldSql} IN ({chunkValues})");
                            }
                        }
                    }
                    else
                    {
                        foreach (var filterValue in filterValueList)
                        {
                            // Single quotes are doubled and spaces trimmed before any pattern
                            // handling. The joiner and operator are set per value: AND with <> to
                            // exclude, OR with = to include.
                            var unQuotedfilterValue = string.IsNullOrEmpty(filterValue) ? string.Empty : filterValue.Replace("'", "''").Trim();
                            var firstBool = mmListSelectionType == MMListSelectionType.EXCLUDE ? "AND" : "OR";
                            var secondBool = mmListSelectionType == MMListSelectionType.EXCLUDE ? "<>" : "=";
                            // A typed Like: pattern is rewritten so '*' is the wildcard in filters; '%' works too. The pattern operator is LIKE / NOT LIKE when the value carries '%'.
                            if (unQuotedfilterValue.StartsWith("Like:")) //support SQL LIKE when prefixed with Like:
                            {
                                // Example: 'Like:ab*' becomes 'ab%' and compares with LIKE, or NOT
                                // LIKE to exclude. 'Like:abc' has no '%' after rewriting and keeps
                                // = or <>. This branch matches the prefix only as written,
                                // 'Like:'.
                                unQuotedfilterValue = unQuotedfilterValue.Substring(5).Replace('*', '%');
                                secondBool = PatternOperatorOrNull(unQuotedfilterValue, mmListSelectionType) ?? secondBool;
                            }
                            else if (unQuotedfilterValue.Contains('*'))
                            {
                                // A bare '*' value is handled the same way: 'ab*' becomes LIKE
                                // 'ab%', and a lone '*' becomes '%' and is skipped below.
                                unQuotedfilterValue = unQuotedfilterValue.Replace('*', '%');
                                secondBool = PatternOperatorOrNull(unQuotedfilterValue, mmListSelectionType) ?? secondBool;
                            }
                            // A pure '%' pattern matches everything, so it adds no condition.
                            if (IsMatchEverythingPattern(unQuotedfilterValue))
                            {
                                // A skipped value writes no joiner. If every value is skipped, the
                                // step returns an empty string and the field imposes no condition.
                                continue;
                            }
                            if (sb.Length > 0)
                            {
                                sb.Append($" {firstBool} ");
                            }
                            // An empty value or BLANK matches empty or NULL columns when included,
                            // and requires a non-empty, non-NULL value when excluded.
                            if (unQuotedfilterValue.Equals("BLANK", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(unQuotedfilterValue))
                            {
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    sb.Append($"(ISNULL({fieldSql}, '') <> '' AND {fieldSql} IS NOT NULL)");
                                }
                                else
                                {
                                    sb.Append($"(ISNULL({fieldSql}, '') = '' OR {fieldSql} IS NULL)");
                                }
                            }
                            else
                            {
                                // Only PSRule with an exact = or <> comparison takes the
                                // name/index path; a PSRule LIKE pattern falls through to the
                                // plain comparison below.
                                if (filterKey == "PSRule" && (secondBool == "=" || secondBool == "<>"))
                                {
                                    // PSRule columns store the name OR the bare index number. Compare the
                                    // column to both forms in the ISNULL-wrapped form so <> keeps rows
                                    // with a NULL column.
                                    var (ruleName, ruleIndex) = ResolvePSRuleForms(unQuotedfilterValue);
                                    sb.Append(BuildPSRuleComparisonSql(fieldSql, unQuotedfilterValue, ruleName, ruleIndex, mmListSelectionType));
                                    continue;
                                }
                                if (mmListSelectionType == MMListSelectionType.EXCLUDE)
                                {
                                    // The exclusion compares ISNULL(column, '') so rows with a
                                    // NULL column stay in the result, since NULL <> 'x' is not
                                    // true in SQL. The include form needs no such guard.
                                    sb.Append($"ISNULL({fieldSql}, '') {secondBool} '{unQuotedfilterValue}'");
                                }
                                else
                                {
                                    sb.Append($"{fieldSql} {secondBool} '{unQuotedfilterValue}'");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure is written to the console and passed on, so a filter that cannot be
                // built, such as an unreadable date or a range with one bound, never drops out of
                // the clause.
                Console.WriteLine(MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()), exception.Message);
                throw;
            }
            // Nothing written, for example when every value is skipped or a date range lacks its
            // second date, returns an empty string, and WhereMainTableSQL then leaves the field
            // out.
            if (sb.Length == 0)
            {
                return string.Empty; // we're not selecting anything;
            }
            // The whole step is wrapped in parentheses so internal ORs stay grouped when steps are
            // joined with AND. Any FMargin reference is then replaced with a call to
            // dbo.CalculateFuturePriceMargin on the price, cost and tax columns: the
            // [mm]-qualified form when the alias is mm, otherwise the unqualified column names.
            string fixedQuery = $"({sb.ToString()})";
            if (fixedQuery.Contains("[mm].[FMargin]", StringComparison.OrdinalIgnoreCase))
            {
                fixedQuery = fixedQuery.Replace("[mm].[FMargin]", "dbo.CalculateFuturePriceMargin([mm].[CurrentPrice], [mm].[FuturePrice], [mm].[Cost], [mm].[TaxRate])");
            }
            else if (fixedQuery.Contains("FMargin", StringComparison.OrdinalIgnoreCase))
            {
                fixedQuery = fixedQuery.Replace("FMargin", "dbo.CalculateFuturePriceMargin(CurrentPrice, FuturePrice, Cost, TaxRate)");
            }
            return fixedQuery;
        }

        /// <summary>
        /// A filter date re-rendered in the unseparated yyyyMMdd form, which CONVERT reads the
        /// same whatever the server's language.
        /// </summary>
        private static string SqlDateText(string filterDate) =>
            DateTime.Parse(filterDate).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns only the UPDATE [table] line and a newline; no SET or WHERE is added here.
        /// </summary>
        public string UpdateTableSQL(string tableName)
        {
            var sbSQL = new System.Text.StringBuilder();
            sbSQL.AppendLine($"UPDATE [{tableName}] ");
            return sbSQL.ToString();
        }

        /// <summary>
        /// Assembles the AND-joined WHERE predicates for the main-table scan: one StepQuerySQL step per
        /// filter field; a grain key contributes its grain scope SQL instead.
        /// </summary>
        public string WhereMainTableSQL(Dictionary<string, List<string>> inFilterList, string tableNameOrAlias = "")
        {
            // Example: filters for Dept and -Retail give '(Dept step) AND (Retail step)'. The key
            // ALL is ignored, and fields whose step comes back empty add nothing. The space
            // written before the first step is removed by the final Trim, and an empty dictionary
            // gives an empty string.
            var sb = new System.Text.StringBuilder();
            foreach (var field in inFilterList.Keys.Where(x => x != "ALL"))
            {
                string stepSQL;
                if (SingleMainTablePolicy.IsGrainKey(field))
                {
                    // Grain keys skip the type lookup. Their SQL comes from
                    // SingleMainTablePolicy.GrainScopeSql, with a '[alias].' prefix when an alias
                    // is given and none otherwise.
                    stepSQL = SingleMainTablePolicy.GrainScopeSql(inFilterList[field], string.IsNullOrEmpty(tableNameOrAlias) ? string.Empty : $"[{tableNameOrAlias}].");
                }
                else
                {
                    // The data type is looked up by the bare field name. StepQuerySQL still
                    // receives the '-'-prefixed key so it can read the saved values and detect the
                    // exclusion.
                    var fieldType = TypeConverterHelper.GetDataType(field.StartsWith('-') ? field.Substring(1) : field);
                    stepSQL = StepQuerySQL(inFilterList, field, fieldType, tableNameOrAlias);
                }
                if (!string.IsNullOrEmpty(stepSQL))
                {
                    if (sb.Length > 0 && !string.IsNullOrWhiteSpace(sb.ToString()))
                    {
                        sb.Append(" AND ");
                    }
                    else
                    {
                        sb.Append(" ");
                    }
                    sb.Append(stepSQL);
                }
            }
            return sb.ToString().Trim(); // return string.Empty if no filters are selected
        }

        /// <summary>
        /// Maps a saved operand to the column it refers to: 'Price' becomes FuturePrice, and every
        /// other value, including null or empty, comes back unchanged.
        /// </summary>
        private string GetFieldStatus(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value switch
            {
                "Retail" => "Retail",
                "Level1" => "Level1",
                "Level2" => "Level2",
                "RetailZone" => "RetailZone",
                "Level1Zone" => "Level1Zone",
                "Level2Zone" => "Level2Zone",
                "Price" => "FuturePrice",
                _ => value,
            };
        }

        /// <summary>
        /// Builds the SQL suffix that adds or subtracts a percentage, dollar or cent amount for an
        /// ACTIONADDSUBTRACT action.
        /// </summary>
        private string GetPlusMinusSQL(string action)
        {
            // Reads 'ACTIONADDSUBTRACT~' followed by a seven-letter code and an amount, e.g.
            // 'ACTIONADDSUBTRACT~ADDPERC10'. The action name is matched ignoring case; anything
            // else returns an empty suffix.
            string[] actionArray = action.Split(new char[] { '~' }, 2);
            if (actionArray[0].Equals("ACTIONADDSUBTRACT", StringComparison.CurrentCultureIgnoreCase))
            {
                // The code is the first seven characters and the amount is the rest; an argument
                // shorter than seven characters makes Substring throw.
                var stActionFromTheItem = actionArray[1].Substring(7);
                var stActionPoint = actionArray[1].Substring(0, 7);
                switch (stActionPoint)
                {
                    // Point adjustments produce no suffix.
                    case "ADDPOIN":
                        return string.Empty;
                    case "SUBPOIN":
                        return string.Empty;
                    case "ADDPERC":
                        // An amount that doesn't parse reads as 0 and gives no suffix. Amounts of
                        // 1 or more, or -1 or less, are treated as percentages and divided by 100;
                        // smaller ones are taken as fractions already. Example: ADDPERC10 gives '
                        // * (1.1)' and ADDPERC0.5 gives ' * (1.5)'.
                        _ = decimal.TryParse(stActionFromTheItem, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal addPerc);
                        if (addPerc >= 1 || addPerc <= -1)
                        {
                            addPerc = addPerc / 100;
                        }
                        if (addPerc > 0 || addPerc < 0)
                        {
                            return $" * ({(1 + addPerc).ToString(CultureInfo.InvariantCulture)})";
                        }
                        return string.Empty;
                    case "SUBPERC":
                        // Example: SUBPERC15 gives ' * (0.85)', while a negative amount such as
                        // -10 gives ' * (1.1)' and raises the price.
                        _ = decimal.TryParse(stActionFromTheItem, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal subPerc);
                        if (subPerc >= 1 || subPerc <= -1)
                        {
                            subPerc = subPerc / 100;
                        }
                        if (subPerc > 0 || subPerc < 0)
                        {
                            return $" * ({(1 - subPerc).ToString(CultureInfo.InvariantCulture)})";
                        }
                        return string.Empty;
                    case "ADDDOLL":
                        _ = decimal.TryParse(stActionFromTheItem, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal addDoll);
                        if (addDoll > 0 || addDoll < 0)
                        {
                            // Dollar amounts are added as is, in the invariant number format.
                            // Example: 2 gives " + 2".
                            return $" + {addDoll.ToString(CultureInfo.InvariantCulture)}";
                        }
                        return string.Empty;
                    case "SUBDOLL":
                        // Example: SUBDOLL2 gives ' - 2'.
                        _ = decimal.TryParse(stActionFromTheItem, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal subDoll);
                        if (subDoll > 0 || subDoll < 0)
                        {
                            return $" - {subDoll.ToString(CultureInfo.InvariantCulture)}";
                        }
                        return string.Empty;
                    case "ADDCENT":
                        // Cents are divided by 100: ADDCENT25 gives ' + 0.25' and SUBCENT25 gives
                        // ' - 0.25'.
                        _ = decimal.TryParse(stActionFromTheItem, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal addCent);
                        if (addCent > 0 || addCent < 0)
                        {
                            return $" + {(addCent / 100).ToString(CultureInfo.InvariantCulture)}";
                        }
                        return string.Empty;
                    case "SUBCENT":
                        _ = decimal.TryParse(stActionFromTheItem, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal subCent);
                        if (subCent > 0 || subCent < 0)
                        {
                            return $" - {(subCent / 100).ToString(CultureInfo.InvariantCulture)}";
                        }
                        return string.Empty;
                    default:
                        break;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// True only for names that parse, with matching case, to one of the listed
        /// MainTableFieldTypeEnum members. Any other name gives false, so its comparisons in
        /// StepQuerySQL are not wrapped in ROUND.
        /// </summary>
        private bool IsCurrencyValue(string fieldName)
        {
            if (Enum.TryParse(fieldName, out MainTableFieldTypeEnum field))
            {
                try
                {
                    return field switch
                    {
                        MainTableFieldTypeEnum.Cost or
                        MainTableFieldTypeEnum.Taxes or
                        MainTableFieldTypeEnum.Retail or
                        MainTableFieldTypeEnum.CurrentPrice or
                        MainTableFieldTypeEnum.FuturePrice or
                        MainTableFieldTypeEnum.Level1 or
                        MainTableFieldTypeEnum.Level1Zone or
                        MainTableFieldTypeEnum.Level2 or
                        MainTableFieldTypeEnum.Level2Zone or
                        MainTableFieldTypeEnum.PriceDiff or
                        MainTableFieldTypeEnum.RetailZone or
                        MainTableFieldTypeEnum.StoreCost or
                        MainTableFieldTypeEnum.StorePrice or
                        MainTableFieldTypeEnum.ListPrice or
                        MainTableFieldTypeEnum.Profit or
                        MainTableFieldTypeEnum.Level3 or
                        MainTableFieldTypeEnum.Level4 or
                        MainTableFieldTypeEnum.Level5 or
                        MainTableFieldTypeEnum.Level3Zone or
                        MainTableFieldTypeEnum.Level4Zone or
                        MainTableFieldTypeEnum.Level5Zone or
                        MainTableFieldTypeEnum.Sybefen_MSURetail or
                        MainTableFieldTypeEnum.Sybefen_MapPriceAmt or
                        MainTableFieldTypeEnum.Sybefen_ImapPriceAmt or
                        MainTableFieldTypeEnum.Sybefen_SELL_PRC or
                        MainTableFieldTypeEnum.Sybefen_CasePack2PRC or
                        MainTableFieldTypeEnum.Sybefen_CasePack3PRC or
                        MainTableFieldTypeEnum.Sybefen_MfgCostAmt or
                        MainTableFieldTypeEnum.Sybefen_PriceMsgPrcAmt or
                        MainTableFieldTypeEnum.AverageCost or
                        MainTableFieldTypeEnum.Sybefen_CasePack4PRC or
                        MainTableFieldTypeEnum.Sybefen_CasePack5PRC => true,
                        _ => false,
                    };
                }
                catch (Exception exception)
                {
                    // A failure inside the switch is logged, and the field is then treated as
                    // non-currency.
                    logger.LogError(exception, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                }
            }
            return false;
        }
    }
}
