/*
 * Reviews a pricing strategy by gathering its steps and sales-volume figures from the database,
 * handing them to StrategyReviewScorer, and optionally saving the result as a JSON snapshot.
 * ReviewAsync resolves the strategy name and loads its steps from GlobalFileConfig rows. It then
 * lists the main tables from sys.tables and runs several aggregate queries over a UNION ALL of
 * those tables. When a query reports failure, each loader returns zeros or an empty collection
 * instead. MapStep reduces each step model to flags and a shape string before scoring.
 * ReviewAndPersistAsync wraps ReviewAsync and writes the snapshot under a fixed section and key,
 * and LoadLatestSnapshotAsync reads it back.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace AlveTro.Services.Ai.Strategy;

/// <summary>
/// Phase 1 of the margin assessment: reviews a pricing strategy for weakness. Reads the strategy's
/// steps from GlobalFileConfig (Section=STRATEGIES), derives a coverage denominator from the main tables
/// themselves, and scores via the pure <see cref="StrategyReviewScorer"/>.
/// </summary>
public sealed class StrategyReviewService
{
    /// <summary>
    /// Together with the strategy name in the Name column, these identify the snapshot row that
    /// ReviewAndPersistAsync writes and LoadLatestSnapshotAsync reads.
    /// </summary>
    private const string SnapshotSection = "STRATEGYREVIEW";
    private const string SnapshotKey = "LATEST";

    private readonly DatabaseService _db;
    private readonly IStrategyStepService _stepService;
    private readonly IGlobalFileConfigService _globalFileConfigService;
    private readonly IKnownRoundingSchemeService _knownRounding;
    private readonly ILogger<StrategyReviewService> _logger;

    public StrategyReviewService(
        DatabaseService databaseService,
        IStrategyStepService stepService,
        IGlobalFileConfigService globalFileConfigService,
        IKnownRoundingSchemeService knownRoundingSchemeService,
        ILogger<StrategyReviewService> logger)
    {
        _db = databaseService;
        _stepService = stepService;
        _globalFileConfigService = globalFileConfigService;
        _knownRounding = knownRoundingSchemeService;
        _logger = logger;
    }

    /// <summary>
    /// Success is defined purely by Review being non-null; only Fail sets Error, and it leaves
    /// Review null.
    /// </summary>
    public sealed record Result(StrategyReview? Review, string? Error)
    {
        public bool IsSuccess => Review is not null;
        public static Result Ok(StrategyReview r) => new(r, null);
        public static Result Fail(string e) => new(null, e);
    }

    /// <summary>
    /// Persist a review snapshot (score + dimensions + run date) to GlobalFileConfig
    /// (Section=STRATEGYREVIEW, Name=strategy, Key=LATEST, Value=JSON) so the Review tab can show
    /// a *prior* run with its date. One row per strategy, overwritten each run.
    /// Best-effort: a failure here never throws, it just leaves the prior snapshot.
    /// </summary>
    public async Task<bool> ReviewAndPersistAsync(string strategyName, DateTime runDate)
    {
        // The review, serialization and save all sit inside the try, so an exception from any of
        // them is logged and becomes false.
        try
        {
            Result result = await ReviewAsync(strategyName).ConfigureAwait(false);
            // IsSuccess already implies a non-null Review, but the compiler does not track that
            // through the property, so the explicit null test lets Review be used below without
            // warnings.
            if (!result.IsSuccess || result.Review is null)
            {
                return false;
            }

            // The round-trip "o" format with invariant culture stores the run date as an ISO 8601
            // string that reads back the same on any machine locale.
            StrategyReviewSnapshot snapshot = new(result.Review, runDate.ToString("o", CultureInfo.InvariantCulture));
            string json = JsonSerializer.Serialize(snapshot);

            // Name is taken from the review rather than from the raw argument, which may be blank
            // or padded.
            await _globalFileConfigService.AddOrUpdateAsync(new GlobalFileConfig
            {
                Section = SnapshotSection,
                Name = result.Review.StrategyName,
                Key = SnapshotKey,
                Value = json
            }).ConfigureAwait(false);

            _logger.LogInformation("Persisted strategy-review snapshot for '{Strategy}' ({Score}/100)",
                result.Review.StrategyName, result.Review.Composite);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Persisting strategy-review snapshot failed (non-fatal)");
            return false;
        }
    }

    /// <summary>
    /// Written and read with default JsonSerializer options, so renaming these properties or those
    /// of StrategyReview stops older rows from deserializing.
    /// </summary>
    public sealed record StrategyReviewSnapshot(StrategyReview Review, string RunDate);

    /// <summary>Load the most recent persisted snapshot for a strategy, or null if there is none.</summary>
    public async Task<StrategyReviewSnapshot?> LoadLatestSnapshotAsync(string strategyName)
    {
        // Reads the table directly, matching all three columns exactly, so the name must be the
        // same string the snapshot was saved under.
        Result<DataTable> result = await _db.ExecuteQueryAsync(
            "SELECT [Value] FROM GlobalFileConfig WHERE Section=@s AND Name=@n AND [Key]=@k",
            new Dictionary<string, object?>
            {
                ["@s"] = SnapshotSection,
                ["@n"] = strategyName,
                ["@k"] = SnapshotKey
            }).ConfigureAwait(false);

        // A failed query and a missing row both yield null, so callers cannot tell them apart.
        if (!result.IsSuccess || result.Value is null || result.Value.Rows.Count == 0)
        {
            return null;
        }

        // Only the first matching row is used; a DBNull value turns into an empty string here and
        // is rejected just below.
        string json = result.Value.Rows[0]["Value"]?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Malformed or structurally changed JSON is logged and treated as no snapshot rather than
        // surfacing an error to the caller.
        try
        {
            return JsonSerializer.Deserialize<StrategyReviewSnapshot>(json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not deserialize strategy-review snapshot for '{Strategy}'", strategyName);
            return null;
        }
    }

    /// <summary>
    /// Review a named strategy. Pass null/empty to review the active strategy.
    /// </summary>
    public async Task<Result> ReviewAsync(string? strategyName = null)
    {
        // A null or blank name falls back to the active strategy; a given name is trimmed, so "
        // Core " is reviewed as "Core".
        string strategy = string.IsNullOrWhiteSpace(strategyName)
            ? _globalFileConfigService.ActiveStrategyName
            : strategyName.Trim();

        // The active strategy name can itself be blank, which is the only case that fails here.
        if (string.IsNullOrWhiteSpace(strategy))
        {
            return Result.Fail("No strategy to review — none named and no active strategy set.");
        }

        // 1. Load the steps that define this strategy.
        List<StrategyStepModel> steps = await LoadStepsAsync(strategy).ConfigureAwait(false);
        // An empty list covers an unknown name as well as a strategy whose rows are all
        // placeholders or all failed to parse.
        if (steps.Count == 0)
        {
            return Result.Fail($"Strategy '{strategy}' has no steps (or does not exist).");
        }

        // 2. Coverage denominator derived from the main tables themselves (what is actually priceable),
        //    enumerated via sys.tables.
        List<string> mainTables = await ListMainTablesAsync().ConfigureAwait(false);
        // With no tables, the UNION ALL built by the loaders below would be empty and the SQL
        // invalid, so the review stops here.
        if (mainTables.Count == 0)
        {
            return Result.Fail("No main tables found to measure coverage against.");
        }

        (long totalUnits, long totalItems, long coveredItems) = await LoadTotalsAsync(mainTables).ConfigureAwait(false);
        // Totals and per-rule units are separate queries over the same union of tables.
        Dictionary<string, long> unitsByRule = await LoadUnitsByRuleAsync(mainTables).ConfigureAwait(false);

        // 3. Known rounding schemes (available catalog) + tightness (exceptional price points).
        (Dictionary<string, int> pricePoints, HashSet<string> existingSchemes) = await LoadSchemeTightnessAsync().ConfigureAwait(false);

        // 4. Dimension 3 — what the strategy prices for (does it even try the most exposed volume), plus
        //    the standing Sku Level Exception override count for this strategy; then the vendor default.
        int exceptionCount = await LoadExceptionCountAsync(strategy).ConfigureAwait(false);
        (long totalNonVendor, long coveredNonVendor) = await LoadNonVendorSplitAsync(mainTables).ConfigureAwait(false);
        // Depends on the price-point map just loaded, so it must run after
        // LoadSchemeTightnessAsync.
        int vendorDefaultPricePoints = ResolveVendorDefaultPricePoints(pricePoints);

        // 5. Map DB models -> pure review inputs.
        List<ReviewStep> reviewSteps = steps.Select(s => MapStep(s, existingSchemes)).ToList();

        // All database work is finished by this point; the scorer receives only in-memory values.
        StrategyReview review = StrategyReviewScorer.Score(new StrategyReviewInput(
            StrategyName: strategy,
            Steps: reviewSteps,
            UnitsByRule: unitsByRule,
            TotalUnits: totalUnits,
            TotalItems: totalItems,
            CoveredItems: coveredItems,
            PricePointsByScheme: pricePoints,
            RawExceptionCount: exceptionCount,
            TotalNonVendorUnits: totalNonVendor,
            CoveredNonVendorUnits: coveredNonVendor,
            VendorDefaultPricePoints: vendorDefaultPricePoints));

        _logger.LogInformation("Reviewed strategy '{Strategy}': composite {Score}/100 over {Tables} table(s)",
            strategy, review.Composite, mainTables.Count);

        return Result.Ok(review);
    }

    // ------------------------------------------------------------------ data load

    private async Task<List<StrategyStepModel>> LoadStepsAsync(string strategy)
    {
        // Rows come back ordered by ID, and that order becomes the step order passed to the step
        // builder.
        List<StrategyStepModel> steps = new();
        Result<DataTable> result = await _db.ExecuteQueryAsync(
            "SELECT ID, [Key], [Value] FROM GlobalFileConfig WHERE Section='STRATEGIES' AND Name=@name ORDER BY ID",
            new Dictionary<string, object?> { ["@name"] = strategy }).ConfigureAwait(false);

        if (!result.IsSuccess || result.Value is null)
        {
            return steps;
        }

        // The counter advances inside the call argument, so a row that fails to build still
        // consumes an order number, while placeholder rows skipped earlier do not.
        int order = 0;
        foreach (DataRow row in result.Value.Rows)
        {
            string key = row["Key"]?.ToString()?.Trim() ?? string.Empty;
            string value = row["Value"]?.ToString() ?? string.Empty;

            // Placeholder rows carry no step and are skipped before any parsing.
            if (key.Equals("PLACEHOLDER", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The key text alone picks the step type, compared case-insensitively: "Sku Level
            // Exceptions" and "Custom Groups" get their own types, and every other key is General.
            StrategyStepType stepType = key.Equals("Sku Level Exceptions", StringComparison.OrdinalIgnoreCase)
                ? StrategyStepType.SkuException
                : key.Equals("Custom Groups", StringComparison.OrdinalIgnoreCase)
                    ? StrategyStepType.ProductGroupMasterFile
                    : StrategyStepType.General;

            // The row is rebuilt in memory without its ID because the builder needs only section,
            // name, key and value.
            GlobalFileConfig config = new() { Section = "STRATEGIES", Name = strategy, Key = key, Value = value };

            try
            {
                // skuCount is passed as 0; no per-step SKU count is computed for a review.
                StrategyStepModel step = _stepService.BuildStrategyStepModel(config, order++, skuCount: 0, stepType: stepType);
                // When the builder leaves the name null, the row key is used instead, so every
                // mapped step has a name.
                step.Name ??= key;
                steps.Add(step);
            }
            catch (Exception ex)
            {
                // A step that cannot be parsed is dropped with a warning, and the review continues
                // on the remaining steps.
                _logger.LogWarning(ex, "Could not parse strategy step '{Step}'", key);
            }
        }

        return steps;
    }

    private async Task<List<string>> ListMainTablesAsync()
    {
        // Enumerate each main table directly from sys.tables, excluding 'temp%' work tables.
        List<string> tables = new();
        // Matches any table name containing mainTable, excludes names beginning with temp, and
        // sorts by name so the union order is stable between runs.
        const string sql = "SELECT name FROM sys.tables WHERE name LIKE '%mainTable%' " +
            "AND name NOT LIKE 'temp%' ORDER BY name";
        Result<DataTable> result = await _db.ExecuteQueryAsync(sql).ConfigureAwait(false);
        if (result.IsSuccess && result.Value is not null)
        {
            foreach (DataRow row in result.Value.Rows)
            {
                string? name = row["name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(name)) tables.Add(name!);
            }
        }
        return tables;
    }

    /// <summary>
    /// Sum denominator/numerator units + counts across all main tables. Built as a UNION ALL so a
    /// single query covers a column-compatible set of tables (they share a schema).
    /// </summary>
    private async Task<(long totalUnits, long totalItems, long coveredItems)> LoadTotalsAsync(List<string> mainTables)
    {
        // Each name is wrapped in brackets after QuoteName doubles any closing bracket, so a table
        // named a]b becomes [a]]b]. Every main table must have PSRule and Last12 columns, or the
        // whole query fails and zeros are returned.
        string union = string.Join("\n UNION ALL\n",
            mainTables.Select(t => $"SELECT PSRule, ISNULL(Last12,0) AS Last12 FROM [{QuoteName(t)}]"));

        // TotalUnits sums Last12 with nulls as 0, TotalItems counts every row, and CoveredItems
        // counts rows whose trimmed PSRule is non-empty. For rows ('A', 5), (' ', 3) and (NULL,
        // 2), the result is 10, 3 and 1.
        string sql =
            "SELECT CAST(SUM(Last12) AS bigint) AS TotalUnits,\r\n" +
            "       COUNT(*) AS TotalItems,\r\n" +
            "       SUM(CASE WHEN NULLIF(LTRIM(RTRIM(ISNULL(PSRule,''))),'') IS NOT NULL THEN 1 ELSE 0 END) AS CoveredItems\r\n" +
            "FROM ( " + union + " ) u;";

        Result<DataTable> result = await _db.ExecuteQueryAsync(sql).ConfigureAwait(false);
        // A failed query gives all zeros, which the scorer receives as no volume rather than as an
        // error.
        if (!result.IsSuccess || result.Value is null || result.Value.Rows.Count == 0) return (0, 0, 0);

        DataRow row = result.Value.Rows[0];
        // SUM over zero rows returns NULL, which Long turns into 0.
        return (Long(row["TotalUnits"]), Long(row["TotalItems"]), Long(row["CoveredItems"]));
    }

    /// <summary>Units per assigned PSRule (MatchAttribute value), aggregated across main tables.</summary>
    private async Task<Dictionary<string, long>> LoadUnitsByRuleAsync(List<string> mainTables)
    {
        string union = string.Join("\n UNION ALL\n",
            mainTables.Select(t => $"SELECT PSRule, ISNULL(Last12,0) AS Last12 FROM [{QuoteName(t)}]"));

        // Grouping by the trimmed rule merges 'A' and 'A ' into one entry, so rows (A, 5) and (A ,
        // 3) give A = 8. Blank rules are excluded, matching the covered-item test in
        // LoadTotalsAsync.
        string sql =
            "SELECT LTRIM(RTRIM(PSRule)) AS PSRule, CAST(SUM(Last12) AS bigint) AS Units\r\n" +
            "FROM ( " + union + " ) u\r\n" +
            "WHERE NULLIF(LTRIM(RTRIM(ISNULL(PSRule,''))),'') IS NOT NULL\r\n" +
            "GROUP BY LTRIM(RTRIM(PSRule));";

        // Keys compare ordinally, so any lookup by rule name must match its case exactly.
        Dictionary<string, long> map = new(StringComparer.Ordinal);
        Result<DataTable> result = await _db.ExecuteQueryAsync(sql).ConfigureAwait(false);
        if (result.IsSuccess && result.Value is not null)
        {
            foreach (DataRow row in result.Value.Rows)
            {
                string rule = row["PSRule"]?.ToString()?.Trim() ?? string.Empty;
                if (rule.Length > 0) map[rule] = Long(row["Units"]);
            }
        }
        return map;
    }

    /// <summary>
    /// Known rounding schemes with their exceptional price-point count (distinct SetAmount rows)
    /// — name known = existing; price points capture how tight a rounding scheme is.
    /// </summary>
    private async Task<(Dictionary<string, int> pricePoints, HashSet<string> existing)> LoadSchemeTightnessAsync()
    {
        // Both collections ignore case, so step rounding-scheme names and the vendor default match
        // scheme names regardless of letter case.
        Dictionary<string, int> pricePoints = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> existing = new(StringComparer.OrdinalIgnoreCase);
        // The LEFT JOIN keeps schemes that have no detail rows, giving them 0 price points.
        // Grouping by trimmed name merges same-named schemes, counting their distinct SetAmount
        // values together.
        Result<DataTable> result = await _db.ExecuteQueryAsync(
            "SELECT LTRIM(RTRIM(rs.SchemeName)) AS SchemeName,\r\n" +
            "       COUNT(DISTINCT rd.SetAmount) AS PricePoints\r\n" +
            "FROM RoundingScheme rs\r\n" +
            "LEFT JOIN RoundingSchemeDetail rd ON rd.RoundingScheme_ID = rs.ID\r\n" +
            "GROUP BY LTRIM(RTRIM(rs.SchemeName));").ConfigureAwait(false);

        if (result.IsSuccess && result.Value is not null)
        {
            foreach (DataRow row in result.Value.Rows)
            {
                string name = row["SchemeName"]?.ToString()?.Trim() ?? string.Empty;
                if (name.Length == 0) continue;
                existing.Add(name);
                // The distinct count is narrowed from long to int.
                pricePoints[name] = (int)Long(row["PricePoints"]);
            }
        }
        return (pricePoints, existing);
    }

    /// <summary>The vendor-default scheme's exceptional-price-point count, or the most conservative (largest)
    /// available scheme's as a fallback when the named default isn't among the built schemes.</summary>
    private int ResolveVendorDefaultPricePoints(Dictionary<string, int> pricePoints)
    {
        // With no schemes at all, the vendor default contributes 0.
        if (pricePoints.Count == 0) return 0;
        string defaultName = _knownRounding.VendorDefaultRoundingSchemeName?.Trim() ?? string.Empty;
        // The named default is used only when it exists and has at least one price point.
        // Otherwise the largest count wins: if the default has 0 and the others have 4 and 9, the
        // result is 9.
        if (defaultName.Length > 0 && pricePoints.TryGetValue(defaultName, out int n) && n > 0) return n;
        _logger.LogInformation("Vendor-default scheme '{Name}' not found among built schemes; using the most conservative available.", defaultName);
        return pricePoints.Values.Max();
    }

    /// <summary>
    /// Dimension 3 input: of the NON-vendor, priceable units across the main tables, how many the strategy
    /// actually priced (has a PSRule). Filtered to non-vendor (VendorOwned='NON') and priceable
    /// (CurrentPrice &gt; 0) units.
    /// </summary>
    private async Task<(long totalNonVendor, long coveredNonVendor)> LoadNonVendorSplitAsync(List<string> mainTables)
    {
        // This query also needs VendorOwned and CurrentPrice columns in every main table.
        string union = string.Join("\n UNION ALL\n",
            mainTables.Select(t => $"SELECT VendorOwned, PSRule, ISNULL(Last12,0) AS Last12, CurrentPrice FROM [{QuoteName(t)}]"));

        // The WHERE clause first keeps only rows with a positive price, and then only VendorOwned
        // exactly 'NON' counts. For NON rows (priced, rule, 10) and (priced, no rule, 4), a vendor
        // row of 7, and a NON row with price 0 and 6 units, the totals are 14 and 10.
        string sql =
            "SELECT CAST(SUM(CASE WHEN VendorOwned='NON' THEN Last12 ELSE 0 END) AS bigint) AS TotalNonVendor,\r\n" +
            "       CAST(SUM(CASE WHEN VendorOwned='NON' AND NULLIF(LTRIM(RTRIM(ISNULL(PSRule,''))),'') IS NOT NULL THEN Last12 ELSE 0 END) AS bigint) AS CoveredNonVendor\r\n" +
            "FROM ( " + union + " ) u\r\n" +
            "WHERE ISNULL(CurrentPrice,0) > 0;";

        Result<DataTable> result = await _db.ExecuteQueryAsync(sql).ConfigureAwait(false);
        if (!result.IsSuccess || result.Value is null || result.Value.Rows.Count == 0)
        {
            // Returning (0, 0) leaves no denominator, which the warning describes as no non-vendor
            // gap.
            _logger.LogWarning("Non-vendor split query failed; dimension 3 will treat it as no non-vendor gap. {Error}", result.ErrorMessage);
            return (0, 0);
        }
        DataRow row = result.Value.Rows[0];
        return (Long(row["TotalNonVendor"]), Long(row["CoveredNonVendor"]));
    }

    /// <summary>Count of Sku Level Exception overrides stored for this strategy (dimension 3 informational input).</summary>
    private async Task<int> LoadExceptionCountAsync(string strategy)
    {
        // Counts every SkuExceptions row stored under this strategy name.
        Result<DataTable> result = await _db.ExecuteQueryAsync(
            "SELECT COUNT(*) AS n FROM SkuExceptions WHERE StrategyName=@name",
            new Dictionary<string, object?> { ["@name"] = strategy }).ConfigureAwait(false);

        if (result.IsSuccess && result.Value is not null && result.Value.Rows.Count > 0)
        {
            return (int)Long(result.Value.Rows[0]["n"]);
        }
        return 0;
    }

    // ------------------------------------------------------------------ mapping

    private static ReviewStep MapStep(StrategyStepModel s, HashSet<string> existingSchemes)
    {
        // Custom-group and SKU-exception steps are list steps: they take their type name as their
        // shape and are never broad or a no-op.
        bool isMgrList = s.StepType is StrategyStepType.ProductGroupMasterFile or StrategyStepType.SkuException;

        // Price source and target actions form the step's shape.
        string source = s.StrategyActions.FirstOrDefault(a => a.StrategyActionType == StrategyActionType.Level)?.Action?.ToUpperInvariant() ?? "-";
        string target = s.StrategyActions.FirstOrDefault(a => a.StrategyActionType == StrategyActionType.PriceTarget)?.Action?.ToUpperInvariant() ?? "None";

        string shape = isMgrList
            ? s.StepType.ToString()
            : $"{source}|{target}|{(s.UseRounding ? "Rnd" : "NoRnd")}";

        // Match keys: condition names are like "-Dept" → normalize to the core concept.
        List<string> matchKeys = new();
        // Leading dashes are stripped, and Dept, Class and the product-group family collapse to
        // three keys, each added once; other condition names add nothing.
        foreach (StrategyStepConditionModel cond in s.Conditions)
        {
            string name = cond.ConditionName ?? string.Empty;
            string core = name.TrimStart('-');
            if (core.Equals("Dept", StringComparison.OrdinalIgnoreCase)) AddOnce(matchKeys, "Dept");
            else if (core.Equals("Class", StringComparison.OrdinalIgnoreCase)) AddOnce(matchKeys, "Class");
            else if (core.StartsWith("ProductGroup", StringComparison.OrdinalIgnoreCase) ||
                     core.Equals("PG", StringComparison.OrdinalIgnoreCase) ||
                     core.Equals("Fineline", StringComparison.OrdinalIgnoreCase)) AddOnce(matchKeys, "PG");
        }

        // A vendor is named by a VendorName condition or by a condition starting with the taxonomy
        // prefix and ending in Desc.
        bool namesSpecificVendor = s.Conditions.Any(c =>
        {
            string core = (c.ConditionName ?? string.Empty).TrimStart('-');
            return core.Equals("VendorName", StringComparison.OrdinalIgnoreCase) ||
                   (core.StartsWith("DRAVEZA_Taxonomy", StringComparison.OrdinalIgnoreCase) &&
                    core.EndsWith("Desc", StringComparison.OrdinalIgnoreCase));
        });

        // True when any condition, after stripping dashes, is PricingStrategy.
        bool namesSpecificPricingStrategy = s.Conditions.Any(c =>
            (c.ConditionName ?? string.Empty).TrimStart('-').Equals("PricingStrategy", StringComparison.OrdinalIgnoreCase));

        // Dimension 4 facts: does this step touch cost/margin, and is it scoped to NON-vendor?
        bool usesCost = s.StrategyActions.Any(a =>
            a.StrategyActionType == StrategyActionType.CostBreak ||
            (a.StrategyActionType == StrategyActionType.Level && IsCostBreakOrMarginBasis(a.Action)));

        // Scoped to non-vendor items only when a VendorType action says NON, ignoring case.
        bool targetsNonVendorOnly = s.StrategyActions.Any(a =>
            a.StrategyActionType == StrategyActionType.VendorType &&
            (a.Action ?? string.Empty).Equals("NON", StringComparison.OrdinalIgnoreCase));

        // Universal: no specific conditions (or ALL) on a non-set step.
        bool match = !isMgrList && (s.Conditions.Count == 0 ||
                     s.Conditions.Any(c => (c.ConditionName ?? string.Empty).Equals("ALL", StringComparison.OrdinalIgnoreCase)));

        // A non-list step does nothing when it has no actions, no rounding and no min/max limits.
        bool isNoop = !isMgrList &&
                      s.StrategyActions.Count == 0 &&
                      !s.UseRounding &&
                      !s.MinMaxEnabled;

        // References a rounding scheme that does not exist.
        bool references = s.UseRounding && !string.IsNullOrWhiteSpace(s.RoundingSchemeName) &&
                          !existingSchemes.Contains(s.RoundingSchemeName!.Trim());

        // IsBroadAll is true for a non-list step with no conditions or with a condition named
        // exactly ALL; unlike the other tests, that name is not dash-stripped. HasMissingAsset
        // flags rounding that names a scheme absent from the catalog, compared after trimming and
        // ignoring case.
        return new ReviewStep(
            Name: s.Name ?? string.Empty,
            Active: s.Active,
            IsExceptionContainer: s.StepType == StrategyStepType.SkuException,
            HasRounding: s.UseRounding,
            RoundingScheme: string.IsNullOrWhiteSpace(s.RoundingSchemeName) ? string.Empty : s.RoundingSchemeName!.Trim(),
            PricingSignature: shape,
            HierarchyLevelsUsed: matchKeys,
            UsesNameToken: namesSpecificVendor,
            UsesPricingStrategyCode: namesSpecificPricingStrategy,
            IsCostBreakOrMargin: usesCost,
            TargetsNonVendorOnly: targetsNonVendorOnly,
            IsNoOp: isNoop,
            HasMissingAsset: references,
            IsBroadAll: match);
    }

    /// <summary>
    /// A Level action counts as cost-based when its uppercased text starts with MARGI or COSTBREAK,
    /// so any margin-basis variant qualifies.
    /// </summary>
    private static bool IsCostBreakOrMarginBasis(string? action)
    {
        string a = (action ?? string.Empty).ToUpperInvariant();
        // A margin basis (MARGI...) or a cost reference (COSTBREAK...) as the price source.
        return a.StartsWith("MARGI") || a.StartsWith("COSTBREAK");
    }

    /// <summary>
    /// A linear search is enough because there are at most three keys.
    /// </summary>
    private static void AddOnce(List<string> list, string v) { if (!list.Contains(v)) list.Add(v); }

    /// <summary>
    /// Only doubles closing brackets; callers must add the surrounding brackets themselves.
    /// </summary>
    private static string QuoteName(string name) => name.Replace("]", "]]", StringComparison.Ordinal);

    /// <summary>
    /// Null and DBNull both become 0. Convert.ToInt64 rounds a fractional decimal to the nearest
    /// even integer, so 2.5 becomes 2.
    /// </summary>
    private static long Long(object? v)
        => v is null || v is DBNull ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
}
