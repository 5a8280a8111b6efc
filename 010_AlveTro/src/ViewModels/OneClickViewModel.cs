/*
 * Computes price-level statistics for a selection of items and exposes them as bindable
 * properties. InitializeAsync receives the selection's filters and main table names, builds the
 * store list, and runs the first calculation. PopulateCurrentStoreAsync then runs one aggregate
 * SQL query over a UNION of those tables and fills the counts, shares and potentials. Later
 * changes to the store, price choice or exclusion toggles re-run the calculation, unless the
 * change happens during initialization. The constructor shows a busy splash that stays up until
 * InitializeAsync finishes, so InitializeAsync must be called once after construction.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Core;
using AlveTro.DXSplashScreen;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels;

/// <summary>
/// DevExpress generates a runtime subclass for POCO view models, and that subclass raises change
/// notifications for the virtual auto-properties below. Non-virtual properties get no automatic
/// notification.
/// </summary>
[POCOViewModel]
public class OneClickViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// Receives the single row of the aggregate query; each property name matches a column alias in
    /// that query. L100 to L700 are bucket counts, Pot values are sales-weighted gaps to the next
    /// price point, P-prefixed values count PricingStrategy codes and V-prefixed values count
    /// sVelocity codes.
    /// </summary>
    private class LevelCountsResult
    {
        public int FilterTotal { get; set; }
        public int L100 { get; set; }
        public int L200 { get; set; }
        public int L300 { get; set; }
        public int L400 { get; set; }
        public int L500 { get; set; }
        public int L600 { get; set; }
        public int L700 { get; set; }
        public decimal Pot100 { get; set; }
        public decimal Pot300 { get; set; }
        public decimal Pot500 { get; set; }
        public int PS { get; set; }
        public int PC { get; set; }
        public int PN { get; set; }
        public int PB { get; set; }
        public int PX { get; set; }
        public int PA { get; set; }
        public int PD { get; set; }
        public int PE { get; set; }
        public int VA { get; set; }
        public int VB { get; set; }
        public int VC { get; set; }
        public int VD { get; set; }
        public int VX { get; set; }
    }

    // Sensitivity Mix data row: a strategy label and its share of the counted items.
    public sealed record SensitivityMixRow(string Label, decimal Pct);

    /// <summary>
    /// Each calculation assigns a new list rather than mutating this one, so the generated property
    /// raises a change for bound views.
    /// </summary>
    public virtual List<SensitivityMixRow> SensitivityMixRows { get; set; } = new();

    public ObservableCollection<string> StoreList { get; set; } = new ObservableCollection<string>();

    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly ILogger<OneClickViewModel> logger;
    private readonly DatabaseService databaseService;
    private readonly ISelectionService selectionService;

    /// <summary>
    /// While true, the notifying setters skip recalculation, so InitializeAsync can set state and
    /// then run the calculation exactly once.
    /// </summary>
    private bool _initializing = false;
    private bool currentPriceChecked;

    private string currentStore;
    private bool excludeZeroOnHand;
    private bool excludeZeroSales;
    private bool futurePriceChecked;

    private ISplashScreenManagerService? splashScreenService = null;

    /// <summary>
    /// Both are replaced by InitializeAsync with non-null values; the table list may be replaced
    /// again by the fallback in PopulateCurrentStoreAsync.
    /// </summary>
    private Dictionary<string, List<string>> currentFilters = new();
    private List<string> currentMainTableNames = new();

    public OneClickViewModel(ILogger<OneClickViewModel> logger,
        ApplicationSettingsService applicationSettingsService,
        DatabaseService databaseService,
        ISelectionService selectionService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;
        this.databaseService = databaseService;
        this.selectionService = selectionService;
        // The splash service may not resolve yet at construction; in that case only IsBusy is set,
        // and later accesses retry the lookup.
        ShowSplashScreen();
        SetSplashScreenState("Loading...");
    }

    public async Task InitializeAsync(Dictionary<string, List<string>> filters, List<string> mainTableNames)
    {
        // LoadStoresAsync assigns CurrentStore, and this flag stops that assignment from starting
        // a calculation of its own before the explicit one below.
        _initializing = true;

        try
        {
            // Null arguments become empty collections, so later lookups and the table-count check
            // never see null.
            currentFilters = filters ?? new Dictionary<string, List<string>>();
            currentMainTableNames = mainTableNames ?? new List<string>();

            excludeZeroOnHand = false;
            excludeZeroSales = false;
            currentPriceChecked = true;

            CreateDescriptions();
            await LoadStoresAsync();
            await PopulateCurrentStoreAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged, not rethrown; the finally block still clears the flag and hides
            // the splash, so the view is never left busy.
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            _initializing = false;
            HideSplashScreen();
        }
    }

    public virtual decimal AItems { get; set; }

    public virtual decimal ARanking { get; set; }

    public virtual decimal AVRanking { get; set; }

    public virtual decimal BItems { get; set; }

    public virtual decimal BlindItems { get; set; }

    public virtual decimal BRanking { get; set; }

    public virtual decimal BVRanking { get; set; }

    public virtual decimal CItems { get; set; }

    public virtual decimal Compitems { get; set; }

    public virtual decimal CRanking { get; set; }

    /// <summary>
    /// The query picks its price column from FuturePriceChecked alone. This flag's value is not
    /// read there, but setting it still triggers a recalculation.
    /// </summary>
    public virtual bool CurrentPriceChecked
    {
        get => currentPriceChecked;
        set
        {
            currentPriceChecked = value;
            RaisePropertyChanged(nameof(CurrentPriceChecked));
            // The returned task is discarded; PopulateCurrentStoreAsync catches and logs its own
            // exceptions, so none escape unobserved.
            if (!_initializing)
                _ = PopulateCurrentStoreAsync();
        }
    }

    /// <summary>
    /// Holds a store number or "ALL"; any other value is injected into the SQL filter as a quoted
    /// literal by PopulateCurrentStoreAsync.
    /// </summary>
    public virtual string CurrentStore
    {
        get => currentStore;
        set
        {
            currentStore = value;
            RaisePropertyChanged(nameof(CurrentStore));
            if (!_initializing)
                _ = PopulateCurrentStoreAsync();
        }
    }

    public virtual decimal CVRanking { get; set; }

    public virtual decimal DItems { get; set; }

    public virtual decimal DRanking { get; set; }

    public virtual decimal DVRanking { get; set; }

    /// <summary>
    /// When true, the calculation adds an OnHand &lt;&gt; 0 condition to every table's WHERE
    /// clause.
    /// </summary>
    public virtual bool ExcludeZeroOnHand
    {
        get => excludeZeroOnHand;
        set
        {
            excludeZeroOnHand = value;
            RaisePropertyChanged(nameof(ExcludeZeroOnHand));
            if (!_initializing)
                _ = PopulateCurrentStoreAsync();
        }
    }

    /// <summary>
    /// When true, the calculation adds a Last12 &lt;&gt; 0 condition, which also drops items whose
    /// potential would be zero anyway.
    /// </summary>
    public virtual bool ExcludeZeroSales
    {
        get => excludeZeroSales;
        set
        {
            excludeZeroSales = value;
            RaisePropertyChanged(nameof(ExcludeZeroSales));
            if (!_initializing)
                _ = PopulateCurrentStoreAsync();
        }
    }

    public virtual bool FuturePriceChecked
    {
        get => futurePriceChecked;
        set
        {
            futurePriceChecked = value;
            RaisePropertyChanged(nameof(FuturePriceChecked));
            if (!_initializing)
                _ = PopulateCurrentStoreAsync();
        }
    }

    /// <summary>
    /// Set by ShowSplashScreen and cleared by HideSplashScreen even when no splash service is
    /// available, so views can bind to it independently of the splash.
    /// </summary>
    public virtual bool IsBusy { get; set; }

    public virtual decimal Level100Count { get; set; }

    public virtual string Level100Description { get; set; }

    /// <summary>
    /// Percent values are fractions of the filtered total, not multiples of 100; 25 of 200 items
    /// gives 0.125.
    /// </summary>
    public virtual decimal Level100Percent { get; set; }

    public virtual decimal Level100Potential { get; set; }

    public virtual decimal Level200Count { get; set; }

    public virtual string Level200Description { get; set; }

    public virtual decimal Level200Percent { get; set; }

    public virtual decimal Level200Potential { get; set; }

    public virtual decimal Level300Count { get; set; }

    public virtual string Level300Description { get; set; }

    public virtual decimal Level300Percent { get; set; }

    public virtual decimal Level300Potential { get; set; }

    public virtual decimal Level400Count { get; set; }

    public virtual string Level400Description { get; set; }

    public virtual decimal Level400Percent { get; set; }

    public virtual decimal Level400Potential { get; set; }

    public virtual decimal Level500Count { get; set; }

    public virtual string Level500Description { get; set; }

    public virtual decimal Level500Percent { get; set; }

    public virtual decimal Level500Potential { get; set; }

    public virtual decimal Level600Count { get; set; }

    public virtual string Level600Description { get; set; }

    public virtual decimal Level600Percent { get; set; }

    public virtual decimal Level600Potential { get; set; }

    public virtual decimal Level700Count { get; set; }

    public virtual string Level700Description { get; set; }

    public virtual decimal Level700Percent { get; set; }

    public virtual decimal Level700Potential { get; set; }

    public virtual decimal LevelNotInCount { get; set; }

    public virtual string LevelNotInDescription { get; set; }

    public virtual decimal LevelNotInPercent { get; set; }

    public virtual decimal LevelNotInPotential { get; set; }

    public virtual decimal LevelTotalCount { get; set; }

    public virtual decimal LevelTotalPercent { get; set; }

    public virtual decimal LevelTotalPotential { get; set; }

    public virtual decimal MeanLevel { get; set; }

    public virtual decimal NonCompItems { get; set; }

    public virtual decimal PricingBlind { get; set; }

    public virtual decimal PricingComp { get; set; }

    public virtual decimal PricingNonComp { get; set; }

    public virtual decimal PricingSensitive { get; set; }

    public virtual bool PricingVisibility { get; set; }

    public virtual string SensitiveItems
    {
        get; set;
    }

    public virtual bool VelocityVisibility { get; set; }

    public virtual decimal XItems { get; set; }

    public virtual decimal XRanking { get; set; }

    public virtual decimal XVRanking { get; set; }

    /// <summary>
    /// Resolves the DevExpress splash service lazily through the view model's service container and
    /// gives it a fresh splash view model. Lookup exceptions are swallowed, and a null result is
    /// not cached, so every access before the service becomes available tries again.
    /// </summary>
    private ISplashScreenManagerService? SplashScreenService
    {
        get
        {
            if (splashScreenService is null)
            {
                try
                {
                    splashScreenService = this.GetService<ISplashScreenManagerService>();
                    if (splashScreenService != null)
                        splashScreenService.ViewModel = new DXSplashScreenViewModelEx();
                }
                catch (Exception) { }
            }

            return splashScreenService;
        }
    }

    #region Dock
    public IDocumentOwner? DocumentOwner { get; set; } = null;

    /// <summary>
    /// Read by the document host as the caption of the hosted document.
    /// </summary>
    public object? Title { get; } = "One Click Statistics";
    #endregion

    #region Methods
    /// <summary>
    /// Builds the bucket captions from the primary vendor's short name, in the same order as the
    /// L100 to L700 conditions in the query. If the settings read throws, the descriptions stay
    /// unset.
    /// </summary>
    private void CreateDescriptions()
    {
        try
        {
            string vn = applicationSettingsService.PrimaryVendorNameShort;

            Level100Description = "Less Than " + vn + " Retail";
            Level200Description = "Equal To " + vn + " Retail";
            Level300Description = "Greater Than " + vn + " Retail and Less Than " + vn + " Level 1";
            Level400Description = "Equal To " + vn + " Level 1";
            Level500Description = "Greater Than " + vn + " Level 1 and Less Than " + vn + " Level 2";
            Level600Description = "Equal To " + vn + " Level 2";
            Level700Description = "Greater Than " + vn + " Level 2";
            LevelNotInDescription = "Not In " + vn + " Hardware Price File";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }

    /// <summary>
    /// Asks the hosting document owner to close this document, passing true for the force flag;
    /// with no owner set, nothing happens.
    /// </summary>
    public void DoneClick()
    {
        try
        {
            DocumentOwner?.Close(this, true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }

    /// <summary>
    /// The cast assumes the service's view model is still the DXSplashScreenViewModelEx assigned in
    /// SplashScreenService; its state is reset before closing.
    /// </summary>
    private void HideSplashScreen(string type = "")
    {
        IsBusy = false;

        if (SplashScreenService != null)
        {
            var vm = (DXSplashScreenViewModelEx)SplashScreenService.ViewModel;
            vm!.Reset();
            SplashScreenService.Close();
        }
    }

    /// <summary>
    /// Builds the store choices from the StoreNumber filter. For [12, 15] the list is [ALL, 12, 15]
    /// and ALL is selected; for [12] it is just [12]. A missing key, an empty list or a list
    /// containing ALL gives only [ALL].
    /// </summary>
    private async Task LoadStoresAsync()
    {
        try
        {
            await Task.Delay(0);

            var stores = new List<string>();

            if (currentFilters.TryGetValue("StoreNumber", out var selectedStores) &&
                selectedStores.Count > 0 &&
                !selectedStores.Contains("ALL"))
            {
                if (selectedStores.Count > 1)
                {
                    stores.Add("ALL");
                }

                stores.AddRange(selectedStores);
            }
            else
            {
                stores.Add("ALL");
            }

            StoreList = new ObservableCollection<string>(stores);

            // Runs while _initializing is true in the normal path, so the setter does not start a
            // calculation here.
            CurrentStore = StoreList.FirstOrDefault();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }

    /// <summary>
    /// Zeroes every displayed count, share, potential and ranking before a calculation. An early
    /// return or failure therefore leaves zeros, while SensitivityMixRows and the visibility flags
    /// keep their previous values.
    /// </summary>
    private void ResetLevelCounts()
    {
        Level100Potential = Level100Percent = Level100Count =
        Level200Potential = Level200Percent = Level200Count =
        Level300Potential = Level300Percent = Level300Count =
        Level400Potential = Level400Percent = Level400Count =
        Level500Potential = Level500Percent = Level500Count =
        Level600Potential = Level600Percent = Level600Count =
        Level700Potential = Level700Percent = Level700Count =
        LevelNotInPotential = LevelNotInPercent = LevelNotInCount =
        LevelTotalPotential = LevelTotalPercent = LevelTotalCount =
        XRanking = DRanking = CRanking = BRanking = ARanking =
        XVRanking = DVRanking = CVRanking = BVRanking = AVRanking = decimal.Zero;
    }

    /// <summary>
    /// Recomputes all statistics for the current store and toggles: it builds a WHERE clause,
    /// repeats it over each main table inside one UNION ALL, aggregates once, and then derives
    /// counts, fractions and potentials. It shows the splash on entry and hides it in finally, even
    /// on early return.
    /// </summary>
    private async Task PopulateCurrentStoreAsync()
    {
        ShowSplashScreen();

        try
        {
            SetSplashScreenState("Calculating Statistics");
            ResetLevelCounts();

            // Fall back to every main table when no main tables were supplied for the selection.
            if (currentMainTableNames.Count == 0)
            {
                // An empty filter dictionary requests the table list for an unfiltered selection.
                // The result replaces currentMainTableNames, so later recalculations reuse it
                // without asking again.
                var fallback = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
                currentMainTableNames = fallback ?? new List<string>();
                logger.LogWarning("One Click: current selection resolved to no main tables; falling back to all tables ({Count}).", currentMainTableNames.Count);
                // With still no tables there is nothing to union, so the reset zeros remain on
                // screen.
                if (currentMainTableNames.Count == 0)
                    return;
            }

            string priceField = FuturePriceChecked ? "FuturePrice" : "CurrentPrice";
            string vend = applicationSettingsService.LorraBexVendor.VendorTypeName;

            // Remove the StoreNumber key from the filter to avoid duplicating the store filter
            // that's injected via CurrentStore below. On "ALL" it is removed only when per-store
            // tables already hold just the selected stores; a table holding every store keeps it.
            var nonStoreFilters =
                new Dictionary<string, List<string>>(currentFilters, StringComparer.OrdinalIgnoreCase);
            if ((!string.IsNullOrWhiteSpace(CurrentStore) && CurrentStore != "ALL") ||
                !AlveTro.Common.Constants.StoreRoutingFilterPolicy.AnyAllStoresTable(currentMainTableNames))
                nonStoreFilters.Remove("StoreNumber");

            // The selection service returns bare conditions without the WHERE keyword, since it is
            // added below. Extra conditions are joined with AND only when text already exists. For
            // store 12 with both exclusions on and no other filters, the result is StoreNumber =
            // '12' AND OnHand <> 0 AND Last12 <> 0.
            var where = new System.Text.StringBuilder(selectionService.WhereMainTableSQL(nonStoreFilters, ""));
            if (!string.IsNullOrWhiteSpace(CurrentStore) && CurrentStore != "ALL")
                where.Append($"{(where.Length > 0 ? " AND " : "")}StoreNumber = '{CurrentStore.Replace("'", "''")}'");
            if (ExcludeZeroOnHand)
                where.Append($"{(where.Length > 0 ? " AND " : "")}OnHand <> 0");
            if (ExcludeZeroSales)
                where.Append($"{(where.Length > 0 ? " AND " : "")}Last12 <> 0");

            // The same clause is applied to every table in the union, so all tables must have the
            // filtered columns.
            string whereClause = where.Length > 0 ? $"WHERE {where}" : "";

            // Build a UNION of every selected main table, project the price field as P, then run a
            // single aggregate query so level counts/sums cover the entire selection scope.
            var perTableSelects = currentMainTableNames.Select(t =>
                $"SELECT [{priceField}] AS P, Retail, Level1, Level2, Last12, PricingStrategy, sVelocity " +
                $"FROM [{t}] {whereClause}");

            string combined = string.Join("\nUNION ALL\n", perTableSelects);

            // One aggregate pass over the union computes every bucket. An item with no Retail is
            // not in the price file and falls in none of them; nulls in the price, Level1, Level2
            // or Last12 columns count as 0. Each bucket takes only prices above the ones before
            // it, so a row lands in exactly one: a price equal to both Retail and Level1 counts
            // in L200 only.
            string query = $@"
SELECT
    COUNT(*) AS FilterTotal,
    SUM(CASE WHEN ISNULL(P,0) < Retail THEN 1 ELSE 0 END) AS L100,
    SUM(CASE WHEN ISNULL(P,0) = Retail THEN 1 ELSE 0 END) AS L200,
    SUM(CASE WHEN ISNULL(P,0) > Retail AND ISNULL(P,0) < ISNULL(Level1,0) THEN 1 ELSE 0 END) AS L300,
    SUM(CASE WHEN ISNULL(P,0) > Retail AND ISNULL(P,0) = ISNULL(Level1,0) THEN 1 ELSE 0 END) AS L400,
    SUM(CASE WHEN ISNULL(P,0) > Retail AND ISNULL(P,0) > ISNULL(Level1,0) AND ISNULL(P,0) < ISNULL(Level2,0) THEN 1 ELSE 0 END) AS L500,
    SUM(CASE WHEN ISNULL(P,0) > Retail AND ISNULL(P,0) > ISNULL(Level1,0) AND ISNULL(P,0) = ISNULL(Level2,0) THEN 1 ELSE 0 END) AS L600,
    SUM(CASE WHEN ISNULL(P,0) > Retail AND ISNULL(P,0) > ISNULL(Level1,0) AND ISNULL(P,0) > ISNULL(Level2,0) THEN 1 ELSE 0 END) AS L700,
    SUM(CASE WHEN ISNULL(P,0) < Retail THEN (ISNULL(Retail,0) - ISNULL(P,0)) * ISNULL(Last12,0) ELSE 0 END) AS Pot100,
    SUM(CASE WHEN ISNULL(P,0) > Retail AND ISNULL(P,0) < ISNULL(Level1,0) THEN (ISNULL(Level1,0) - ISNULL(P,0)) * ISNULL(Last12,0) ELSE 0 END) AS Pot300,
    SUM(CASE WHEN ISNULL(P,0) > Retail AND ISNULL(P,0) > ISNULL(Level1,0) AND ISNULL(P,0) < ISNULL(Level2,0) THEN (ISNULL(Level2,0) - ISNULL(P,0)) * ISNULL(Last12,0) ELSE 0 END) AS Pot500,
    SUM(CASE WHEN PricingStrategy = 'S' THEN 1 ELSE 0 END) AS PS,
    SUM(CASE WHEN PricingStrategy = 'C' THEN 1 ELSE 0 END) AS PC,
    SUM(CASE WHEN PricingStrategy = 'N' THEN 1 ELSE 0 END) AS PN,
    SUM(CASE WHEN PricingStrategy = 'B' THEN 1 ELSE 0 END) AS PB,
    SUM(CASE WHEN PricingStrategy = 'X' THEN 1 ELSE 0 END) AS PX,
    SUM(CASE WHEN PricingStrategy = 'A' THEN 1 ELSE 0 END) AS PA,
    SUM(CASE WHEN PricingStrategy = 'D' THEN 1 ELSE 0 END) AS PD,
    SUM(CASE WHEN PricingStrategy = 'E' THEN 1 ELSE 0 END) AS PE,
    SUM(CASE WHEN sVelocity = 'A' THEN 1 ELSE 0 END) AS VA,
    SUM(CASE WHEN sVelocity = 'B' THEN 1 ELSE 0 END) AS VB,
    SUM(CASE WHEN sVelocity = 'C' THEN 1 ELSE 0 END) AS VC,
    SUM(CASE WHEN sVelocity = 'D' THEN 1 ELSE 0 END) AS VD,
    SUM(CASE WHEN sVelocity = 'X' THEN 1 ELSE 0 END) AS VX
FROM ({combined}) AS combined";

            // A null result or a zero FilterTotal returns early below, so the divisions by
            // totalCount never see zero.
            var resultRows = await databaseService.QueryAsync<LevelCountsResult>(query, null, 600, false);
            var rs = resultRows?.FirstOrDefault();

            if (rs == null || rs.FilterTotal == 0)
                return;

            decimal totalCount = rs.FilterTotal;

            // Worked case: with Retail 10, Level1 12, Level2 15 and a price of 13, the row counts
            // in L500 and adds (15 - 13) * Last12 to Pot500. A null price is treated as 0, so it
            // counts in L100 whenever Retail is above 0.
            Level100Count = rs.L100;
            Level200Count = rs.L200;
            Level300Count = rs.L300;
            Level400Count = rs.L400;
            Level500Count = rs.L500;
            Level600Count = rs.L600;
            Level700Count = rs.L700;

            // Items that land in no bucket, those with no Retail, make up the "Not In" count. With
            // 100 rows and bucket counts summing to 92, LevelNotInCount is 8.
            LevelNotInCount = totalCount - (rs.L100 + rs.L200 + rs.L300 + rs.L400 + rs.L500 + rs.L600 + rs.L700);
            LevelTotalCount = totalCount;

            Level100Potential = rs.Pot100;
            Level300Potential = rs.Pot300;
            Level500Potential = rs.Pot500;
            // Only buckets 100, 300 and 500 carry a potential, because only they lie strictly
            // below a next price point; the other buckets keep the zero set by ResetLevelCounts.
            LevelTotalPotential = rs.Pot100 + rs.Pot300 + rs.Pot500;

            // Dividing a decimal by a decimal keeps fractional results; 30 of 120 items gives
            // 0.25.
            Level100Percent = Level100Count / totalCount;
            Level200Percent = Level200Count / totalCount;
            Level300Percent = Level300Count / totalCount;
            Level400Percent = Level400Count / totalCount;
            Level500Percent = Level500Count / totalCount;
            Level600Percent = Level600Count / totalCount;
            Level700Percent = Level700Count / totalCount;
            LevelNotInPercent = LevelNotInCount / totalCount;

            // With no vendor type name, rankings stay zero, and the visibility flags and mix rows
            // keep their earlier values.
            if (!string.IsNullOrEmpty(vend))
            {
                // For this vendor type the ranking properties take the A, B, C, D and X strategy
                // codes directly, velocity is hidden, and the mix adds an E row that has no
                // ranking property.
                if (vend == "TorlaTec")
                {
                    VelocityVisibility = false;
                    PricingVisibility = true;
                    ARanking = rs.PA / totalCount;
                    BRanking = rs.PB / totalCount;
                    CRanking = rs.PC / totalCount;
                    DRanking = rs.PD / totalCount;
                    XRanking = rs.PX / totalCount;

                    SensitivityMixRows = new List<SensitivityMixRow>
                    {
                        new("Price Sensitive (A)", rs.PA / totalCount),
                        new("High Awareness (B)", rs.PB / totalCount),
                        new("Moderate Awareness (C)", rs.PC / totalCount),
                        new("Low Awareness (D)", rs.PD / totalCount),
                        new("Commodity (E)", rs.PE / totalCount),
                        new("Not Assigned (X)", rs.PX / totalCount),
                    };
                }
                else
                {
                    // For every other vendor type, ARanking to DRanking take the S, C, N and B
                    // strategy codes, the V-prefixed rankings show the sVelocity code shares, and
                    // velocity is shown.
                    VelocityVisibility = true;
                    PricingVisibility = true;
                    ARanking = rs.PS / totalCount;
                    BRanking = rs.PC / totalCount;
                    CRanking = rs.PN / totalCount;
                    DRanking = rs.PB / totalCount;
                    XRanking = rs.PX / totalCount;
                    AVRanking = rs.VA / totalCount;
                    BVRanking = rs.VB / totalCount;
                    CVRanking = rs.VC / totalCount;
                    DVRanking = rs.VD / totalCount;
                    XVRanking = rs.VX / totalCount;

                    SensitivityMixRows = new List<SensitivityMixRow>
                    {
                        new("Sensitive (S)", rs.PS / totalCount),
                        new("Competitive (C)", rs.PC / totalCount),
                        new("Non-Competitive (N)", rs.PN / totalCount),
                        new("Blind (B)", rs.PB / totalCount),
                        new("Not Assigned (X)", rs.PX / totalCount),
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // A query or mapping failure is logged; the values reset at the start stay zero.
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            HideSplashScreen();
        }
    }

    public void PrintClick()
    {
    }

    /// <summary>
    /// The status text is written to the splash view model and is skipped when no splash service is
    /// available.
    /// </summary>
    private void SetSplashScreenState(string state)
    {
        if (SplashScreenService != null)
        {
            SplashScreenService.ViewModel.Status = state;
        }
    }

    /// <summary>
    /// The view model is reset before each display, so a previous status does not carry over; type
    /// and 700 are passed to Show unchanged.
    /// </summary>
    private void ShowSplashScreen(string type = "")
    {
        IsBusy = true;

        if (SplashScreenService != null)
        {
            var vm = (DXSplashScreenViewModelEx)SplashScreenService.ViewModel;
            vm!.Reset();
            SplashScreenService.Show(type, 700);
        }
    }
    #endregion

    /// <summary>
    /// Leaves the cancel flag untouched, so the document always closes.
    /// </summary>
    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }
}
