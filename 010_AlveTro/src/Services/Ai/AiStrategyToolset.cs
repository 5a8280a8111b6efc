/*
 * Builds the fixed set of tools a chat agent can call to inspect pricing strategies, and each tool
 * returns a JSON string. GetTools supplies the list, and each handler first resolves a strategy
 * name from its input or from the configured active strategy. A handler then reads strategy rows
 * from GlobalFileConfig, unions the PSRule columns of every table whose name contains mainTable,
 * or hands scoring to StrategyReviewService. Generic queries go through RunToJsonAsync and
 * DataTableToJson, which cap output at MaxRows rows and turn query failures into an {"error": ...}
 * object.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveTro.Common.Services;
using AlveTro.Services.Ai.Strategy;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Ai;

/// <summary>
/// Gives the Strategy Chat agent read-only access to the store's pricing
/// strategies: list/inspect their steps and the per-SKU assignment table, and
/// score a strategy with the review rubric.
/// </summary>
public sealed class AiStrategyToolset
{
    private readonly DatabaseService databaseService;
    private readonly StrategyReviewService reviewService;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly ILogger<AiStrategyToolset> logger;

    /// <summary>
    /// Upper bound on the rows DataTableToJson writes out; rowCount still reports the full count
    /// and a truncated flag is added when the table exceeds it.
    /// </summary>
    private const int MaxRows = 50;

    public AiStrategyToolset(
        DatabaseService databaseService,
        StrategyReviewService reviewService,
        IGlobalFileConfigService globalFileConfigService,
        ILogger<AiStrategyToolset> logger)
    {
        this.databaseService = databaseService;
        this.reviewService = reviewService;
        this.globalFileConfigService = globalFileConfigService;
        this.logger = logger;
    }

    /// <summary>
    /// A new array is built on every call. Each AiTool pairs a name, a description the agent reads,
    /// an input schema and a handler from the input object to a JSON string. In list_strategies,
    /// DISTINCT collapses the many step rows of a strategy into one name, and the SKUCOUNTS name in
    /// the STRATEGIES section is excluded.
    /// </summary>
    public IReadOnlyList<AiTool> GetTools() => new[]
    {
        new AiTool(
            "list_strategies",
            "List the store's pricing strategies by name.",
            EmptySchema(),
            _ => RunToJsonAsync(
                "SELECT DISTINCT Name FROM GlobalFileConfig WHERE Section='STRATEGIES' AND Name<>'SKUCOUNTS' ORDER BY Name")),
        new AiTool(
            "get_active_strategy",
            "Return the store's currently active pricing strategy name.",
            EmptySchema(),
            _ => RunToJsonAsync(
                "SELECT [Value] AS ActiveStrategy FROM ApplicationSettings WHERE Setting='ActiveStrategyName'")),
        new AiTool(
            "score_strategy",
            "Score a pricing strategy on the 0-100 review rubric "
            + "(Coverage 30, Rounding 20, Non-vendor 20, Exceptions 15, Variability 15, "
            + "minus a capped hygiene modifier), volume-weighted by 12-month units. Returns "
            + "the composite, the five sub-scores with their driving ratios, and hygiene "
            + "flags. Reads the snapshot saved at the last strategy run when available "
            + "(freshest); otherwise computes on-demand. Omit strategyName for the active "
            + "strategy.",
            StrategyNameSchema(),
            input => ScoreStrategyAsync(input)),
        new AiTool(
            "strategy_uncovered_skus",
            "List the highest-volume SKUs that NO strategy rule priced (PSRule is null) — "
            + "the coverage gap.",
            EmptySchema(),
            _ => UncoveredSkusAsync()),
        new AiTool(
            "strategy_steps",
            "List a strategy's steps in execution order (step name + RuleText). Omit "
            + "strategyName for the active strategy.",
            StrategyNameSchema(),
            input => StrategyStepsAsync(input)),
        new AiTool(
            "strategy_step_churn",
            "Override churn per step: how many SKUs each step TOUCHED on the last run "
            + "(STRATEGYCOUNTS) vs how many it FINALLY priced (PSRule), with retention %. "
            + "Low retention = a wasted pass a later step overwrote (a broad early ALL is "
            + "the classic culprit). Omit strategyName for the active strategy.",
            StrategyNameSchema(),
            input => StrategyStepChurnAsync(input)),
    };

    /// <summary>
    /// Scores a strategy via the shared <see cref="StrategyReviewService"/>. Reads the
    /// snapshot saved at the last run when one exists; otherwise computes on-demand.
    /// </summary>
    private async Task<string> ScoreStrategyAsync(JsonObject input)
    {
        // An empty result means the input gave no name and no active strategy is configured.
        var strategy = this.ResolveStrategy(input);
        if (string.IsNullOrWhiteSpace(strategy))
        {
            return ErrorJson("No strategy named and no active strategy is set.");
        }

        // runDate is set only from a snapshot, so on-demand results report a null runDate.
        string? runDate = null;
        StrategyReview review;
        string source;

        // A saved snapshot takes priority over a fresh review, so the score reflects the state at
        // the last run rather than the current tables.
        var snapshot = await this.reviewService.LoadLatestSnapshotAsync(strategy);
        if (snapshot is not null)
        {
            review = snapshot.Review;
            source = "snapshot";
            runDate = snapshot.RunDate;
        }
        else
        {
            // A failed review, or a success with no Review object, ends here with the service's
            // error text, or a generic message when that text is null.
            var fresh = await this.reviewService.ReviewAsync(strategy);
            if (!fresh.IsSuccess || fresh.Review is null)
            {
                return ErrorJson(fresh.Error ?? "Could not review the strategy.");
            }

            review = fresh.Review;
            source = "on-demand";
        }

        return ReviewToJson(review, source, runDate);
    }

    /// <summary>
    /// Flattens the review into one JSON object; scores and ratios are written with ToString, so
    /// they reach the agent as strings rather than JSON numbers.
    /// </summary>
    private static string ReviewToJson(StrategyReview r, string source, string? runDate)
    {
        // HygieneFlags is copied element by element into a JsonArray so it nests as a JSON list
        // inside the result.
        var flags = new JsonArray();
        foreach (var f in r.HygieneFlags)
        {
            flags.Add(f);
        }

        return new JsonObject
        {
            ["strategy"] = r.StrategyName,
            ["source"] = source,
            ["runDate"] = runDate,

            // An on-demand review with zero volume coverage that is not volume-blind
            // points to a strategy that has to run before its score means anything.
            ["needsExecution"] = source == "on-demand"
                && r.CoverageVolRatio == 0
                && !r.VolumeBlind,

            ["volumeBlind"] = r.VolumeBlind,

            ["weights"] = "Coverage 30 / Rounding 20 / Non-vendor 20 / Exceptions 15 / "
                + "Variability 15, hygiene cap -15",
            ["composite"] = r.Composite.ToString(),
            ["coverage"] = r.Coverage.ToString(),
            ["coverageVolRatio"] = r.CoverageVolRatio.ToString(),
            ["coverageItemRatio"] = r.CoverageItemRatio.ToString(),
            ["rounding"] = r.Rounding.ToString(),
            ["roundingReach"] = r.RoundingReach.ToString(),
            ["roundingTightness"] = r.RoundingTightness.ToString(),
            ["nonVendor"] = r.NonVendor.ToString(),
            ["nonVendorRatio"] = r.NonVendorRatio.ToString(),
            ["exceptions"] = r.Exceptions.ToString(),
            ["exceptionVolShare"] = r.ExceptionVolShare.ToString(),
            ["variability"] = r.Variability.ToString(),
            ["variabilityHnorm"] = r.VariabilityHnorm.ToString(),
            ["hygieneModifier"] = r.HygieneModifier.ToString(),
            ["hygieneFlags"] = flags,
        }.ToJsonString();
    }

    private async Task<string> UncoveredSkusAsync()
    {
        // An empty list means no table name matched the pattern, so there is nothing to union and
        // the tool reports an error instead.
        var tables = await this.ListMainTablesAsync();
        if (tables.Count == 0)
        {
            return ErrorJson("No main tables found.");
        }

        // Each table name is bracket-quoted with any ] doubled so it stays a single identifier,
        // and ISNULL turns a missing Last12 into 0 before the outer filter compares it.
        var union = string.Join("\n UNION ALL\n",
            tables.Select(t =>
                $"SELECT SKU, Description, CurrentPrice, ISNULL(Last12,0) AS Last12, PSRule FROM [{t.Replace("]", "]]")}]"));

        // A SKU counts as uncovered when PSRule is null, empty or only spaces. ISNULL maps null to
        // '', trimming reduces blanks to '', and NULLIF turns '' back into null for the IS NULL
        // test. Only SKUs with positive 12-month units qualify, and the top 20 by volume are
        // returned. For example, a PSRule of spaces with Last12 5 is listed, while a PSRule of
        // 'ALL' is not.
        var sql = "SELECT TOP 20 SKU, Description, CurrentPrice, CAST(Last12 AS bigint) AS Units\r\n"
            + $"FROM ( {union} ) u\r\n"
            + "WHERE NULLIF(LTRIM(RTRIM(ISNULL(PSRule,''))),'') IS NULL AND Last12 > 0\r\n"
            + "ORDER BY Last12 DESC;";

        return await this.RunToJsonAsync(sql);
    }

    private Task<string> StrategyStepsAsync(JsonObject input)
    {
        // The method is not async, so the early error is wrapped in a completed task.
        var strategy = this.ResolveStrategy(input);
        if (string.IsNullOrWhiteSpace(strategy))
        {
            return Task.FromResult(ErrorJson("No strategy named and no active strategy is set."));
        }

        // Rows come back in ID order, which the tool presents as execution order; Key holds the
        // step name and Value the rule text.
        return this.RunToJsonAsync(
            "SELECT [Key] AS Step, [Value] AS RuleText FROM GlobalFileConfig WHERE Section='STRATEGIES' AND Name=@name ORDER BY ID",
            new Dictionary<string, object?> { ["@name"] = strategy });
    }

    /// <summary>
    /// Override churn per step: compares the per-step counts stored in GlobalFileConfig
    /// STRATEGYCOUNTS (items each step touched) with the PSRule counts in the main
    /// tables (items each step finally priced), giving a retention percentage per step.
    /// </summary>
    private async Task<string> StrategyStepChurnAsync(JsonObject input)
    {
        var strategy = this.ResolveStrategy(input);
        if (string.IsNullOrWhiteSpace(strategy))
        {
            return ErrorJson("No strategy named and no active strategy is set.");
        }

        // Step names are compared case-insensitively so counts from the config and PSRule values
        // pair up regardless of case.
        var touched = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // TRY_CAST yields null for a non-numeric Value, and such rows are skipped below along with
        // blank step names; a query reported as failed simply leaves touched empty.
        var tres = await this.databaseService.ExecuteQueryAsync(
            "SELECT [Key] AS Step, TRY_CAST([Value] AS bigint) AS Touched FROM GlobalFileConfig "
            + "WHERE Section='STRATEGYCOUNTS' AND Name=@name",
            new Dictionary<string, object?> { ["@name"] = strategy });
        if (tres.IsSuccess && tres.Value is not null)
        {
            foreach (DataRow row in tres.Value.Rows)
            {
                var step = row["Step"]?.ToString()?.Trim() ?? string.Empty;
                if (step.Length > 0 && row["Touched"] != DBNull.Value)
                {
                    // A repeated step name overwrites the earlier count rather than adding to it.
                    touched[step] = Convert.ToInt64(row["Touched"]);
                }
            }
        }

        var final = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var tables = await this.ListMainTablesAsync();
        if (tables.Count > 0)
        {
            var union = string.Join("\n UNION ALL\n",
                tables.Select(t => $"SELECT PSRule FROM [{t.Replace("]", "]]")}]"));

            // Counts items per trimmed PSRule across all main tables, ignoring null and blank
            // rules with the same NULLIF test the uncovered-SKU query uses.
            var fres = await this.databaseService.ExecuteQueryAsync(
                "SELECT LTRIM(RTRIM(PSRule)) AS Step, COUNT(*) AS FinalItems\r\n"
                + $"FROM ( {union} ) u\r\n"
                + "WHERE NULLIF(LTRIM(RTRIM(ISNULL(PSRule,''))),'') IS NOT NULL\r\n"
                + "GROUP BY LTRIM(RTRIM(PSRule));");
            if (fres.IsSuccess && fres.Value is not null)
            {
                foreach (DataRow row in fres.Value.Rows)
                {
                    var step = row["Step"]?.ToString()?.Trim() ?? string.Empty;
                    if (step.Length > 0)
                    {
                        // If the grouping returns names that differ only in case, the later row
                        // overwrites the earlier one in this case-insensitive map.
                        final[step] = Convert.ToInt64(row["FinalItems"]);
                    }
                }
            }
        }

        var rows = new JsonArray();
        // Each step seen in either source appears once, ordered by touched count descending; steps
        // that only appear in PSRule sort as 0.
        var keys = touched.Keys.Union(final.Keys).OrderByDescending(s => touched.TryGetValue(s, out var t) ? t : 0);
        foreach (var step in keys)
        {
            var t = touched.TryGetValue(step, out var tv) ? tv : 0L;
            var f = final.TryGetValue(step, out var fv) ? fv : 0L;

            // Retention is final over touched as a percentage rounded to one decimal place, e.g.
            // touched 400 and final 100 gives 25. A step with no touched count reports 0 even when
            // it priced items, which avoids dividing by zero. A step can exceed 100 when it
            // finally priced more items than its recorded touch count.
            decimal retention = t > 0 ? Math.Round(100m * f / t, 1) : 0m;

            rows.Add(new JsonObject
            {
                ["step"] = step,
                ["touched"] = t,
                ["finalItems"] = f,
                ["retentionPct"] = retention.ToString(),
            });
        }

        return new JsonObject
        {
            ["strategy"] = strategy,
            ["rows"] = rows,
        }.ToJsonString();
    }

    /// <summary>
    /// A trimmed, non-blank strategyName from the input wins; otherwise the configured active name
    /// is used, or an empty string when that is null, which callers treat as no strategy.
    /// </summary>
    private string ResolveStrategy(JsonObject input)
    {
        var provided = input["strategyName"]?.ToString()?.Trim();
        return !string.IsNullOrWhiteSpace(provided)
            ? provided
            : this.globalFileConfigService.ActiveStrategyName ?? string.Empty;
    }

    /// <summary>
    /// Matches every table whose name contains mainTable, except those starting with temp. A query
    /// reported as failed yields an empty list, and blank names are dropped.
    /// </summary>
    private async Task<List<string>> ListMainTablesAsync()
    {
        var tables = new List<string>();
        var result = await this.databaseService.ExecuteQueryAsync(
            "SELECT name FROM sys.tables WHERE name LIKE '%mainTable%' AND name NOT LIKE 'temp%' ORDER BY name");
        if (result.IsSuccess && result.Value is not null)
        {
            foreach (DataRow row in result.Value.Rows)
            {
                var name = row["name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    tables.Add(name);
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Shapes any query as JSON. An unsuccessful result or a null table becomes an error object,
    /// and exceptions are logged as warnings and returned as their message.
    /// </summary>
    private async Task<string> RunToJsonAsync(
        string sql,
        Dictionary<string, object?>? parameters = null)
    {
        try
        {
            var result = await this.databaseService.ExecuteQueryAsync(sql, parameters);
            if (!result.IsSuccess || result.Value is null)
            {
                // ErrorMessage is used only when the query failed; a success with no table gets a
                // fixed message instead.
                return ErrorJson(result.IsSuccess ? "Query returned no data." : result.ErrorMessage);
            }

            return DataTableToJson(result.Value);
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "AI strategy tool query failed");
            return ErrorJson(ex.Message);
        }
    }

    /// <summary>
    /// Each cell is written as its ToString text, or null for DBNull, so numbers and dates reach
    /// the agent as strings.
    /// </summary>
    private static string DataTableToJson(DataTable table)
    {
        var rows = new JsonArray();
        var count = 0;
        foreach (DataRow row in table.Rows)
        {
            // count is post-incremented, so the first MaxRows rows are kept: with 60 rows, 50 are
            // written, rowCount is 60 and truncated is true.
            if (count++ >= MaxRows)
            {
                break;
            }

            var obj = new JsonObject();
            foreach (DataColumn col in table.Columns)
            {
                var value = row[col];
                obj[col.ColumnName] = value == DBNull.Value ? null : JsonValue.Create(value.ToString());
            }

            rows.Add(obj);
        }

        var result = new JsonObject
        {
            ["rowCount"] = table.Rows.Count,
            ["rows"] = rows,
        };

        if (table.Rows.Count > MaxRows)
        {
            result["truncated"] = true;
        }

        return result.ToJsonString();
    }

    /// <summary>
    /// A null message still yields an object with an error key whose value is null.
    /// </summary>
    private static string ErrorJson(string? message) =>
        new JsonObject { ["error"] = message }.ToJsonString();

    /// <summary>
    /// Schema for tools that take no arguments; their handlers ignore the input object.
    /// </summary>
    private static JsonObject EmptySchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(),
    };

    /// <summary>
    /// strategyName is optional because the schema has no required list, which lets ResolveStrategy
    /// fall back to the active strategy.
    /// </summary>
    private static JsonObject StrategyNameSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["strategyName"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Strategy name; omit for the active strategy.",
            },
        },
    };
}
