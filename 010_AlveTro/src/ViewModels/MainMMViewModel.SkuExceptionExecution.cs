/*
 * Applies a strategy's SKU-level exception rules as one phase of a pricing-strategy run, and
 * supplies the helpers that turn stored rule text into batch rows. ExecuteSkuExceptionsAsync
 * checks that the special step exists and is active, purges rows with blank SKUs, loads the
 * strategy's exceptions, keeps those whose rule text marks them active, and hands them to
 * ExecuteSkuExceptionsBatchAsync, writing a detail log record at each exit. Rule text is a
 * pipe-separated list of KEY~VALUE pairs. ParseExceptionForBatch reads it into a row carrying the
 * action type, value, rounding and a SQL adjustment fragment built by ComputePlusMinusSqlModifier.
 * LockIconForActionType maps action types to icon letters, and BuildStoreFilterKey maps store
 * filters to grouping keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase,IDisposable,IWhatsNewUi
{
    /// <summary>
    /// Supplies the current strategy's steps and the active strategy name used to select exception
    /// rows.
    /// </summary>
    private readonly IPricingStrategyService pricingStrategyService;
    /// <summary>
    /// Receives the StrategyExecutionDetailLog records written at every exit of the SKU exception
    /// phase.
    /// </summary>
    private readonly IStrategyExecutionLoggerService strategyExecutionLoggerService;

    // Batch size for SKU Level Exceptions processing
    private const int SKU_BATCH_SIZE = 100;


    /// <summary>
    /// Counts SKU Level Exception rules that were requested with a lock icon but
    /// conflicted with an existing 'M' / 'R' lock from a preceding step, and were
    /// therefore applied as 'G' instead of the requested icon. Reset at the start
    /// of each SKU Exception run; read by the caller to decide whether to leave a
    /// "Look Again" lock-icon note behind on the Special Exceptions step.
    /// </summary>
    private int _skuExceptionConflictsNotApplied;

    /// <summary>
    /// previousStepCount is the number of steps already shown, so the splash progress advances by
    /// one; totalSteps is the progress denominator, and messageRotator is updated before loading
    /// and again before batch processing.
    /// </summary>
    private async Task ExecuteSkuExceptionsAsync(int previousStepCount, int totalSteps, List<StrategyProcessingStepResult> strategyProcessingStepResults,MessageRotator messageRotator)
    {
        // Reset before any early return, so a caller reading the counter after a skipped phase
        // sees zero rather than a value left from an earlier run.
        _skuExceptionConflictsNotApplied = 0;
        // The step is matched by its IsSpecial flag and a case-insensitive exact name, so a
        // prefixed name such as the one in the hint below is not found.
        var exceptionsStep = pricingStrategyService.CurrentStrategySteps
            .Where(x => x.IsSpecial && x.Name.Equals("Sku Level Exceptions", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

        // ── Step not found ──────────────────────────────────────────────────
        if (exceptionsStep == null)
        {
            // LoadedSuccessfully is false here, unlike the inactive and empty cases, which marks a
            // missing step as a load failure rather than a deliberate skip.
            await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
            {
                Timestamp = DateTime.Now,
                StrategyName = ActiveStrategy,
                StepName = "Sku Level Exceptions",
                StepType = "SKU Exception Phase",
                StepStartTime = DateTime.Now,
                StepEndTime = DateTime.Now,
                LoadedSuccessfully = false,
                Status = "Skipped — Special Step Not Found",
                AdditionalInfo = new Dictionary<string, string>
                {
                    { "Reason", "No special step named 'Sku Level Exceptions' was found in the current strategy. SKU-level exceptions were not applied." },
                    { "Hint", "If this strategy was imported from a legacy system, the step key may have a prefix (e.g., 'SP: Sku Level Exceptions'). Reload the strategy to trigger automatic migration." }
                }
            });
            return;
        }

        // ── Step found but inactive ─────────────────────────────────────────
        if (!exceptionsStep.Active)
        {
            await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
            {
                Timestamp = DateTime.Now,
                StrategyName = ActiveStrategy,
                StepName = "Sku Level Exceptions",
                StepType = "SKU Exception Phase",
                StepStartTime = DateTime.Now,
                StepEndTime = DateTime.Now,
                LoadedSuccessfully = true,
                Status = "Skipped — Step Inactive",
                AdditionalInfo = new Dictionary<string, string>
                {
                    { "Reason", "The 'Sku Level Exceptions' special step exists but is marked inactive. SKU-level exceptions were not applied." }
                }
            });
            return;
        }
        // Progress and status text are set only once the step is known to exist and be active, so
        // a skipped phase leaves the splash screen unchanged.
        messageRotator.SetSplashScreenProgress(previousStepCount + 1, totalSteps);
        messageRotator.Messages = new[]{ "Loading Sku Level Exceptions..." };
        messageRotator.ForceUpdate();
        LoadedSavedSelectionName = "Loading SKU Level Exceptions";
        LoadedSavedSelectionNumber = string.Empty;

        // Cleanup invalid rows: remove SkuExceptions with NULL/empty Sku
        // These are malformed entries that cause JOIN errors in batch processing
        await databaseService.ExecuteAsync("DELETE FROM [SkuExceptions] WHERE LEN(ISNULL(SKU,'')) = 0", null, commandTimeout: 300);

        // The query uses the service's ActiveStrategyName, while the log records use the
        // ActiveStrategy property.
        var strategyName = pricingStrategyService.ActiveStrategyName;

        // Rows whose StoreNumber is 'DUPLICATE' are excluded, and ordering by SKU hands the rows
        // to the batch step in SKU order.
        var exceptions = await databaseService.QueryAsync<SkuLevelException>(
            "SELECT * FROM SkuExceptions WHERE StrategyName = @StrategyName AND StoreNumber <> 'DUPLICATE' ORDER BY SKU",
            new { StrategyName = strategyName },
            commandTimeout: 600
        );

        // A null result is treated like an empty one; both log a skip with zero SKUs affected.
        if (exceptions == null || exceptions.Count == 0)
        {
            logger.LogInformation("No SKU exceptions found for strategy '{Strategy}'", strategyName);
            await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
            {
                Timestamp = DateTime.Now,
                StrategyName = ActiveStrategy,
                StepName = "Sku Level Exceptions",
                StepType = "SKU Exception Phase",
                StepStartTime = DateTime.Now,
                StepEndTime = DateTime.Now,
                LoadedSuccessfully = true,
                Status = "Skipped — No Exceptions Defined",
                SkusAffected = 0,
                AdditionalInfo = new Dictionary<string, string>
                {
                    { "Reason", $"No SKU-level exceptions found in SkuExceptions table for strategy '{strategyName}'." }
                }
            });
            return;
        }

        // Activity is a case-insensitive substring test on the raw rule text, so 'X~1|active~true'
        // qualifies, and rows with null RuleText are dropped. If none qualify, the empty list
        // still goes to the batch step.
        var activeExceptions = exceptions.Where(x => x.RuleText != null && x.RuleText.Contains("ACTIVE~TRUE", StringComparison.OrdinalIgnoreCase)).ToList();
        var totalExceptions = activeExceptions.Count;

        logger.LogInformation("Processing {TotalCount} active SKU Level Exceptions", activeExceptions.Count);

        // The Starting record has no StepEndTime and reports both the loaded count and the active
        // count, so the two can be compared.
        await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
        {
            Timestamp = DateTime.Now,
            StrategyName = ActiveStrategy,
            StepName = "Sku Level Exceptions",
            StepType = "SKU Exception Phase",
            StepStartTime = DateTime.Now,
            LoadedSuccessfully = true,
            Status = "Starting",
            AdditionalInfo = new Dictionary<string, string>
            {
                { "Total Exceptions", exceptions.Count.ToString("N0") },
                { "Active Exceptions", activeExceptions.Count.ToString("N0") },
                { "Mode", "Batch (temp table JOIN)" }
            }
        });

        var totalAffected = 0;

        messageRotator.Messages = new[] { $"Processing {totalExceptions} SKU Level Exceptions (batch mode)..." };
        messageRotator.ForceUpdate();

        // The batch method's return value is the only source of the affected-SKU count reported
        // below.
        totalAffected = await ExecuteSkuExceptionsBatchAsync(activeExceptions, strategyProcessingStepResults, messageRotator);

        logger.LogInformation("✓ Completed batch SKU exceptions — {Count} SKUs applied", totalAffected);

        await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
        {
            Timestamp = DateTime.Now,
            StrategyName = ActiveStrategy,
            StepName = "Sku Level Exceptions",
            StepType = "SKU Exception Phase",
            StepStartTime = DateTime.Now,
            StepEndTime = DateTime.Now,
            LoadedSuccessfully = true,
            Status = "Completed",
            SkusAffected = totalAffected,
            AdditionalInfo = new Dictionary<string, string>
            {
                { "Active Exceptions", activeExceptions.Count.ToString("N0") },
                { "Total SKUs Affected", totalAffected.ToString("N0") },
                { "Mode", "Batch" }
            }
        });
    }

    /// <summary>
    /// 'MARGIN' and 'SETPRICE' must match the whole string, ignoring case, while any type
    /// containing 'COSTBREAK' gives 'C'. Every other type, such as VALUE or CBMKUP%, gives 'D'.
    /// </summary>
    internal static char LockIconForActionType(string actionType)
    {
        if (actionType.Equals("MARGIN", StringComparison.OrdinalIgnoreCase)) return 'M';
        if (actionType.Equals("SETPRICE", StringComparison.OrdinalIgnoreCase)) return 'R';
        if (actionType.Contains("COSTBREAK", StringComparison.OrdinalIgnoreCase)) return 'C';
        return 'D'; // VALUE, CBMKUP%, CBMKDOL.
    }

    /// <summary>
    /// Converts plus/minus adjustment notation to a SQL multiplier/additive expression.
    /// ADDPERC/SUBPERC: if >= 1 or <= -1, divides by SKU_BATCH_SIZE to convert whole-number
    /// percentages to fractions. Fractional values (0 &lt; x &lt; 1) are used directly.
    /// </summary>
    private static string ComputePlusMinusSqlModifier(string value)
    {
        // The first seven characters are the operation and the rest is the amount, so 'ADDPERC5'
        // splits into 'ADDPERC' and '5'. Shorter input, an unknown or differently cased prefix, or
        // an unparsable amount all yield an empty string, meaning no adjustment.
        if (string.IsNullOrEmpty(value) || value.Length < 7)
        {
            return string.Empty;
        }

        var prefix = value.Substring(0, 7);
        var numericPart = value.Substring(7);

        switch (prefix)
        {
            case "ADDPERC":
                // 'ADDPERC5' gives 5/100 = 0.05 and ' * (1.05)'. 'ADDPERC0.5' is not scaled and
                // gives ' * (1.5)'. 'ADDPERC-2' gives -0.02 and ' * (0.98)'.
                if (decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var addPerc))
                {
                    // Only divide by SKU_BATCH_SIZE for whole-number percentages (>= 1 or <= -1).
                    // Fractional percentages (0 < |value| < 1) are already in natural scale.
                    if (addPerc >= 1m || addPerc <= -1m)
                    {
                        addPerc /= SKU_BATCH_SIZE;
                    }

                    if (addPerc == 0)
                    {
                        return string.Empty;
                    }

                    // Invariant formatting keeps a dot as the decimal separator, so the fragment
                    // stays valid SQL under any UI culture.
                    return $" * ({(1 + addPerc).ToString(CultureInfo.InvariantCulture)})";
                }
                break;

            case "SUBPERC":
                // Mirrors ADDPERC with subtraction, so 'SUBPERC10' gives 0.10 and ' * (0.90)'.
                if (decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var subPerc))
                {
                    if (subPerc >= 1m || subPerc <= -1m)
                    {
                        subPerc /= SKU_BATCH_SIZE;
                    }

                    if (subPerc == 0)
                    {
                        return string.Empty;
                    }

                    return $" * ({(1 - subPerc).ToString(CultureInfo.InvariantCulture)})";
                }
                break;

            case "ADDDOLL":
                // Dollar amounts are used as given, so 'ADDDOLL1.50' gives ' + 1.50'.
                if (decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var addDollar))
                {
                    if (addDollar == 0)
                    {
                        return string.Empty;
                    }

                    return $" + {addDollar.ToString(CultureInfo.InvariantCulture)}";
                }
                break;

            case "SUBDOLL":
                if (decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var subDollar))
                {
                    if (subDollar == 0)
                    {
                        return string.Empty;
                    }

                    return $" - {subDollar.ToString(CultureInfo.InvariantCulture)}";
                }
                break;

            case "ADDCENT":
                // Cents are always divided by 100, whatever their size: 'ADDCENT25' gives ' +
                // 0.25' and 'ADDCENT0.5' gives ' + 0.005'.
                if (decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var addCent))
                {
                    if (addCent == 0)
                    {
                        return string.Empty;
                    }

                    return $" + {(addCent / SKU_BATCH_SIZE).ToString(CultureInfo.InvariantCulture)}";
                }
                break;

            case "SUBCENT":
                // 'SUBCENT10' gives 10/100 and ' - 0.1'.
                if (decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var subCent))
                {
                    if (subCent == 0)
                    {
                        return string.Empty;
                    }

                    return $" - {(subCent / SKU_BATCH_SIZE).ToString(CultureInfo.InvariantCulture)}";
                }
                break;
        }

        return string.Empty;
    }

    /// <summary>
    /// Parses a SkuLevelException into a batch row for pending-rule processing.
    /// </summary>
    private static SkuExceptionBatchRow? ParseExceptionForBatch(SkuLevelException ex)
    {
        // Rows without rule text or SKU cannot form a batch row and return null. So do rows with
        // neither ACTIONLEVEL nor a parsable ACTIONSETPRICE.
        if (string.IsNullOrEmpty(ex.RuleText) || string.IsNullOrEmpty(ex.Sku))
            return null;

        var rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each pair splits on its first '~' only, so values may themselves contain '~'. Keys are
        // case-insensitive, pairs without '~' are ignored, and TryAdd keeps the first of any
        // duplicate keys.
        foreach (var pair in ex.RuleText.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.Split('~', 2);
            if (split.Length == 2)
            {
                rules.TryAdd(split[0].Trim(), split[1].Trim());
            }
        }

        // A missing rounding defaults to 'NONE', and a missing adjustment token yields an empty
        // modifier.
        var rounding = rules.TryGetValue("ACTIONROUNDING", out var rlv) ? rlv : "NONE";
        var adjustToken = rules.TryGetValue("ACTIONADDSUBTRACT", out var adj) ? adj : string.Empty;
        var addSubModifier = ComputePlusMinusSqlModifier(adjustToken);

        // Resolve action type and value
        if (rules.TryGetValue("ACTIONLEVEL", out var actionLevelStr))
        {
            // ACTIONLEVEL takes precedence over ACTIONSETPRICE when both are present.
            if (actionLevelStr.StartsWith("MARGIN", StringComparison.OrdinalIgnoreCase))
            {
                // 'MARGIN:30%' strips down to '30' and becomes 30. If the remainder fails to
                // parse, control falls through to the final null.
                var marginValue = actionLevelStr.Substring("MARGIN".Length)
                    .Replace("%", "").Replace(":", "").Trim();
                if (decimal.TryParse(marginValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var marginDecimal))
                {
                    // Without ACTIONMARGINCOST, the margin is computed on StandardCost.
                    var costBasis = rules.TryGetValue("ACTIONMARGINCOST", out var mct)
                        ? AlveTro.Common.Enums.MarginCostBasisExtensions.FromToken(mct)
                        : AlveTro.Common.Enums.MarginCostBasis.StandardCost;
                    return new SkuExceptionBatchRow(ex.Sku, "MARGIN", marginDecimal, rounding, addSubModifier, adjustToken, costBasis);
                }
            }
            else
            {
                // VALUE, CBMKUP%, CBMKDOL — all use the same SQL computation as VALUE,
                // with the key name preserved for display/tooltip purposes.
                return new SkuExceptionBatchRow(ex.Sku, actionLevelStr.ToUpperInvariant(), 0, rounding, addSubModifier, adjustToken, AlveTro.Common.Enums.MarginCostBasis.StandardCost);
            }
        }
        else if (rules.TryGetValue("ACTIONSETPRICE", out var actionSetPrice) &&
                 decimal.TryParse(actionSetPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var setPriceDecimal))
        {
            // An ACTIONSETPRICE of '9.99' becomes a SETPRICE row with value 9.99, carrying the
            // same rounding and modifier as the other branches.
            return new SkuExceptionBatchRow(ex.Sku, "SETPRICE", setPriceDecimal, rounding, addSubModifier, adjustToken, AlveTro.Common.Enums.MarginCostBasis.StandardCost);
        }

        return null;
    }

    /// <summary>
    /// Builds a canonical string key for a storeFilter dictionary so groups with identical filters
    /// can be co-located into a single SP call (same-SN rules union into one call regardless of
    /// which action family they belong to: MARGIN, CBMKUP%, CBMKDOL, VALUE, or SETPRICE).
    /// Keys are sorted alphabetically; values within each key are sorted as well.
    /// </summary>
    private static string BuildStoreFilterKey(Dictionary<string, List<string>> storeFilter)
    {
        // An empty filter maps to 'ALL'. Sorting both keys and values makes the key independent of
        // insertion order, so {Region:[B,A], District:[7]} gives 'District:7;Region:A,B;'.
        if (storeFilter.Count == 0) return "ALL";
        var sb = new System.Text.StringBuilder();
        foreach (var kvp in storeFilter.OrderBy(k => k.Key))
        {
            sb.Append(kvp.Key);
            sb.Append(':');
            sb.Append(string.Join(',', kvp.Value.OrderBy(v => v)));
            sb.Append(';');
        }
        return sb.ToString();
    }
}
