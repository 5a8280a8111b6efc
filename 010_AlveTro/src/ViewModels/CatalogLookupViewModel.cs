/*
 * Runs a catalog lookup screen for the configured vendor. The view calls SearchFunction as the
 * user types; it runs a LIKE search on the vendor's local catalog table and returns up to 25
 * matches. Choosing a suggestion, or calling LookupSku, starts LoadDetailAsync. That method first
 * maps an ObriTo item number to its DRAVEZA SKU when the cross-reference table exists, then awaits
 * the local detail and pricing, then starts the cloud fetch without awaiting it. When the cloud
 * result arrives, CompareSyncState compares local and cloud fields and sets the sync text. The
 * Has* flags are computed, so the code raises their change notifications after each reload.
 */
using System.Collections;
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.ViewModels;

/// <summary>
/// DevExpress builds a runtime subclass of this POCO type whose virtual auto-properties raise
/// change notifications; the protected constructor is reachable from that subclass.
/// </summary>
[POCOViewModel]
public class CatalogLookupViewModel : ViewModelBase
{
    private readonly ILogger<CatalogLookupViewModel> logger;
    private readonly DatabaseService databaseService;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IApiClientService apiClientService;
    private readonly IClipboardService clipboardService;

    public virtual string SearchText { get; set; } = "";

    /// <summary>
    /// Initial prompt only; SearchCatalogForSuggestAsync replaces it with "Searching...", a result
    /// count or a failure message.
    /// </summary>
    public virtual string SearchStatusText { get; set; } = "Type at least 3 characters to search";

    public virtual string StoreNumber { get; set; } = "";

    /// <summary>
    /// Hands the suggest search to the view as a delegate; each call yields CatalogSearchResultItem
    /// rows, or an empty list when a non-cancellation error occurs.
    /// </summary>
    public Func<string?, CancellationToken, Task<IList>> SearchFunction => SearchCatalogForSuggestAsync;

    public virtual CatalogDetailRecord? SelectedDetail { get; set; }

    public virtual ObservableCollection<CatalogZonePricing> ZonePricing { get; set; }

    public virtual CatalogMappPricing? MappPricing { get; set; }

    public virtual bool IsLoadingDetail { get; set; }

    /// <summary>
    /// These getters have no setter to raise notifications, so ClearDetail, LoadLocalDetailAsync
    /// and LoadCloudDetailAsync call RaisePropertiesChanged after they change the backing values.
    /// </summary>
    public virtual bool HasDetail => SelectedDetail is not null;
    public virtual bool HasZonePricing => ZonePricing?.Count > 0;
    public virtual bool HasMappPricing => MappPricing is not null;

    /// <summary>
    /// Filled only from the first cloud pricing row, and only when the vendor uses the DRAVEZA
    /// catalog; otherwise it stays null or is reset to null.
    /// </summary>
    public virtual decimal? DravezaLevel1 { get; set; }

    public virtual decimal? DravezaLevel2 { get; set; }

    // Cloud comparison properties
    public virtual CloudSkuDetail? CloudDetail { get; set; }

    public virtual ObservableCollection<CatalogZonePricing> CloudZonePricing { get; set; }

    public virtual bool IsLoadingCloud { get; set; }

    public virtual bool HasCloudData => CloudDetail is not null;
    public virtual bool HasCloudZonePricing => CloudZonePricing?.Count > 0;

    public virtual string? CloudStatusText { get; set; }

    /// <summary>
    /// True only after CompareSyncState finds no differences; every cloud miss or failure sets it
    /// to false.
    /// </summary>
    public virtual bool CloudSyncMatch { get; set; }

    public virtual string? SyncComparisonText { get; set; }

    /// <summary>
    /// Emery uses the same Sybefen catalog tables, so both vendor types take the Sybefen query paths.
    /// </summary>
    public virtual bool IsSybefenVendor => VendorType is VendorTypeEnum.Sybefen or VendorTypeEnum.Emery;
    public virtual bool IsDravezaVendor => VendorType.UsesDravezaCatalog();

    /// <summary>
    /// Null means the table has not been checked yet. After the first TableExistsAsync the answer
    /// is cached for the life of this view model.
    /// </summary>
    private bool? _crossReferenceAvailable;

    /// <summary>
    /// ObriTo item numbers are searchable only when the vendor is ObriTo and the
    /// cross-reference table exists in this database.
    /// </summary>
    private async Task<bool> SearchesObriToItemNumbersAsync()
    {
        if (VendorType != VendorTypeEnum.ObriTo)
            return false;

        // The ??= awaits the database check only while the cache is null; later calls reuse the
        // stored answer.
        _crossReferenceAvailable ??= await databaseService.TableExistsAsync("TVDravezaSkuXref");
        return _crossReferenceAvailable.Value;
    }

    /// <summary>
    /// Any enum value without its own arm falls to the default text.
    /// </summary>
    public virtual string VendorDisplayName => VendorType switch
    {
        VendorTypeEnum.Sybefen => "VelleRex",
        VendorTypeEnum.Emery => "Emery Jensen",
        VendorTypeEnum.TorlaTec => "Do it Best",
        VendorTypeEnum.ObriTo => "ObriTo",
        _ => "Unknown Vendor"
    };

    /// <summary>
    /// Read from settings on every access, so the vendor-dependent paths follow the current
    /// setting.
    /// </summary>
    public VendorTypeEnum VendorType => applicationSettingsService.PrimaryVendorType;

    protected CatalogLookupViewModel(
        ILogger<CatalogLookupViewModel> logger,
        DatabaseService databaseService,
        ApplicationSettingsService applicationSettingsService,
        IApiClientService apiClientService,
        IClipboardService clipboardService)
    {
        this.logger = logger;
        this.databaseService = databaseService;
        this.applicationSettingsService = applicationSettingsService;
        this.apiClientService = apiClientService;
        this.clipboardService = clipboardService;

        // Starting with empty collections lets the Has* getters and the bindings read a count
        // instead of null.
        ZonePricing = [];
        CloudZonePricing = [];
        // A null store number in settings becomes an empty string, which OpenInWeb then leaves out
        // of the query string.
        StoreNumber = applicationSettingsService.StoreNumber ?? "";
    }

    [Command]
    public void SelectSuggestion(object? parameter)
    {
        // Any other parameter type is ignored.
        if (parameter is CatalogSearchResultItem suggestion)
        {
            SearchText = suggestion.Sku.Trim();
            // The load is not awaited, so the command returns at once; LoadDetailAsync handles its
            // own errors.
            _ = LoadDetailAsync(suggestion.Sku.Trim());
        }
    }

    /// <summary>
    /// Resets local and cloud state together, then raises the computed Has* flags, which would not
    /// update by themselves.
    /// </summary>
    private void ClearDetail()
    {
        SelectedDetail = null;
        ZonePricing = [];
        MappPricing = null;
        DravezaLevel1 = null;
        DravezaLevel2 = null;
        CloudDetail = null;
        CloudZonePricing = [];
        CloudStatusText = null;
        SyncComparisonText = null;
        RaisePropertiesChanged(
            nameof(HasDetail), nameof(HasZonePricing), nameof(HasMappPricing),
            nameof(HasCloudData), nameof(HasCloudZonePricing));
    }

    /// <summary>
    /// A cancellation is rethrown so the caller can drop a search that has been superseded; any
    /// other error is logged and returns an empty list.
    /// </summary>
    private async Task<IList> SearchCatalogForSuggestAsync(string? text, CancellationToken token)
    {
        SearchStatusText = "Searching...";

        try
        {
            var results = await SearchCatalogAsync(text);
            // SearchCatalogAsync takes no token, so cancellation is checked after the query, and a
            // stale result never updates the status text.
            token.ThrowIfCancellationRequested();
            // With 1 result the text is "1 item found"; with 3 it is "3 items found".
            SearchStatusText = results.Count > 0
                ? $"{results.Count} item{(results.Count == 1 ? "" : "s")} found"
                : "No items found";
            return results;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Catalog search failed for '{SearchText}'", text);
            SearchStatusText = "Search failed";
            return new List<CatalogSearchResultItem>();
        }
    }

    private async Task<List<CatalogSearchResultItem>> SearchCatalogAsync(string? searchText)
    {
        // For input "abc" the pattern is "%abc%", which matches anywhere in the text, and
        // prefixPattern is "abc%", which matches at the start; null input interpolates as empty
        // text.
        var pattern = $"%{searchText}%";

        // The Sybefen check comes first, so a vendor type for which both flags were true would
        // take this branch.
        if (IsSybefenVendor)
        {
            // Skips deleted rows, puts SKUs that start with the input first and then sorts by SKU;
            // a null query result becomes an empty list.
            return await databaseService.QueryAsync<CatalogSearchResultItem>(@"
SELECT TOP 25 Sku, Description
FROM [SybefenCatalogRecords]
WHERE DeleteDate IS NULL
  AND (Sku LIKE @pattern OR Description LIKE @pattern)
ORDER BY CASE WHEN Sku LIKE @prefixPattern THEN 0 ELSE 1 END, Sku",
                new { pattern, prefixPattern = $"{searchText}%" },
                commandTimeout: 600) ?? [];
        }

        if (IsDravezaVendor)
        {
            // The union query that includes ObriTo item numbers is used only when that check
            // passes; otherwise the plain DRAVEZA query runs.
            var searchesTvItems = await SearchesObriToItemNumbersAsync();

            // Cross-reference rows get MatchRank 0 so a ObriTo item-number hit sorts above
            // plain DRAVEZA SKU or description hits; within a rank, prefix matches come first, keyed
            // on the TV number when present.
            return await databaseService.QueryAsync<CatalogSearchResultItem>(searchesTvItems
                ? @"
SELECT TOP 25 Sku, Description, ObriToItemNumber
FROM (
    SELECT dc.SKUNum AS Sku, dc.Description, CAST(NULL AS nvarchar(50)) AS ObriToItemNumber, 1 AS MatchRank
    FROM [DRAVEZACatalogRecords] dc
    WHERE dc.DeleteDate IS NULL
      AND (dc.SKUNum LIKE @pattern OR dc.Description LIKE @pattern)
    UNION ALL
    SELECT dc.SKUNum, dc.Description, LTRIM(RTRIM(x.TVItemNum)), 0
    FROM [TVDravezaSkuXref] x
    INNER JOIN [DRAVEZACatalogRecords] dc
        ON dc.SKUNum = LTRIM(RTRIM(x.DravezaSkuNum)) AND dc.DeleteDate IS NULL
    WHERE x.DeleteDate IS NULL
      AND x.TVItemNum LIKE @pattern
) q
ORDER BY MatchRank,
         CASE WHEN ISNULL(ObriToItemNumber, Sku) LIKE @prefixPattern THEN 0 ELSE 1 END,
         ISNULL(ObriToItemNumber, Sku)"
                : @"
SELECT TOP 25 SKUNum AS Sku, Description
FROM [DRAVEZACatalogRecords]
WHERE DeleteDate IS NULL
  AND (SKUNum LIKE @pattern OR Description LIKE @pattern)
ORDER BY CASE WHEN SKUNum LIKE @prefixPattern THEN 0 ELSE 1 END, SKUNum",
                new { pattern, prefixPattern = $"{searchText}%" },
                commandTimeout: 600) ?? [];
        }

        // Vendor types that use neither catalog get no suggestions.
        return [];
    }

    /// <summary>
    /// Both loading flags go up together; IsLoadingDetail is cleared here, while IsLoadingCloud is
    /// cleared in the finally of LoadCloudDetailAsync.
    /// </summary>
    private async Task LoadDetailAsync(string sku)
    {
        IsLoadingDetail = true;
        IsLoadingCloud = true;
        CloudStatusText = "Fetching cloud data...";
        SyncComparisonText = null;

        try
        {
            // A typed or selected ObriTo item number is translated to its DRAVEZA SKU; if no
            // mapping exists the text is used as a DRAVEZA SKU directly.
            if (await SearchesObriToItemNumbersAsync())
            {
                // When one TV number maps to several DRAVEZA SKUs, ordering by DravezaSkuNum with
                // TOP 1 picks the lowest-sorting SKU.
                var dravezaSku = await databaseService.QueryFirstOrDefaultAsync<string?>(@"
SELECT TOP 1 LTRIM(RTRIM(x.DravezaSkuNum)) AS DravezaSku
FROM [TVDravezaSkuXref] x
WHERE x.DeleteDate IS NULL AND x.TVItemNum = @tvItemNumber
ORDER BY x.DravezaSkuNum", new { tvItemNumber = sku });

                if (!string.IsNullOrWhiteSpace(dravezaSku))
                {
                    sku = dravezaSku;
                }
            }

            // Local lookup first (fast)
            await LoadLocalDetailAsync(sku);

            // Fire-and-forget cloud fetch (slower)
            _ = LoadCloudDetailAsync(sku);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load catalog detail for SKU '{Sku}'", sku);
            // On failure, local and cloud state are both cleared, so the screen shows no detail.
            ClearDetail();
        }
        finally
        {
            IsLoadingDetail = false;
        }
    }

    /// <summary>
    /// Picks the query set by vendor type. For a vendor that matches neither branch the data stays
    /// unchanged, but the Has* notifications are still raised.
    /// </summary>
    private async Task LoadLocalDetailAsync(string sku)
    {
        if (IsSybefenVendor)
        {
            // Unlike the DRAVEZA query, deleted Sybefen items are still returned and shown with Status
            // 'Deleted'.
            var detailResults = await databaseService.QueryAsync<CatalogDetailRecord>(@"SELECT
    SKU AS Sku, Description, VendorNumber, VendorName, Dept AS Department,
    PG, MC, PS AS PricingStrategy, DOM, RDOM,
    LastUpdate,
    CASE WHEN DeleteDate IS NOT NULL THEN 'Deleted' ELSE 'Active' END AS Status
FROM [SybefenCatalogRecords]
WHERE SKU = @sku", new { sku }, commandTimeout: 600);

            // Only the first returned row is used when several share the SKU.
            var detail = detailResults?.FirstOrDefault();
            if (detail != null)
            {
                // Marks the record as coming from the Sybefen path; the DRAVEZA branch sets this
                // flag to false.
                detail.IsSybefen = true;
                SelectedDetail = detail;

                // Zone pricing
                var zoneResults = await databaseService.QueryAsync<CatalogZonePricing>(@"SELECT Sku, Zone, Retail, Level1, Level2, MSURetail, LastUpdate
FROM [SybefenZoneRecords]
WHERE Sku = @sku AND DeleteDate IS NULL
ORDER BY CASE WHEN Zone = 99999 THEN 0 ELSE 1 END, Zone", new { sku }, commandTimeout: 600);
                // The query returns zone 99999 first and then the other zones in ascending order;
                // a null result becomes an empty collection.
                ZonePricing = new ObservableCollection<CatalogZonePricing>(zoneResults ?? []);

                // MAPP pricing
                var mappResults = await databaseService.QueryAsync<CatalogMappPricing>(@"SELECT MapPriceAmt AS MapPrice, ImapPriceAmt AS ImapPrice, LastUpdate
FROM [SybefenMappPricingRecords]
WHERE SybefenStockNum = @sku AND DeleteDate IS NULL", new { sku }, commandTimeout: 600);
                // Without a MAPP row this is null, which makes HasMappPricing false.
                var mapp = mappResults?.FirstOrDefault();
                MappPricing = mapp;
            }
            else
            {
                // An unknown SKU clears the previous item's detail and pricing, so nothing from
                // the old item is left on screen.
                SelectedDetail = null;
                ZonePricing = [];
                MappPricing = null;
            }
        }
        else if (IsDravezaVendor)
        {
            // The WHERE clause excludes deleted rows, so the Status CASE always yields 'Active' on
            // this path.
            var detailResults = await databaseService.QueryAsync<CatalogDetailRecord>(@"SELECT
    SKUNum AS Sku, RSCNum AS RSC, Description,
    VendorNum AS VendorNumber, VendorName, Department,
    SuggestedRetail,
    Unit, ProductGroup, StatusCode, Discontinued,
    LastUpdate,
    CASE WHEN DeleteDate IS NOT NULL THEN 'Deleted' ELSE 'Active' END AS Status
FROM [DRAVEZACatalogRecords]
WHERE SKUNum = @sku AND DeleteDate IS NULL", new { sku }, commandTimeout: 600);

            var detail = detailResults?.FirstOrDefault();
            if (detail != null)
            {
                detail.IsSybefen = false;

                // Several TV item numbers can map to one DRAVEZA SKU; they are joined with ", " for
                // display, or left null when none exist.
                if (await SearchesObriToItemNumbersAsync())
                {
                    var tvResults = await databaseService.QueryAsync<string>(@"SELECT LTRIM(RTRIM(x.TVItemNum)) AS TvItemNumber
FROM [TVDravezaSkuXref] x
WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.DravezaSkuNum)) = @sku
ORDER BY x.TVItemNum", new { sku });
                    // Rows "A1" and "B2" give "A1, B2"; no rows give null.
                    detail.ObriToItemNumber = tvResults?.Count > 0 ? string.Join(", ", tvResults) : null;
                }

                SelectedDetail = detail;
            }
            else
            {
                SelectedDetail = null;
            }
            // DRAVEZA items have no local zone or MAPP pricing; DRAVEZA levels come only from the cloud.
            ZonePricing = [];
            MappPricing = null;
        }

        // Only the local flags are raised here; the cloud flags are raised when
        // LoadCloudDetailAsync finishes.
        RaisePropertiesChanged(
            nameof(HasDetail), nameof(HasZonePricing), nameof(HasMappPricing));
    }

    /// <summary>
    /// Runs unawaited after the local load. Every path ends in the finally block, which clears
    /// IsLoadingCloud and raises the cloud Has* flags; errors are logged as warnings and are not
    /// rethrown.
    /// </summary>
    private async Task LoadCloudDetailAsync(string sku)
    {
        try
        {
            // The vendor id sent is the integer value of CatalogVendorType(), not
            // PrimaryVendorType.
            var cloudResult = await apiClientService.GetCatalogSkuDetailAsync((int)applicationSettingsService.CatalogVendorType(), sku);
            if (cloudResult?.SkuDetails?.Count > 0)
            {
                // Only the first SKU detail returned is used.
                var detail = cloudResult.SkuDetails[0];
                CloudDetail = detail;

                // Cloud zone pricing
                if (detail.PricingDetails?.Count > 0)
                {
                    // Cloud rows are reshaped into the local pricing type so both grids share one
                    // row type; a null zone becomes 0.
                    var cloudZones = detail.PricingDetails.Select(p => new CatalogZonePricing
                    {
                        Sku = p.Sku,
                        Zone = p.Zone ?? 0,
                        Retail = p.Retail,
                        Level1 = p.Level1,
                        Level2 = p.Level2,
                        MSURetail = p.MSURetail,
                        LastUpdate = p.LastUpdate
                    }).ToList();
                    CloudZonePricing = new ObservableCollection<CatalogZonePricing>(cloudZones);

                    if (IsDravezaVendor)
                    {
                        // For DRAVEZA the first pricing row stands for the item's level pricing and
                        // suggested retail.
                        var pricing = detail.PricingDetails[0];
                        DravezaLevel1 = pricing.Level1;
                        DravezaLevel2 = pricing.Level2;
                    }
                }
                else
                {
                    // With no cloud pricing rows, the DRAVEZA levels are cleared for every vendor
                    // type.
                    CloudZonePricing = [];
                    DravezaLevel1 = null;
                    DravezaLevel2 = null;
                }

                // The date is formatted with the MM/dd/yyyy pattern, and "N/A" is used when the
                // cloud gives none.
                CloudStatusText = $"Cloud data loaded (updated {detail.LastUpdated?.ToString("MM/dd/yyyy") ?? "N/A"})";
                // The local detail was awaited before this fetch started, so SelectedDetail is
                // already set when the comparison runs.
                CompareSyncState();
            }
            else
            {
                CloudDetail = null;
                CloudZonePricing = [];
                DravezaLevel1 = null;
                DravezaLevel2 = null;
                CloudStatusText = "SKU not found in cloud";
                SyncComparisonText = null;
                CloudSyncMatch = false;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to fetch cloud detail for SKU '{Sku}'", sku);
            CloudDetail = null;
            CloudZonePricing = [];
            DravezaLevel1 = null;
            DravezaLevel2 = null;
            CloudStatusText = "Cloud unavailable";
            SyncComparisonText = null;
            CloudSyncMatch = false;
        }
        finally
        {
            IsLoadingCloud = false;
            RaisePropertiesChanged(nameof(HasCloudData), nameof(HasCloudZonePricing));
        }
    }

    /// <summary>
    /// Builds a list of field labels that differ between local and cloud data; an empty list means
    /// a match.
    /// </summary>
    private void CompareSyncState()
    {
        // Without both sides there is nothing to compare, so the result is neither a match nor a
        // list of differences.
        if (SelectedDetail is null || CloudDetail is null)
        {
            CloudSyncMatch = false;
            SyncComparisonText = null;
            return;
        }

        var differences = new List<string>();

        // Compare description
        if (!string.Equals(SelectedDetail.Description?.Trim(), CloudDetail.Description?.Trim(), StringComparison.OrdinalIgnoreCase))
            differences.Add("Description");

        // Compare last update timestamp (as sync marker)
        if (SelectedDetail.LastUpdate != CloudDetail.LastUpdated)
            differences.Add("Last Update");

        // Compare SYBEFEN zone 99999 pricing if available
        if (IsSybefenVendor && CloudZonePricing.Count > 0)
        {
            // Only the zone 99999 rows are compared, under the "National" labels.
            var localZone = ZonePricing.FirstOrDefault(z => z.Zone == 99999);
            var cloudZone = CloudZonePricing.FirstOrDefault(z => z.Zone == 99999);
            if (localZone is not null && cloudZone is not null)
            {
                // For example, a local Retail of 9.99 against a cloud Retail of 10.49 adds
                // "National Retail".
                if (localZone.Retail != cloudZone.Retail) differences.Add("National Retail");
                if (localZone.Level1 != cloudZone.Level1) differences.Add("National Level1");
                if (localZone.Level2 != cloudZone.Level2) differences.Add("National Level2");
            }
            else if (localZone is null && cloudZone is not null)
            {
                // A zone 99999 row present locally but missing from the cloud adds no difference.
                differences.Add("National pricing (missing locally)");
            }
        }

        // Compare DRAVEZA suggested retail
        if (IsDravezaVendor)
        {
            // As with the DRAVEZA levels, the first cloud pricing row is taken as the item's
            // retail.
            if (CloudDetail.PricingDetails?.Count > 0)
            {
                var cloudPricing = CloudDetail.PricingDetails[0];
                if (SelectedDetail.SuggestedRetail != cloudPricing.Retail)
                    differences.Add("Suggested Retail");
            }
        }

        CloudSyncMatch = differences.Count == 0;
        // For example, Description and Last Update differences give "Differences: Description,
        // Last Update".
        SyncComparisonText = CloudSyncMatch
            ? "Local data matches cloud"
            : $"Differences: {string.Join(", ", differences)}";
    }

    /// <summary>
    /// Input shorter than 3 characters after trimming is silently ignored.
    /// </summary>
    [Command]
    public void LookupSku()
    {
        var sku = SearchText?.Trim() ?? "";
        if (sku.Length >= 3)
            _ = LoadDetailAsync(sku);
    }

    [Command]
    public void CopySku()
    {
        // A blank SKU copies nothing.
        if (SelectedDetail is not null && !string.IsNullOrWhiteSpace(SelectedDetail.Sku))
        {
            try
            {
                clipboardService.SetText(SelectedDetail.Sku.Trim());
            }
            catch (Exception ex)
            {
                // Clipboard failures are logged and not rethrown, so the command never throws.
                logger.LogError(ex, "Failed to copy SKU to clipboard");
            }
        }
    }

    /// <summary>
    /// DevExpress pairs this with the CopySku command to enable it; it checks only for a detail,
    /// while CopySku also requires a non-blank SKU.
    /// </summary>
    public bool CanCopySku() => SelectedDetail is not null;

    /// <summary>
    /// Without a selected detail, the base address opens with no query string.
    /// </summary>
    [Command]
    public void OpenInWeb()
    {
        try
        {
            var url = "https://www.catalog-portal.example/catalog/lookup";

            if (SelectedDetail is not null && !string.IsNullOrWhiteSpace(SelectedDetail.Sku))
            {
                // The vendor is sent as its enum name, such as ObriTo, not the display name.
                var vendorQs = Uri.EscapeDataString(VendorType.ToString());
                var skuQs = Uri.EscapeDataString(SelectedDetail.Sku.Trim());
                // For vendor ObriTo and SKU "12 34", this appends "?vendor=ObriTo&sku=12%2034".
                url += $"?vendor={vendorQs}&sku={skuQs}";
                // The store parameter is added only when a store number is set.
                if (!string.IsNullOrWhiteSpace(StoreNumber))
                {
                    url += $"&store={Uri.EscapeDataString(StoreNumber.Trim())}";
                }
            }

            // UseShellExecute hands the address to the operating system, which opens it in the
            // default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open catalog lookup in browser");
        }
    }

    public void Cleanup()
    {
    }
}
