/*
 * Stores pricing equation profiles as JSON entries under one global file config section and name,
 * keyed by profile name, and runs a cost-to-price curve analysis against a main SQL table.
 * AnalyzeAsync pulls rows through ExtractDataAsync, groups them by segment, has the analysis
 * engine fit a global fallback equation and per-segment equations, then prices each SKU with its
 * segment model or the fallback. WriteToFormulaColumnsAsync turns a profile into SQL CASE
 * expressions and writes them into three formula columns with a single UPDATE. Profile saves and
 * deletes are serialized by one shared semaphore, while reads take no lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Dapper;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models.PricingEquation;
using AlveTro.Common.Services;

namespace AlveTro.Services
{
    /// <summary>
    /// Pricing equation profile CRUD via GlobalFileConfig JSON storage,
    /// plus orchestrates curve fitting analysis.
    /// </summary>
    public class PricingEquationService : IPricingEquationService
    {
        /// <summary>
        /// Every profile lives under this section and name, and the profile name is the key, so
        /// saving under an existing name replaces that profile.
        /// </summary>
        private const string GfcSection = "PRICINGEQUATION";
        private const string GfcName = "PROFILES";

        private readonly ILogger<PricingEquationService> _logger;
        private readonly IGlobalFileConfigService _globalFileConfigService;
        private readonly IConnectionStringProvider _connectionStringProvider;
        /// <summary>
        /// Does the fitting and scoring; this service only extracts rows, groups them and assembles
        /// the per-SKU results.
        /// </summary>
        private readonly PricingEquationAnalysisEngine _analysisEngine;
        /// <summary>
        /// Count of one, so only one save or delete on this instance runs at a time; reads never
        /// wait on it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphore = new(1, 1);

        public PricingEquationService(
            ILogger<PricingEquationService> logger,
            IGlobalFileConfigService globalFileConfigService,
            IConnectionStringProvider connectionStringProvider,
            PricingEquationAnalysisEngine analysisEngine)
        {
            _logger = logger;
            _globalFileConfigService = globalFileConfigService;
            _connectionStringProvider = connectionStringProvider;
            _analysisEngine = analysisEngine;
        }

        #region Profile CRUD (GlobalFileConfig)

        /// <summary>
        /// A null list from the config service and any exception both come back as an empty list,
        /// so callers cannot tell "no profiles" from a failed load.
        /// </summary>
        public async Task<List<string>> GetProfileNamesAsync()
        {
            try
            {
                return await _globalFileConfigService.GetNameListForSectionAsync(GfcSection) ?? new List<string>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading pricing equation profile names");
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns null both when the key is missing and when loading throws; the failure is only
        /// visible in the log.
        /// </summary>
        public async Task<PricingEquationProfile?> GetProfileAsync(string profileName)
        {
            try
            {
                var item = await _globalFileConfigService.GetGlobalFileConfigItemPlusJsonAsync<PricingEquationProfile>(
                    GfcSection, GfcName, profileName);
                return item?.Value;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading pricing equation profile '{Name}'", profileName);
                return null;
            }
        }

        /// <summary>
        /// Writes into the caller's profile object: LastUpdate is set on every save, CreateDate
        /// only while it is still the default, so the first save fixes the creation time and later
        /// saves keep it. Returns false on any exception.
        /// </summary>
        public async Task<bool> SaveProfileAsync(PricingEquationProfile profile)
        {
            await _semaphore.WaitAsync();
            try
            {
                profile.LastUpdate = DateTime.UtcNow;
                if (profile.CreateDate == default)
                    profile.CreateDate = DateTime.UtcNow;

                return await _globalFileConfigService.SetJsonValueAsync(
                    GfcSection, GfcName, profile.ProfileName, profile);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving pricing equation profile '{Name}'", profile.ProfileName);
                return false;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task<bool> DeleteProfileAsync(string profileName)
        {
            await _semaphore.WaitAsync();
            try
            {
                // The boolean from the config service is passed straight through; exceptions turn
                // into false.
                return await _globalFileConfigService.DeleteKeyAsync(GfcSection, GfcName, profileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting pricing equation profile '{Name}'", profileName);
                return false;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        #endregion

        #region Analysis Pipeline

        /// <summary>
        /// Runs the full curve fitting analysis against the main table.
        /// </summary>
        public async Task<(List<SegmentAnalysisResult> SegmentResults, PricingEquationEvaluationSummary Summary)> AnalyzeAsync(
            string segmentField,
            string anchorPriceLevel,
            string mainTableName,
            string selectionWhereClause = "",
            int minSampleSize = 20,
            IProgress<(string Phase, int Current, int Total)>? progress = null)
        {
            // Returns empty results when extraction yields no rows, including when the connection
            // string is missing or the query fails, because ExtractDataAsync reports those as an
            // empty list.
            _logger.LogInformation("Starting pricing equation analysis: SegmentField={Field}, Anchor={Anchor}, Table={Table}",
                segmentField, anchorPriceLevel, mainTableName);

            // Step 1: Extract data from main table
            progress?.Report(("Extracting data from database...", 0, 100));
            var dataRows = await ExtractDataAsync(segmentField, anchorPriceLevel, mainTableName, selectionWhereClause);

            if (dataRows.Count == 0)
            {
                _logger.LogWarning("No data rows returned from extraction query");
                return (new List<SegmentAnalysisResult>(), new PricingEquationEvaluationSummary());
            }

            _logger.LogInformation("Extracted {Count} data rows for analysis", dataRows.Count);

            // Group by segment
            var segments = dataRows.GroupBy(r => r.SegmentValue)
                .OrderByDescending(g => g.Sum(r => (double)(r.Cost * r.Last12)))
                .ToList();

            // Step 2: Fit global fallback model
            progress?.Report(("Fitting equations...", 10, 100));
            // Fitted on all rows with a minimum sample of 5 and not the caller's minSampleSize, so
            // segments too small for their own fit still have a model to fall back to.
            var fallbackModel = _analysisEngine.FitSegmentEquation(dataRows, segmentField, "(Global Fallback)", anchorPriceLevel, 5);

            // Step 3: Per-segment analysis
            var segmentResults = new List<SegmentAnalysisResult>();
            var skuResults = new List<PricingEquationSkuResult>();

            // Segments run from largest to smallest summed Cost × Last12, so the first progress
            // messages and the first entries in segmentResults are the heaviest segments.
            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                var segmentValue = segment.Key;
                var segmentRows = segment.ToList();
                // Progress covers 10 to 90; integer math multiplies before dividing, so with 4
                // segments the third (i = 2) reports 10 + 160 / 4 = 50.
                progress?.Report(($"Analyzing segment: {segmentValue}", 10 + (i * 80 / segments.Count), 100));

                // Fit segment equation
                var segmentModel = _analysisEngine.FitSegmentEquation(segmentRows, segmentField, segmentValue, anchorPriceLevel, minSampleSize);

                // Run analysis: CurrentPrice vs AnchorPricing/EquationPricing
                var analysisResult = _analysisEngine.AnalyzeSegment(segmentRows, segmentModel, fallbackModel!);
                // Overwritten here so every result carries the requested field and the group key,
                // whatever the engine filled in.
                analysisResult.SegmentField = segmentField;
                analysisResult.SegmentValue = segmentValue;

                segmentResults.Add(analysisResult);

                // Compute SKU-level results
                var model = segmentModel ?? fallbackModel;
                // A segment with neither model still keeps its segment result, but none of its
                // SKUs get a result row.
                if (model == null) continue;

                foreach (var row in segmentRows)
                {
                    // Rows with zero or negative cost are left out, which also keeps the margin
                    // divisions below off zero cost and gives the equation a cost it can price.
                    if (row.Cost <= 0) continue;

                    // EquationPrice is the bare curve price; AdjustedPrice passes the row's
                    // pricing strategy so the model can apply its sensitivity multiplier.
                    var eqPrice = model.PredictPrice(row.Cost);
                    var adjustedPrice = model.PredictPrice(row.Cost, row.PricingStrategy);
                    // The lookup key is upper-cased, so a strategy stored as "a" matches a
                    // multiplier keyed "A"; a strategy with no entry uses 1.0.
                    var sensitivityCode = row.PricingStrategy.ToUpperInvariant();
                    var sensitivityMultiplier = model.SensitivityMultipliers.TryGetValue(sensitivityCode, out var mult) ? mult : 1.0;

                    // Margins are 1 − cost/price, so cost 6 at price 10 gives 0.40, and a
                    // non-positive price gives 0. AnnualImpact is the price change times Last12:
                    // adjusted 12 against current 10 with Last12 100 gives 200. IsExtrapolated is
                    // never set when the model's MinCost is 0 or less.
                    skuResults.Add(new PricingEquationSkuResult
                    {
                        SKU = row.SKU,
                        StoreNumber = row.StoreNumber,
                        SegmentValue = segmentValue,
                        Description = row.Description,
                        Cost = row.Cost,
                        CurrentPrice = row.CurrentPrice,
                        AnchorPrice = row.AnchorPrice,
                        EquationPrice = eqPrice,
                        AdjustedPrice = adjustedPrice,
                        SensitivityCode = row.PricingStrategy,
                        SensitivityMultiplier = sensitivityMultiplier,
                        CurrentMargin = row.CurrentPrice > 0 ? 1m - row.Cost / row.CurrentPrice : 0m,
                        EquationMargin = adjustedPrice > 0 ? 1m - row.Cost / adjustedPrice : 0m,
                        Last12 = row.Last12,
                        AnnualImpact = (adjustedPrice - row.CurrentPrice) * row.Last12,
                        IsVendorItem = row.IsVendorItem,
                        UsedFallback = segmentModel == null,
                        IsExtrapolated = model.MinCost > 0 && (row.Cost < model.MinCost || row.Cost > model.MaxCost)
                    });
                }
            }

            // Step 4: Build summary
            progress?.Report(("Building evaluation summary...", 95, 100));
            // Built only after all segments are processed, because the summary is computed from
            // both complete lists.
            var evaluationSummary = _analysisEngine.BuildEvaluationSummary(segmentResults, skuResults);

            progress?.Report(("Analysis complete", 100, 100));
            _logger.LogInformation("Analysis complete: {SegmentCount} segments, {SkuCount} SKUs, Impact=${Impact:N0}",
                segmentResults.Count, skuResults.Count, evaluationSummary.TotalAnnualImpact);

            return (segmentResults, evaluationSummary);
        }

        /// <summary>
        /// Extracts analysis data from the main table via SQL query.
        /// </summary>
        private async Task<List<PricingEquationDataRow>> ExtractDataAsync(
            string segmentField, string anchorPriceLevel, string mainTableName, string selectionWhereClause = "")
        {
            // A missing connection string is logged and treated as no data rather than thrown.
            var connectionString = _connectionStringProvider.ActiveConnectionString;
            if (string.IsNullOrEmpty(connectionString))
            {
                _logger.LogError("No database connection string available");
                return new List<PricingEquationDataRow>();
            }

            // Only these names map to columns and any other value becomes [Retail], so the
            // caller's string is never pasted into the SQL as a column.
            var anchorColumn = anchorPriceLevel switch
            {
                "Retail" => "[Retail]",
                "Level1" => "[Level1]",
                "Level2" => "[Level2]",
                "MSURetail" => "[Sybefen_MSURetail]",
                "DRAVEZASuggested" => "[DRAVEZA_SuggestedRetail]",
                _ => "[Retail]"
            };

            // Same mapping for the grouping column, with [Class2] as the default for unknown
            // names.
            var segmentColumn = segmentField switch
            {
                "Class2" => "[Class2]",
                "Dept2" => "[Dept2]",
                "ProductGroup2" => "[ProductGroup2]",
                "Class" => "[Class]",
                "Dept" => "[Dept]",
                "DRAVEZA_Taxonomy1Desc" => "[DRAVEZA_Taxonomy1Desc]",
                "DRAVEZA_Taxonomy2Desc" => "[DRAVEZA_Taxonomy2Desc]",
                "DRAVEZA_Taxonomy3Desc" => "[DRAVEZA_Taxonomy3Desc]",
                _ => "[Class2]"
            };

            // Begins with AND, so the text it is inserted into must already contain a WHERE; the
            // caller's clause goes in unescaped, wrapped in parentheses.
            var additionalWhere = string.IsNullOrWhiteSpace(selectionWhereClause)
                ? "" : $"  AND ({selectionWhereClause})";

            // Try to load from SQL script file, falling back to embedded SQL
            var sqlFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLScripts", "PricingEquationAnalysis.sql");
            string sql;

            // When the file exists it replaces the built-in query entirely and its four
            // placeholders are filled by plain text replacement. The table name is inserted
            // escaped but without brackets, so any brackets come from the script text.
            if (File.Exists(sqlFilePath))
            {
                sql = await File.ReadAllTextAsync(sqlFilePath);
                sql = sql.Replace("{mainTableName}", EscapeIdentifier(mainTableName));
                sql = sql.Replace("{segmentColumn}", segmentColumn);
                sql = sql.Replace("{anchorColumn}", anchorColumn);
                sql = sql.Replace("{selectionWhereClause}", additionalWhere);
            }
            else
            {
                _logger.LogWarning("SQL script not found at {Path}, using inline SQL", sqlFilePath);
                sql = BuildInlineAnalysisSql(mainTableName, segmentColumn, anchorColumn, additionalWhere);
            }

            try
            {
                await using var connection = new SqlConnection(connectionString);
                // Dapper maps result columns to PricingEquationDataRow by name, so the script's
                // column aliases must match the property names. The timeout is 120 seconds.
                var results = await connection.QueryAsync<PricingEquationDataRow>(sql, commandTimeout: 120);
                return results.ToList();
            }
            catch (Exception ex)
            {
                // Query failures come back as an empty list, which AnalyzeAsync reports as having
                // no data.
                _logger.LogError(ex, "Error executing pricing equation analysis query");
                return new List<PricingEquationDataRow>();
            }
        } // end ExtractDataAsync

        /// <summary>
        /// Escapes a name for use inside square-bracketed SQL identifiers.
        /// </summary>
        private static string EscapeIdentifier(string? name)
        {
            // Doubles every closing bracket so the name cannot end the bracketed identifier early:
            // "a]b" becomes "a]]b". Null becomes an empty string. Callers add the surrounding
            // brackets themselves.
            return (name ?? "").Replace("]", "]]");
        }

        /// <summary>
        /// Inline SQL fallback in case the script file isn't available.
        /// </summary>
        private static string BuildInlineAnalysisSql(string mainTableName, string segmentColumn, string anchorColumn, string additionalWhere = "")
        {
            // Nulls are replaced by defaults: cost, prices and Last12 by 0, strategy by 'X',
            // description and segment by ''. IsVendorItem is 1 only when VendorOwned is 'VEND'.
            // Only rows with positive cost and a non-empty segment are returned, ordered by
            // segment and then SKU.
            return $@"
SELECT
    m.[SKU],
    m.[StoreNumber],
    ISNULL(CAST({segmentColumn} AS NVARCHAR(100)), '') AS SegmentValue,
    ISNULL(m.[Cost], 0) AS Cost,
    ISNULL(m.[CurrentPrice], 0) AS CurrentPrice,
    ISNULL({anchorColumn}, 0) AS AnchorPrice,
    ISNULL(m.[Last12], 0) AS Last12,
    ISNULL(m.[PricingStrategy], 'X') AS PricingStrategy,
    CASE WHEN ISNULL(m.[VendorOwned], 'NON') = 'VEND' THEN 1 ELSE 0 END AS IsVendorItem,
    ISNULL(m.[Description], '') AS [Description]
FROM [{EscapeIdentifier(mainTableName)}] m
WHERE m.[Cost] > 0
  AND {segmentColumn} IS NOT NULL
  AND {segmentColumn} <> ''
{additionalWhere}
ORDER BY {segmentColumn}, m.[SKU]";
        }

        /// <summary>
        /// Writes the pricing equation formula to the main table's Formula1/Formula2/Formula3 columns.
        /// </summary>
        public async Task<int> WriteToFormulaColumnsAsync(
            PricingEquationProfile profile,
            string mainTableName,
            string selectionWhereClause = "",
            IProgress<(string Phase, int Current, int Total)>? progress = null)
        {
            // Returns the number of rows updated, or 0 when there is no connection string or the
            // statement fails.
            var connectionString = _connectionStringProvider.ActiveConnectionString;
            if (string.IsNullOrEmpty(connectionString))
                return 0;

            progress?.Report(("Generating equation SQL...", 0, 100));

            // Build the SQL formula expression
            var formulaSql = BuildPricingEquationSQL(profile, mainTableName);
            // BuildPricingEquationSQL returns "0" instead of an empty string when the profile has
            // no equations, so such a profile still runs the UPDATE and writes 0 into Formula1 and
            // Formula2.
            if (string.IsNullOrEmpty(formulaSql))
                return 0;

            // Build sensitivity multiplier CASE statement
            var sensitivityCaseSql = BuildSensitivityMultiplierCaseSQL(profile);

            var whereClause = string.IsNullOrWhiteSpace(selectionWhereClause)
                ? "" : $" AND ({selectionWhereClause})";

            // Formula1 gets the curve price, Formula3 the strategy multiplier and Formula2 their
            // product. Rows with cost 0 or below, or outside the caller's clause, are not touched.
            var fullSql = $@"
UPDATE [{EscapeIdentifier(mainTableName)}]
SET
    [Formula1] = {formulaSql},
    [Formula2] = {formulaSql} * {sensitivityCaseSql},
    [Formula3] = {sensitivityCaseSql}
WHERE [Cost] > 0{whereClause}";

            progress?.Report(("Writing to Formula columns...", 50, 100));

            try
            {
                await using var connection = new SqlConnection(connectionString);
                var affected = await connection.ExecuteAsync(fullSql, commandTimeout: 120);
                _logger.LogInformation("Wrote pricing equation to Formula columns: {Rows} rows updated", affected);
                progress?.Report(("Complete", 100, 100));
                return affected;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error writing pricing equation to Formula columns");
                return 0;
            }
        } // end WriteToFormulaColumnsAsync

        /// <summary>
        /// Generates the SQL CASE expression for computing pricing from the profile's equations.
        /// Uses per-segment equations (EXP(intercept + slope * LN(cost))) with CASE on segment column.
        /// Falls back to the overall fallback equation if present.
        /// </summary>
        public string BuildPricingEquationSQL(PricingEquationProfile profile, string mainTableName)
        {
            // Returns the literal "0" so the result can still be used as a SQL expression.
            if (profile.Equations.Count == 0 && profile.FallbackEquation == null)
                return "0";

            // Escaped once here; every later use wraps it in brackets to qualify the column
            // references.
            mainTableName = EscapeIdentifier(mainTableName);

            var sb = new System.Text.StringBuilder();

            // Map the segment field to the actual main table column
            var segmentColumn = profile.SegmentField switch
            {
                "Class2" => $"[{mainTableName}].[Class2]",
                "Dept2" => $"[{mainTableName}].[Dept2]",
                "ProductGroup2" => $"[{mainTableName}].[ProductGroup2]",
                "Class" => $"[{mainTableName}].[Class]",
                "Dept" => $"[{mainTableName}].[Dept]",
                "DRAVEZA_Taxonomy1Desc" => $"[{mainTableName}].[DRAVEZA_Taxonomy1Desc]",
                "DRAVEZA_Taxonomy2Desc" => $"[{mainTableName}].[DRAVEZA_Taxonomy2Desc]",
                "DRAVEZA_Taxonomy3Desc" => $"[{mainTableName}].[DRAVEZA_Taxonomy3Desc]",
                _ => $"[{mainTableName}].[Class2]" // default fallback
            };

            // SQL Server takes the first WHEN that matches, so the order of the clauses decides
            // which equation prices each row.
            sb.AppendLine("CASE");

            // Per-segment WHEN clauses
            foreach (var eq in profile.Equations.OrderByDescending(e => e.SampleSize))
            {
                var segVal = eq.SegmentValue.Replace("'", "''");
                // G17 with the invariant culture keeps the full double precision and always writes
                // a dot as the decimal mark, whatever the machine's locale.
                var intercept = eq.Intercept.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                var slope = eq.Slope.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                sb.AppendLine($"    WHEN {segmentColumn} = N'{segVal}' AND ISNULL([{mainTableName}].[Cost], 0) > 0");
                // EXP(a + b·LN(cost)) equals e^a · cost^b; one-argument LOG in SQL Server is the
                // natural log, so a cost of 1 gives EXP(intercept). The result is rounded to
                // DECIMAL(18,2).
                sb.AppendLine($"        THEN CAST(EXP({intercept} + {slope} * LOG(CAST([{mainTableName}].[Cost] AS FLOAT))) AS DECIMAL(18,2))");
            }

            // Fallback WHEN: global equation
            if (profile.FallbackEquation != null)
            {
                var fbI = profile.FallbackEquation.Intercept.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                var fbS = profile.FallbackEquation.Slope.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                // Comes after every segment clause, so it only catches positive-cost rows whose
                // segment matched none of them.
                sb.AppendLine($"    WHEN ISNULL([{mainTableName}].[Cost], 0) > 0");
                sb.AppendLine($"        THEN CAST(EXP({fbI} + {fbS} * LOG(CAST([{mainTableName}].[Cost] AS FLOAT))) AS DECIMAL(18,2))");
            }

            // Rows with null or non-positive cost, and unmatched rows when there is no fallback,
            // get 0.
            sb.AppendLine("    ELSE 0");
            sb.AppendLine("END");

            return sb.ToString();
        }

        /// <summary>
        /// Generates the SQL CASE expression for sensitivity multipliers based on PricingStrategy.
        /// </summary>
        private string BuildSensitivityMultiplierCaseSQL(PricingEquationProfile profile)
        {
            // Use the overrides if present, otherwise the first model's multipliers
            var effectiveMultipliers = profile.SensitivityOverrides.Count > 0
                ? profile.SensitivityOverrides
                : profile.Equations.FirstOrDefault()?.SensitivityMultipliers ?? new Dictionary<string, double>();

            // With no multipliers at all, the factor is the constant 1.0, so Formula2 equals
            // Formula1.
            if (effectiveMultipliers.Count == 0)
                return "1.0";

            var sb = new System.Text.StringBuilder();
            sb.Append("CASE");

            // Keys are sorted so the same profile always produces the same SQL text. Quotes are
            // doubled so a key like O'X stays inside its string literal.
            foreach (var kvp in effectiveMultipliers.OrderBy(k => k.Key))
            {
                var key = kvp.Key.Replace("'", "''");
                // G6 keeps six significant digits, so 1.0500000001 is written as 1.05.
                var value = kvp.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
                // Unlike the C# lookup in AnalyzeAsync, the key is compared as stored and not
                // upper-cased here. [PricingStrategy] is not qualified with the table name.
                sb.Append($" WHEN [PricingStrategy] = N'{key}' THEN {value}");
            }

            sb.Append(" ELSE 1.0 END");
            return sb.ToString();
        }

        #endregion
    }
}
