/*
 * Collects a store's pricing rows for the Store Assessment and returns them, with diagnostics, as
 * a single `Result`. `GatherAsync` first picks a store profile and SKU keying. For ObriTo stores
 * it requires a non-empty ObriToLevels table. It then loads up to `MaxSchemes` rounding schemes
 * through `LoadSchemesAsync` and builds one accumulator around them. Each main table is read in
 * turn: an optional keying diagnostic query, then a row query whose rows go into the accumulator.
 * The summed keying counts decide the mis-keying finding, and the accumulator's cells, warnings
 * and scheme names are packaged into `CyrevoGathered`.
 */
using System.Linq;
using AlveTro.Common.Services;
using AlveTro.Helper;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.ObriTo;

/// <summary>
/// Gathers a store's pricing data for the Store Assessment: reads each main table,
/// feeds the rows to the assessment accumulator and loads the rounding schemes
/// offered by the assessment.
/// </summary>
public class ObriToAssessmentDataService : IObriToAssessmentDataService
{
    private readonly Microsoft.Extensions.Logging.ILogger<ObriToAssessmentDataService> logger;
    private readonly DatabaseService databaseService;
    private readonly AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService;
    private readonly IRoundingSchemeService roundingSchemeService;

    /// <summary>Most rounding schemes offered by the assessment.</summary>
    internal const int MaxSchemes = 6;

    /// <summary>
    /// Order sets priority: these names come after the default and before every other available
    /// name. They are matched case-insensitively, and names not in the available list are dropped.
    /// Seven entries against a cap of six means these alone can fill the list.
    /// </summary>
    private static readonly string[] PreferredSchemes = { "TV-1", "Sybefen-1", "AF-1", "AF-2", "DRAVEZA-1", "DRAVEZA-2", "MM 2016" };

    public ObriToAssessmentDataService(
        Microsoft.Extensions.Logging.ILogger<ObriToAssessmentDataService> logger,
        DatabaseService databaseService,
        AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService,
        IRoundingSchemeService roundingSchemeService)
    {
        this.logger = logger;
        this.databaseService = databaseService;
        this.applicationSettingsService = applicationSettingsService;
        this.roundingSchemeService = roundingSchemeService;
    }

    /// <summary>
    /// The rounding schemes offered by the assessment: the configured default scheme
    /// first, then the preferred schemes, then the remaining schemes, up to
    /// <see cref="MaxSchemes"/>.
    /// </summary>
    private async System.Threading.Tasks.Task<(System.Collections.Generic.List<AlveTro.Common.Services.ObriTo.CyrevoRoundingScheme>
        Schemes, string DefaultName)> LoadSchemesAsync()
    {
        // Blank names are removed, the rest trimmed and de-duplicated ignoring case; the first
        // spelling seen is kept. A null name list from the service gives an empty list, so no
        // schemes load.
        var availableNames = (roundingSchemeService.RoundingSchemeNames ?? new System.Collections.Generic.List<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When the configured default is null or not among the available names, `defaultName`
        // stays null and ordering starts with the preferred list.
        var preferredDefault = roundingSchemeService.DefaultRoundingSchemeName?.Trim();
        var defaultName =
            availableNames.FirstOrDefault(n => string.Equals(n, preferredDefault, System.StringComparison.OrdinalIgnoreCase));

        // Example: available ["AF-1", "tv-1", "Custom"] with default "custom" gives "Custom", then
        // "TV-1" mapped to the stored spelling "tv-1", then "AF-1". The `Select` swaps each
        // candidate for its spelling in `availableNames`, and `Take` cuts to six before any
        // database lookup.
        var ordered = new[] { defaultName }
            .Concat(PreferredSchemes)
            .Concat(availableNames)
            .Where(n => n != null && availableNames.Contains(n, System.StringComparer.OrdinalIgnoreCase))
            .Select(n => availableNames.First(a => string.Equals(a, n, System.StringComparison.OrdinalIgnoreCase)))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Take(MaxSchemes)
            .ToList();

        var schemes = new System.Collections.Generic.List<AlveTro.Common.Services.ObriTo.CyrevoRoundingScheme>();
        foreach (var name in ordered)
        {
            // Takes the highest ID among rows whose trimmed name matches. A name with no row is
            // skipped, and no later name replaces it, so fewer than six schemes can be returned.
            var id = await databaseService.QueryFirstOrDefaultAsync<int?>(
                "SELECT TOP (1) ID FROM RoundingScheme WHERE LTRIM(RTRIM(SchemeName)) = @Name ORDER BY ID DESC",
                new { Name = name });
            if (id == null) continue;

            // Upper limit of the scheme; a missing value reads as 0.
            var upperLimit = await databaseService.QueryFirstOrDefaultAsync<decimal?>(
                "SELECT ISNULL(UpperLimit, 0) FROM RoundingScheme WHERE ID = @Id",
                new { Id = id });
            // A null from the query, when no row comes back, also becomes a cap of 0.
            var cap = upperLimit ?? 0m;

            // Detail amounts are cast to decimal(18,2) so the columns bind to `BandDto` by name. A
            // null result becomes an empty band list.
            var bands = await databaseService.QueryAsync<BandDto>(
                "SELECT CAST(FromAmount AS decimal(18,2)) FromAmount, CAST(ToAmount AS decimal(18,2)) ToAmount, "
                + "CAST(SetAmount AS decimal(18,2)) SetAmount FROM RoundingSchemeDetail WHERE RoundingScheme_ID = @Id",
                new { Id = id }, timingEnabled: false) ?? new System.Collections.Generic.List<BandDto>();
            AlveTro.Common.Services.ObriTo.CyrevoIncrement? increment = null;
            // A null model leaves `levels` empty, so no increment is built and the scheme keeps
            // its database bands.
            var model = roundingSchemeService.GetSchemeModel(name);
            var levels = model?.RoundingIncrement ?? new System.Collections.Generic.List<AlveTro.Common.Models.Rounding.RoundingLevel>();
            // An increment is built only when some level has a positive set value other than
            // 99999.99, and it is read from the first such level.
            if (levels.Any(x => x.SetValue > 0m && x.SetValue != 99999.99m))
            {
                var inc = levels.First(x => x.SetValue > 0m && x.SetValue != 99999.99m).AsIncrementRoundingModel();
                increment = new AlveTro.Common.Services.ObriTo.CyrevoIncrement(
                    inc.IncrementAmount, inc.RoundingMethodIndex, inc.AboveAmount, inc.OffsetAmount);
            }
            // Bands are dropped only when an increment exists and the model has no left or right
            // rounding. In that case the scheme rounds by increment alone; in every other case the
            // detail rows become bands, possibly none.
            var rounding = increment != null && (model == null || (model.RoundingRight.Count == 0 && model.RoundingLeft.Count == 0))
                ? System.Array.Empty<AlveTro.Common.Services.ObriTo.CyrevoRoundingBand>()
                : (System.Collections.Generic.IReadOnlyList<AlveTro.Common.Services.ObriTo.CyrevoRoundingBand>)
                    bands.Select(b => new AlveTro.Common.Services.ObriTo.CyrevoRoundingBand(b.FromAmount, b.ToAmount, b.SetAmount)).ToList();
            schemes.Add(new AlveTro.Common.Services.ObriTo.CyrevoRoundingScheme(name, rounding, cap, increment));
        }

        // The default falls back to the first loaded scheme when the configured one failed to
        // load, and is null when no scheme loaded.
        var resolvedDefault = defaultName != null && schemes.Any(s => s.Name == defaultName)
            ? defaultName
            : schemes.FirstOrDefault()?.Name;
        return (schemes, resolvedDefault);
    }

    /// <summary>
    /// Returns `Failure` with a message for unsupported vendors, missing or empty ObriTo levels, or
    /// no main tables. Any other exception is logged and returned as `Failure`, while cancellation
    /// propagates as an exception.
    /// </summary>
    public async System.Threading.Tasks.Task<AlveTro.Common.Models.Result<CyrevoGathered>> GatherAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            var vendorType = applicationSettingsService.PrimaryVendorType;
            // `For` returns null for vendor types the assessment does not cover, and that ends the
            // gather with a failure.
            var profile = AlveTro.Common.Services.ObriTo.StoreAssessmentProfile
                .For(vendorType, applicationSettingsService.UsesObriToLevels());
            if (profile == null)
                return AlveTro.Common.Models.Result<CyrevoGathered>.Failure(
                    "The Store Assessment covers ObriTo, Do it Best and VelleRex stores.");
            var tv = profile.UsesObriToLevels;

            // SKU keying: pre-transition Do it Best stores translate ObriTo item
            // numbers (TVDravezaSkuXref); all other stores read item numbers as they are.
            var keying = vendorType == AlveTro.Common.Enums.VendorTypeEnum.TorlaTec && !applicationSettingsService.IsObriToTransitioned()
                ? AlveTro.Common.Services.ObriTo.CyrevoKeying.ConvertTvtoDraveza
                : AlveTro.Common.Services.ObriTo.CyrevoKeying.AsIs;
            // Two separate checks, one for a missing table and one for an empty table, both give
            // the same message. The table check runs first, so the count query never runs against
            // a missing table.
            if (tv && !await TableExistsAsync("ObriToLevels"))
                return AlveTro.Common.Models.Result<CyrevoGathered>.Failure(
                    "ObriTo levels have not been calculated yet. Sync vendor data and build the main table, then run the assessment.");
            if (tv && (await databaseService.QueryFirstAsync<int>("SELECT COUNT_BIG(*) FROM dbo.ObriToLevels") == 0))
                return AlveTro.Common.Models.Result<CyrevoGathered>.Failure(
                    "ObriTo levels have not been calculated yet. Sync vendor data and build the main table, then run the assessment.");
            // Whether the translation table exists decides how the diagnostic and row queries are
            // built. Non-ObriTo stores skip it, and the fingerprint below is then null; it is also
            // null when the property is absent.
            var translationReady = tv && await TableExistsAsync("TVDravezaSkuXref");
            // Level inputs fingerprint stored on the ObriToLevels table.
            string? inputsFingerprint = tv
                ? await databaseService.QueryFirstOrDefaultAsync<string>(
                    "SELECT CAST(value AS nvarchar(4000)) FROM sys.extended_properties WHERE class = 1 AND minor_id = 0 AND major_id = OBJECT_ID(N'dbo.ObriToLevels', N'U') AND name = N'MM_InputsFingerprint'")
                : null;

            var tables = new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.List<string>>();
            // The same `tables` dictionary passed here is then handed to
            // `RemoveStoreRoutingFilters` along with the table list.
            var mainTables = await databaseService.GetMainTablesToSearchAsync(tables) ?? new System.Collections.Generic.List<string>();
            if (mainTables.Count == 0)
                return AlveTro.Common.Models.Result<CyrevoGathered>.Failure(
                    "No main tables were found. Import POS data and build the main table first.");
            databaseService.RemoveStoreRoutingFilters(tables, mainTables);

            // Defaults of 0.95 and 0.05 apply when the settings are not stored.
            var margin = applicationSettingsService.GetValue(AlveTro.Common.Enums.ApplicationSettingKey.StoreAssessmentTempMargin, 0.95m);
            var variance = applicationSettingsService.GetValue(AlveTro.Common.Enums.ApplicationSettingKey.StoreAssessmentVariance, 0.05m);
            var (schemes, defaultName) = await LoadSchemesAsync();
            // One context, holding the schemes and profile, is shared by the single accumulator
            // that receives every table's rows.
            var context = new AlveTro.Common.Services.ObriTo.CyrevoContext(margin, variance)
            {
                Schemes = schemes, Profile = profile
            };
            var accumulator = new AlveTro.Common.Services.ObriTo.ObriToAssessmentAccumulator(context);
            var warnings = new System.Collections.Generic.List<string>();
            // Unit counts are summed over all tables before the mis-keying test, so the decision
            // is store-wide, not per table.
            decimal keyedUnits = 0, otherUnits = 0, totalStoreUnits = 0;
            int tvOnly = 0, tablesRead = 0;
            foreach (var table in mainTables)
            {
                // Cancellation is checked once per table, before that table's queries, so a
                // running query is not interrupted by this check.
                cancellationToken.ThrowIfCancellationRequested();
                var singleMainTable = AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(table);
                var store = StoreFromTableName(table);
                // A single main table reads with a null store filter. Otherwise the filter comes
                // from the store's RSC, and it is also null when the gate says the RSC cannot
                // build.
                var rsc = singleMainTable ? null : await StoreRscAsync(store);
                // Keying coverage diagnostic (ObriTo only).
                KeyingDto? keyingResult = null;
                // The diagnostic gets a 600-second timeout. If it returns no row, that table adds
                // nothing to the keying totals.
                if (tv)
                    keyingResult = await databaseService.QueryFirstOrDefaultAsync<KeyingDto>(
                        AlveTro.Common.Services.ObriTo.ObriToAssessmentSql.BuildKeyingDiagnosticQuery(table, translationReady), commandTimeout: 600);
                if (keyingResult != null)
                {
                    // The configured keying decides which count is "keyed". As-is keying counts Do
                    // it Best key units as keyed, and converting keying counts ObriTo key
                    // units. The other count goes to otherUnits for the mis-keying check.
                    keyedUnits += keying == AlveTro.Common.Services.ObriTo.CyrevoKeying.AsIs
                        ? keyingResult.DravezaKeyUnits : keyingResult.TvKeyUnits;
                    otherUnits += keying == AlveTro.Common.Services.ObriTo.CyrevoKeying.AsIs
                        ? keyingResult.TvKeyUnits : keyingResult.DravezaKeyUnits;
                    totalStoreUnits += keyingResult.TotalUnits;
                    // `tvOnly` is later reported only for as-is keying with the translation table
                    // present.
                    tvOnly += keyingResult.TvOnlyItems;
                }
                string query;
                // ObriTo stores build the query from keying and translation readiness, others from
                // the profile. Both pass the store-grouping flag only for a single main table.
                if (tv)
                {
                    query = AlveTro.Common.Services.ObriTo.ObriToAssessmentSql.BuildRowQuery(
                        table,
                        store,
                        keying,
                        translationReady,
                        singleMainTable ? (bool?)databaseService.UseStoreGrouping : null);
                }
                else
                {
                    query = AlveTro.Common.Services.ObriTo.ObriToAssessmentSql.BuildRowQuery(
                        table,
                        store,
                        profile,
                        singleMainTable ? (bool?)databaseService.UseStoreGrouping : null);
                }
                // `rsc` binds to the `@Store` parameter with a 900-second timeout. A null result
                // counts as an unreadable table.
                var rows = await databaseService.QueryAsync<RowDto>(query, new { Store = rsc }, commandTimeout: 900, timingEnabled: false);
                // An unreadable table adds a warning and is not counted in `tablesRead`; the
                // gather continues with the next table.
                if (rows == null)
                {
                    warnings.Add(string.Concat("Could not read ", table, "; it is left out of the assessment."));
                    continue;
                }
                // A null or empty awareness code becomes 'X', and otherwise only its first
                // character is kept.
                foreach (var r in rows)
                    accumulator.Add(new AlveTro.Common.Services.ObriTo.CyrevoRow(
                        r.Store, r.Sku, r.Dept, r.DeptDesc, string.IsNullOrEmpty(r.Awareness) ? 'X' : r.Awareness[0],
                        r.CurrentPrice, r.Cost, r.Units, r.Retail, r.TvL1, r.TvL15, r.TvL2,
                        r.IsVendor, r.HasTvRow, r.TvMatched)
                    {
                        Description = r.Description, Category = r.Category, CategoryDesc = r.CategoryDesc, SubCategory = r.SubCategory,
                        SubCategoryDesc = r.SubCategoryDesc, ProductGroup = r.ProductGroup, ProductGroupDesc = r.ProductGroupDesc
                    });
                tablesRead++;
            }

            // Diagnostics: keying decision, with a loud mis-keying warning.
            bool misKeyed = tv && AlveTro.Common.Services.ObriTo.ObriToAssessmentSql.IsMisKeyed(keyedUnits, otherUnits, totalStoreUnits);
            // The message stays null unless the store-wide totals are judged mis-keyed, which is
            // only tested for ObriTo stores.
            string? misKeyMessage = null;
            if (misKeyed)
            {
                // As-is keying corresponds to a transitioned setup, so its message advises
                // switching to pre-transition, and the reverse for converting keying.
                misKeyMessage = keying == AlveTro.Common.Services.ObriTo.CyrevoKeying.AsIs
                    ? "AlveTro is set up as transitioned, but most of this store's POS items still use ObriTo item numbers. On Options › Store Information, set ObriTo store to Pre-transition, rebuild the main table, then open the assessment again."
                    : "AlveTro is set up as pre-transition, but most of this store's POS items use Do it Best SKUs. On Options › Store Information, set ObriTo store to Transitioned, rebuild the main table, then open the assessment again.";
                logger.LogWarning(
                    "ObriTo assessment: SKU keying looks wrong ({Keying}): configured {Configured:N0}, other {Other:N0}, total {Total:N0} units",
                    keying, keyedUnits, otherUnits, totalStoreUnits);
            }
            // Converting keying without the translation table cannot match ObriTo item numbers, so
            // a warning is added even though the gather still succeeds.
            if (tv && keying == AlveTro.Common.Services.ObriTo.CyrevoKeying.ConvertTvtoDraveza && !translationReady)
                warnings.Add("Do it Best's ObriTo matching (TVDravezaSkuXref) has not synced, so ObriTo item numbers cannot be matched. Sync vendor data first.");
            logger.LogInformation(
                "Store assessment ({Profile}) gathered {Tables} tables, {Cells} cells ({Keying})",
                profile.Key, tablesRead, accumulator.Cells.Count, keying);

            // `defaultName` here is the resolved default from `LoadSchemesAsync`.
            // `RoundingSchemes` lists the loaded schemes in their priority order.
            var gathered = new CyrevoGathered(
                accumulator.Cells,
                accumulator.PackSizeSuspects,
                new AlveTro.Common.Services.ObriTo.CyrevoDataFindings(misKeyed, misKeyMessage)
                {
                    Warnings = warnings,
                    ItemNumbersRead = tv
                        ? AlveTro.Common.Services.ObriTo.ObriToAssessmentSql.DescribeItemNumbers(
                            keying, keying == AlveTro.Common.Services.ObriTo.CyrevoKeying.AsIs && translationReady ? tvOnly : 0)
                        : null
                },
                keying,
                tablesRead,
                inputsFingerprint)
            {
                Profile = profile,
                TaxonomyNames = accumulator.Descriptions,
                RoundingSchemes = new System.Collections.Generic.List<string>(
                    schemes.Select(s => s.Name)),
                DefaultRoundingScheme = defaultName
            };
            return AlveTro.Common.Models.Result<CyrevoGathered>.Success(gathered);
        }
        catch (System.OperationCanceledException)
        {
            // Rethrown before the general catch so cancellation reaches the caller rather than
            // becoming a `Failure` result.
            throw;
        }
        catch (System.Exception ex)
        {
            // The exception is both logged and carried in the returned failure.
            logger.LogError(ex, "ObriTo assessment: gathering store data failed");
            return AlveTro.Common.Models.Result<CyrevoGathered>.Failure(ex);
        }
    }

    /// <summary>
    /// Looks only for a user table ('U') in the dbo schema. The name is concatenated inside
    /// `OBJECT_ID` as a parameter value.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> TableExistsAsync(string table) =>
        await databaseService.QueryFirstAsync<int>(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.' + @Table, N'U') IS NULL THEN 0 ELSE 1 END",
            new { Table = table }) == 1;

    /// <summary>
    /// `RscGate.Evaluate` decides whether the store's RSC is usable. When it cannot build, null is
    /// returned and the row query runs without a store filter value.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> StoreRscAsync(string store)
    {
        var rsc = AlveTro.Common.Services.Import.RscGate.Evaluate(
            await databaseService.GetSpecificRSCAsync(store));
        return rsc.CanBuild ? rsc.FilterRsc : null;
    }

    /// <summary>
    /// Example: "Main_042_A" gives "042" and a name without '_' is returned whole. A single main
    /// table always maps to "ALL".
    /// </summary>
    internal static string StoreFromTableName(string table)
    {
        if (AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(table)) return "ALL";
        var parts = table.Split('_');
        return parts.Length > 1 ? parts[1] : table;
    }

    /// <summary>
    /// Receives the detail amounts already cast to decimal(18,2) by the band query.
    /// </summary>
    private sealed class BandDto
    {
        public decimal FromAmount { get; set; }
        public decimal ToAmount { get; set; }
        public decimal SetAmount { get; set; }
    }

    /// <summary>
    /// Property names must match the row query's column aliases for binding. Store and Sku default
    /// to empty strings, and `TvMatched` is nullable.
    /// </summary>
    private sealed class RowDto
    {
        public string Store { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? Dept { get; set; }
        public string? DeptDesc { get; set; }
        public string? Category { get; set; }
        public string? CategoryDesc { get; set; }
        public string? SubCategory { get; set; }
        public string? SubCategoryDesc { get; set; }
        public string? ProductGroup { get; set; }
        public string? ProductGroupDesc { get; set; }
        public string? Awareness { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal Cost { get; set; }
        public decimal Units { get; set; }
        public decimal Retail { get; set; }
        public decimal TvL1 { get; set; }
        public decimal TvL15 { get; set; }
        public decimal TvL2 { get; set; }
        public bool IsVendor { get; set; }
        public bool HasTvRow { get; set; }
        public bool? TvMatched { get; set; }
    }

    /// <summary>
    /// Per-table counts from the keying diagnostic. The unit columns are summed across tables in
    /// `GatherAsync`.
    /// </summary>
    private sealed class KeyingDto
    {
        public decimal DravezaKeyUnits { get; set; }
        public decimal TvKeyUnits { get; set; }
        public decimal TotalUnits { get; set; }
        public int TvOnlyItems { get; set; }
        public int DravezaOnlyItems { get; set; }
    }
}
