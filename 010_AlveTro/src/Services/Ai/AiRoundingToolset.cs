/*
 * Gives a language model six tools for analysing a rounding scheme against store pricing, sales
 * and competitor data. GetTools pairs each tool's name, description and input schema with a
 * handler. The three listing tools run a fixed query through RunToJsonAsync. The three scoring
 * handlers first check their arguments with TryScoreArgs, then confirm the table exists with
 * IsValidMainTableAsync, and only then put its name into SQL. Every query goes through
 * DatabaseService and comes back as a JSON string capped at MaxRows rows. Failures return an
 * {"error": ...} string instead of throwing, so the model can read the message.
 */
using System.Data;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlveTro.Data;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Ai;

/// <summary>
/// Read-only data tools the assistant uses to analyze a rounding scheme against
/// the store's real pricing, sales, and competitor data. The model decides
/// when a question needs a number and calls the matching tool.
///
/// Each tool returns a compact JSON string (so the model can read it as a tool
/// result). Table names are validated against the database before
/// being interpolated into dynamic SQL.
/// </summary>
public sealed class AiRoundingToolset
{
    private readonly DatabaseService _databaseService;
    private readonly ILogger<AiRoundingToolset> _logger;

    /// <summary>
    /// Caps how many rows DataTableToJson writes out. The full row count is still reported, and a
    /// truncated flag is added when rows are cut.
    /// </summary>
    private const int MaxRows = 50;

    public AiRoundingToolset(DatabaseService databaseService, ILogger<AiRoundingToolset> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    /// <summary>Tool definitions (name, description, JSON schema, handler) for the model.</summary>
    public IReadOnlyList<AiTool> GetTools() =>
    [
        new AiTool(
            Name: "list_main_tables",
            Description: "List the store's main pricing tables (the item tables that hold CurrentPrice and 12-month sales). Call this first to learn the table name to pass to the scoring tools.",
            InputSchema: EmptySchema(),
            ExecuteAsync: _ => RunToJsonAsync(
                "SELECT name FROM sys.tables WHERE name LIKE '%mainTable%' AND name NOT LIKE 'temp%' ORDER BY name")),

        new AiTool(
            Name: "list_rounding_schemes",
            Description: "List all rounding schemes for this store with their id and name. Use the id with the scoring tools.",
            InputSchema: EmptySchema(),
            ExecuteAsync: _ => RunToJsonAsync(
                "SELECT ID, LTRIM(RTRIM(SchemeName)) AS SchemeName FROM RoundingScheme ORDER BY SchemeName")),

        new AiTool(
            Name: "get_active_rounding_scheme",
            Description: "Return the name of the store's currently active rounding scheme.",
            InputSchema: EmptySchema(),
            ExecuteAsync: _ => RunToJsonAsync(
                "SELECT [Value] AS ActiveScheme FROM ApplicationSettings WHERE Setting = 'RoundingSchemeName'")),

        new AiTool(
            Name: "score_rounding_scheme",
            Description: "Score a rounding scheme against the store's real items: item count, items changed, up/down split, annual volume-weighted profit impact (ImpactDollars), average change, charm-ending % by units, count pushed over a whole dollar, and count landing above the lowest competitor. Impact = SUM((SchemeRoundedPrice - CurrentPrice) * units sold in 12 months).",
            InputSchema: SchemeAndTableSchema(),
            ExecuteAsync: input => ScoreAsync(input)),

        new AiTool(
            Name: "ending_transitions",
            Description: "Show where a scheme's impact comes from: the top price-ending transitions (e.g. .79 -> .99) by profit dollars, with item and unit counts. High units with a modest per-item change are the 'small tweak, big gain' opportunities.",
            InputSchema: SchemeAndTableSchema(),
            ExecuteAsync: input => EndingTransitionsAsync(input)),

        new AiTool(
            Name: "top_skus_by_impact",
            Description: "List the individual SKUs where a scheme moves the most annual profit (by absolute impact).",
            InputSchema: SchemeAndTableSchema(),
            ExecuteAsync: input => TopSkusAsync(input)),
    ];

    /// <summary>
    /// The CTE builds one row per item with a positive price. Rnd is the SetAmount of the scheme
    /// bracket that holds the price rounded to cents; with no matching bracket it is the current
    /// price, so that item counts as unchanged. MinComp is the lowest competitor price, with zero
    /// prices turned into NULL so they are ignored. Example: Cur 3.79, U 100 and Rnd 3.99 add 0.20
    /// × 100 = 20.00 to ImpactDollars.
    /// </summary>
    private async Task<string> ScoreAsync(JsonObject input)
    {
        if (!TryScoreArgs(input, out var schemeId, out var mainTable, out var error)) return error;
        if (!await IsValidMainTableAsync(mainTable)) return ErrorJson($"Unknown main table '{mainTable}'. Call list_main_tables first.");

        // The charm ending takes cents mod 100 and pads them to two digits: 3.99 gives 399 % 100 =
        // 99, which is charm, while 4.05 gives 5, padded to '05'. NULLIF(SUM(U),0) returns NULL
        // instead of dividing by zero when no units were sold. PushedOverWholeDollar counts items
        // like 3.95 to 4.05, where FLOOR goes from 3 to 4. NewlyAboveComp counts only items that
        // were at or below the cheapest competitor before rounding.
        var sql = $@";WITH x AS (
  SELECT m.CurrentPrice AS Cur, ISNULL(m.Last12,0) AS U, ISNULL(d.SetAmount,m.CurrentPrice) AS Rnd,
    (SELECT MIN(c) FROM (VALUES(NULLIF(m.Comp1,0)),(NULLIF(m.Comp2,0)),(NULLIF(m.Comp3,0)),
                                (NULLIF(m.Comp4,0)),(NULLIF(m.Comp5,0))) v(c)) AS MinComp
  FROM [{mainTable}] m
  LEFT JOIN RoundingSchemeDetail d ON d.RoundingScheme_ID=@sid
       AND ROUND(m.CurrentPrice,2) >= d.FromAmount AND ROUND(m.CurrentPrice,2) <= d.ToAmount
  WHERE m.CurrentPrice > 0
)
SELECT
  COUNT(*) AS Items,
  SUM(CASE WHEN Rnd<>Cur THEN 1 ELSE 0 END) AS Changed,
  CAST(SUM((Rnd-Cur)*U) AS decimal(18,2)) AS ImpactDollars,
  SUM(CASE WHEN Rnd>Cur THEN 1 ELSE 0 END) AS ItemsUp,
  SUM(CASE WHEN Rnd<Cur THEN 1 ELSE 0 END) AS ItemsDown,
  CAST(SUM(CASE WHEN Rnd>Cur THEN (Rnd-Cur)*U ELSE 0 END) AS decimal(18,0)) AS UpDollars,
  CAST(SUM(CASE WHEN Rnd<Cur THEN (Rnd-Cur)*U ELSE 0 END) AS decimal(18,0)) AS DownDollars,
  CAST(AVG(CASE WHEN Rnd<>Cur THEN Rnd-Cur END) AS decimal(10,3)) AS AvgChange,
  CAST(100.0*SUM(CASE WHEN RIGHT('0'+CONVERT(varchar,CAST(ROUND(Rnd,2)*100 AS int)%100),2)
        IN ('99','95','49','89') THEN U ELSE 0 END)/NULLIF(SUM(U),0) AS decimal(5,1)) AS CharmPctByUnits,
  SUM(CASE WHEN FLOOR(Rnd) > FLOOR(Cur) THEN 1 ELSE 0 END) AS PushedOverWholeDollar,
  SUM(CASE WHEN MinComp IS NOT NULL AND Rnd > MinComp THEN 1 ELSE 0 END) AS AboveLowestComp,
  SUM(CASE WHEN MinComp IS NOT NULL AND Rnd > MinComp AND Cur <= MinComp THEN 1 ELSE 0 END) AS NewlyAboveComp
FROM x;";

        // Only the table name is interpolated, and it has already passed both checks. The scheme
        // id is bound as a parameter.
        return await RunToJsonAsync(sql, new Dictionary<string, object?> { ["@sid"] = schemeId });
    }

    /// <summary>
    /// Groups changed items by their two-digit cent ending before and after rounding, such as '79'
    /// to '99'. It keeps the 12 pairs with the largest signed impact, so the biggest gains come
    /// first and net losses sort last.
    /// </summary>
    private async Task<string> EndingTransitionsAsync(JsonObject input)
    {
        if (!TryScoreArgs(input, out var schemeId, out var mainTable, out var error)) return error;
        if (!await IsValidMainTableAsync(mainTable)) return ErrorJson($"Unknown main table '{mainTable}'. Call list_main_tables first.");

        var sql = $@";WITH x AS (
  SELECT m.CurrentPrice AS Cur, ISNULL(m.Last12,0) AS U, ISNULL(d.SetAmount,m.CurrentPrice) AS Rnd
  FROM [{mainTable}] m
  LEFT JOIN RoundingSchemeDetail d ON d.RoundingScheme_ID=@sid
       AND ROUND(m.CurrentPrice,2) >= d.FromAmount AND ROUND(m.CurrentPrice,2) <= d.ToAmount
  WHERE m.CurrentPrice > 0
)
SELECT TOP 12
  RIGHT('0'+CONVERT(varchar,CAST(ROUND(Cur,2)*100 AS int)%100),2) AS FromEnding,
  RIGHT('0'+CONVERT(varchar,CAST(ROUND(Rnd,2)*100 AS int)%100),2) AS ToEnding,
  COUNT(*) AS Items, CAST(SUM(U) AS int) AS Units, CAST(SUM((Rnd-Cur)*U) AS decimal(18,0)) AS ImpactDollars
FROM x WHERE Rnd<>Cur
GROUP BY RIGHT('0'+CONVERT(varchar,CAST(ROUND(Cur,2)*100 AS int)%100),2),
         RIGHT('0'+CONVERT(varchar,CAST(ROUND(Rnd,2)*100 AS int)%100),2)
ORDER BY SUM((Rnd-Cur)*U) DESC;";

        return await RunToJsonAsync(sql, new Dictionary<string, object?> { ["@sid"] = schemeId });
    }

    /// <summary>
    /// Returns up to 20 changed items ranked by absolute impact, so large losses rank next to large
    /// gains. The rounded price and impact repeat the same ISNULL fallback used by the other
    /// scoring queries.
    /// </summary>
    private async Task<string> TopSkusAsync(JsonObject input)
    {
        if (!TryScoreArgs(input, out var schemeId, out var mainTable, out var error)) return error;
        if (!await IsValidMainTableAsync(mainTable)) return ErrorJson($"Unknown main table '{mainTable}'. Call list_main_tables first.");

        var sql = $@"SELECT TOP 20 m.SKU, m.Description, m.CurrentPrice, ISNULL(d.SetAmount,m.CurrentPrice) AS Rounded,
       ISNULL(m.Last12,0) AS Units,
       CAST((ISNULL(d.SetAmount,m.CurrentPrice)-m.CurrentPrice)*ISNULL(m.Last12,0) AS decimal(18,2)) AS ImpactDollars
FROM [{mainTable}] m
LEFT JOIN RoundingSchemeDetail d ON d.RoundingScheme_ID=@sid
     AND ROUND(m.CurrentPrice,2) >= d.FromAmount AND ROUND(m.CurrentPrice,2) <= d.ToAmount
WHERE m.CurrentPrice > 0 AND ISNULL(d.SetAmount,m.CurrentPrice) <> m.CurrentPrice
ORDER BY ABS((ISNULL(d.SetAmount,m.CurrentPrice)-m.CurrentPrice)*ISNULL(m.Last12,0)) DESC;";

        return await RunToJsonAsync(sql, new Dictionary<string, object?> { ["@sid"] = schemeId });
    }

    /// <summary>Validates schemeId (positive int) and mainTable (safe identifier).</summary>
    private static bool TryScoreArgs(JsonObject input, out int schemeId, out string mainTable, out string error)
    {
        // Out parameters must be set before any early return, so all three start with empty
        // defaults.
        schemeId = 0;
        mainTable = string.Empty;
        error = string.Empty;
        var idNode = input["schemeId"];
        // The node's text is parsed, so both a JSON number 7 and the string "7" pass. Zero,
        // negative numbers and non-integers are rejected.
        if (idNode is null || !int.TryParse(idNode.ToString(), out schemeId) || schemeId <= 0)
        {
            error = ErrorJson("schemeId (a positive integer) is required. Call list_rounding_schemes to find it.");
            return false;
        }
        mainTable = input["mainTable"]?.ToString()?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(mainTable))
        {
            error = ErrorJson("mainTable is required. Call list_main_tables to find it.");
            return false;
        }
        // Letters, digits and underscore only, so the name cannot break out of the [..] brackets
        // it is later wrapped in.
        if (!Regex.IsMatch(mainTable, @"^[A-Za-z0-9_]+$"))
        {
            error = ErrorJson("mainTable name is not valid.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks that a table with this exact name exists. Any query failure or empty result counts as
    /// not found, and callers report that as an unknown table.
    /// </summary>
    private async Task<bool> IsValidMainTableAsync(string name)
    {
        var result = await _databaseService.ExecuteQueryAsync(
            "SELECT COUNT(*) AS n FROM sys.tables WHERE name = @t",
            new Dictionary<string, object?> { ["@t"] = name });
        // Guards the Rows[0] access below against a failed or empty result.
        if (!result.IsSuccess || result.Value is null || result.Value.Rows.Count == 0) return false;
        return int.TryParse(result.Value.Rows[0]["n"]?.ToString(), out var n) && n > 0;
    }

    /// <summary>Runs a query and returns the rows as a JSON string for the model.</summary>
    private async Task<string> RunToJsonAsync(string sql, Dictionary<string, object?>? parameters = null)
    {
        try
        {
            var result = await _databaseService.ExecuteQueryAsync(sql, parameters);
            // A successful call with no DataTable and a failed call are reported with different
            // messages.
            if (!result.IsSuccess || result.Value is null)
                return ErrorJson(result.IsSuccess ? "Query returned no data." : result.ErrorMessage);
            return DataTableToJson(result.Value);
        }
        catch (Exception ex)
        {
            // Exceptions are logged here and turned into error JSON, so one tool call cannot throw
            // back into the model loop.
            _logger.LogWarning(ex, "AI rounding tool query failed");
            return ErrorJson(ex.Message);
        }
    }

    private static string DataTableToJson(DataTable table)
    {
        var rows = new JsonArray();
        var count = 0;
        foreach (DataRow row in table.Rows)
        {
            // The post-increment lets rows with count 0 to 49 through; the 51st row sees 50 and
            // stops the loop, so at most 50 rows are written.
            if (count++ >= MaxRows) break;
            var obj = new JsonObject();
            foreach (DataColumn col in table.Columns)
            {
                var value = row[col];
                // Every non-null value is written as its string form, so numbers and decimals
                // reach the model as JSON strings. DBNull becomes JSON null.
                obj[col.ColumnName] = value == DBNull.Value ? null : JsonValue.Create(value.ToString());
            }
            rows.Add(obj);
        }

        // rowCount is the table's full row count, not the number of rows written out.
        var payload = new JsonObject { ["rowCount"] = table.Rows.Count, ["rows"] = rows };
        // The truncated key is added only when rows were dropped, so callers should treat its
        // absence as false.
        if (table.Rows.Count > MaxRows) payload["truncated"] = true;
        return payload.ToJsonString();
    }

    /// <summary>
    /// Wraps the message in a single-key object so errors have the same JSON shape as tool results.
    /// </summary>
    private static string ErrorJson(string message) =>
        new JsonObject { ["error"] = message }.ToJsonString();

    /// <summary>
    /// Schema for tools that take no arguments: an object with no properties.
    /// </summary>
    private static JsonObject EmptySchema() => new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject()
    };

    /// <summary>
    /// Both properties are listed as required, and TryScoreArgs enforces the same rule on the
    /// server side.
    /// </summary>
    private static JsonObject SchemeAndTableSchema() => new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["schemeId"] = new JsonObject { ["type"] = "integer", ["description"] = "RoundingScheme id (from list_rounding_schemes)." },
            ["mainTable"] = new JsonObject { ["type"] = "string", ["description"] = "Main table name (from list_main_tables)." }
        },
        ["required"] = new JsonArray("schemeId", "mainTable")
    };
}
