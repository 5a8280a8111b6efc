/*
 * Runs the Quick Lookup search and turns each hit into a result that is split around the first
 * case-insensitive match of the search text. Each change to the search text or to a specific store
 * stops the timer and bumps a shared generation counter. Text of three or more characters then
 * restarts a one-shot 500 ms timer, and shorter text clears the results at once. When the timer
 * fires, tables are queried in list order until ten rows are found. A search only publishes its
 * results if the counter has not moved since it began. Initialize must run first to supply the
 * tables and the store list.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Timers;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels;

/// <summary>
/// Per-result view model for the Quick Lookup autocomplete list.
/// Splits a SKU and its Description into before / match / after segments
/// so the view can highlight whichever portion matched the user's search text.
/// </summary>
public class SkuSearchResult
{
    public string Description { get; set; } = string.Empty;
    public string FullDescription { get; set; } = string.Empty;
    public string FullSku { get; set; } = string.Empty;
    public string PostDescription { get; set; } = string.Empty;
    public string PostSku { get; set; } = string.Empty;
    public string PreDescription { get; set; } = string.Empty;
    public string PreSku { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;

public SkuSearchResult()
    {
    }

    /// <summary>
    /// With searchText "b12" and sku "AB123", the match starts at index 1, so PreSku is "A", Sku is
    /// "B12" and PostSku is "3". The matched part keeps the casing of the sku. With no match,
    /// PreSku holds the whole sku and the other two parts are empty.
    /// </summary>
    public SkuSearchResult(string sku, string description, string searchText)
    {
        FullSku = sku;
        FullDescription = description;
        // Without search text nothing is highlighted, so Sku and Description get the full values
        // and every Pre/Post part stays empty.
        if (string.IsNullOrEmpty(searchText))
        {
            Sku = sku;
            Description = description;
            return;
        }

        // SKU split: before match / matched substring / after match.
        if (sku.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) == 0)
        {
            PreSku = string.Empty;
            Sku = sku[..searchText.Length];
            PostSku = sku[searchText.Length..];
        }
        else if (sku.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) > 0)
        {
            var start = sku.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
            PreSku = sku[..start];
            Sku = sku.Substring(start, searchText.Length);
            PostSku = sku[(start + searchText.Length)..];
        }
        else
        {
            PreSku = sku;
            Sku = string.Empty;
            PostSku = string.Empty;
        }

        // Description split — same shape.
        if (!string.IsNullOrEmpty(description) &&
            description.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) == 0)
        {
            PreDescription = string.Empty;
            Description = description[..searchText.Length];
            PostDescription = description[searchText.Length..];
        }
        else if (!string.IsNullOrEmpty(description) &&
                 description.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) > 0)
        {
            var start = description.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
            PreDescription = description[..start];
            Description = description.Substring(start, searchText.Length);
            PostDescription = description[(start + searchText.Length)..];
        }
        else
        {
            PreDescription = description;
            Description = string.Empty;
            PostDescription = string.Empty;
        }
    }
}

/// <summary>
/// ViewModel for the SKU Lookup View (Quick Lookup).
/// Provides fast autocomplete search for SKUs, throttled at 500ms.
/// </summary>
[POCOViewModel]
public class SkuLookupViewModel : ViewModelBase
{
    /// <summary>
    /// Caps the total row count across all tables in one search, and is the number shown in the "N+
    /// matches found" caption.
    /// </summary>
    private const int MaxResults = 10;
    /// <summary>
    /// Table names are pasted into the SQL text rather than passed as parameters, so only letters,
    /// digits and underscores are let through.
    /// </summary>
    private static readonly Regex ValidTableNameRegex = new(@"^[A-Za-z0-9_]+$", RegexOptions.Compiled);
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly DatabaseService databaseService;
    private readonly ILogger<SkuLookupViewModel> logger;

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the UI notifications it
    /// triggers are routed through DispatcherService.
    /// </summary>
    private readonly System.Timers.Timer searchTimer;

    private bool isWaitIndicatorVisible;
    /// <summary>
    /// Read and written with Interlocked/Volatile because the UI thread increments it while timer
    /// callbacks compare against it.
    /// </summary>
    private int searchGeneration;
    /// <summary>
    /// Its order sets the search priority, since earlier tables fill the ten result slots first.
    /// </summary>
    private List<string> MainTableNamesToSearch = [];
    private SkuSearchResult? searchResultsSelectedItem;
    private string searchText = string.Empty;
    private int storeNumberSelectedIndex;

    public virtual ObservableCollection<string> StoreNumberList { get; set;} = [];

public SkuLookupViewModel(ILogger<SkuLookupViewModel> logger, DatabaseService databaseService, ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
        searchTimer = new System.Timers.Timer(500);
        searchTimer.Elapsed += SearchTimer_Elapsed;
        // With AutoReset false the timer fires once per Start, and because GetFilterList calls
        // Stop before Start, every keystroke restarts the full 500 ms.
        searchTimer.AutoReset = false;
        this.logger = logger;
        this.databaseService = databaseService;
    }

    /// <summary>
    /// The table list is copied, so later changes to the caller's list have no effect. "ALL" goes
    /// in at index 0, so index 0 means no store filter. The store filter is shown only when more
    /// than one store row exists; for example, rows "01" and "02" give ALL, 01, 02. Setting the
    /// index to 0 here starts no search.
    /// </summary>
    public void Initialize(List<string> mainTableNamesToSearch)
    {
        MainTableNamesToSearch = mainTableNamesToSearch.ToList();
        List<string> retailCalendarList = (databaseService.Query<string>(
            "SELECT [ItemText] FROM [SelectionLists] WHERE SelectionListName = 'StoreNumber'") ?? []).ToList();
        StoreNumberFilterVisible = retailCalendarList.Count > 1;
        StoreNumberList =  new ObservableCollection<string>(retailCalendarList);
        StoreNumberList.Insert(0, "ALL");
        StoreNumberSelectedIndex = 0;
    }
    public virtual bool IsWaitIndicatorVisible
    {
        get => isWaitIndicatorVisible;
        set
        {
            isWaitIndicatorVisible = value;
            // The setter is reached from the timer thread, so the change notification is
            // marshalled to the UI thread.
            DispatcherService.Invoke(() =>
            {
                RaisePropertyChanged(nameof(IsWaitIndicatorVisible));
            });
        }
    }

    public virtual bool ItemSelected => SearchResultsSelectedItem != null;

    public virtual ObservableCollection<SkuSearchResult>? SearchResults { get; set; }

    public virtual SkuSearchResult? SearchResultsSelectedItem
    {
        get => searchResultsSelectedItem;
        set
        {
            searchResultsSelectedItem = value;
            RaisePropertiesChanged(nameof(SearchResultsSelectedItem), nameof(ItemSelected));
        }
    }

    public virtual int SearchTargetSelectedIndex
    {
        get => applicationSettingsService.GetValue<int>(ApplicationSettingKey.SkuLookupSearchTarget);
        set
        {
            applicationSettingsService.SetValue(ApplicationSettingKey.SkuLookupSearchTarget, value);
            RaisePropertyChanged(nameof(SearchTargetSelectedIndex));
        }
    }

    public virtual string SearchText
    {
        get => searchText;
        set
        {
            searchText = value;
            RaisePropertyChanged(nameof(SearchText));
            // Clearing the selection before the search restarts also refreshes ItemSelected
            // through the selection setter.
            SearchResultsSelectedItem = null;
            GetFilterList();
        }
    }
    public virtual bool ShowList { get; set; }

    /// <summary>
    /// Drives the "X+ matches found" caption under the search results.
    /// Null when there are no further matches beyond those listed.
    /// </summary>
    public virtual string? ResultCountText { get; set; }

    public virtual bool StoreNumberFilterVisible { get; set; }
    public virtual int StoreNumberSelectedIndex
    {
        get => storeNumberSelectedIndex;
        set
        {
            storeNumberSelectedIndex = value;
            RaisePropertyChanged(nameof(StoreNumberSelectedIndex));
            SearchResultsSelectedItem = null;
            // Only choosing a specific store starts a new search; going back to ALL keeps the
            // current results until the text changes.
            if (storeNumberSelectedIndex > 0)
            {
                GetFilterList();
            }
        }
    }

    protected IDispatcherService DispatcherService => this.GetService<IDispatcherService>()!;

    /// <summary>
    /// For example, "ab" clears the list and hides the indicator at once, while "abc" shows the
    /// indicator and restarts the 500 ms wait.
    /// </summary>
    private void GetFilterList()
    {
        searchTimer.Stop();
        // Each change outdates any search already running, so its results and its end are ignored.
        Interlocked.Increment(ref searchGeneration);

        var currentSearchText = SearchText;
        if (string.IsNullOrEmpty(currentSearchText) || currentSearchText.Length < 3)
        {
            SearchResults = null;
            ShowList = false;
            ResultCountText = null;
            IsWaitIndicatorVisible = false;
            return;
        }

        IsWaitIndicatorVisible = true;
        searchTimer.Start();
    }

    /// <summary>
    /// As an async void event handler it must not let exceptions escape, so every failure from the
    /// search is logged here.
    /// </summary>
    private async void SearchTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // The generation is captured when the timer fires, so any change made during the queries
        // makes this run's results and its indicator reset stale.
        var generation = Volatile.Read(ref searchGeneration);
        try
        {
            await ExecuteSearchAsync(generation);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in SearchTimer_Elapsed");
        }
        finally
        {
            // A newer change has started its own search, which hides the indicator when it ends.
            if (generation == Volatile.Read(ref searchGeneration))
                IsWaitIndicatorVisible = false;
        }
    }

    private async Task ExecuteSearchAsync(int generation)
    {
        // Reads the field again at fire time, because the text may have shrunk below three
        // characters since the timer started.
        if (string.IsNullOrEmpty(searchText) || searchText.Length < 3)
            return;

        var results = new List<SkuSearchResult>();
        var remainingTables = MainTableNamesToSearch.ToList();
        if (StoreNumberSelectedIndex > 0)
        {
            var selectedStoreNumber = StoreNumberList[StoreNumberSelectedIndex];
            // Store filtering applies only to names that contain '_', using the part after the
            // first underscore. With store "12", "Items_12" and "Items" stay, "Items_07" is
            // removed, and "Items_12_Old" stays because its second part is "12".
            remainingTables.RemoveAll(t =>
                t.Contains('_') &&
                !t.Split('_')[1].Equals(selectedStoreNumber, StringComparison.OrdinalIgnoreCase)
                );
        }
        var param = new
        {
            SearchText = searchText,
            SearchTextPrefix = searchText + "%",
            SearchTextContains = "%" + searchText + "%"
        };

        while (results.Count < MaxResults && remainingTables.Count > 0)
        {
            var mainTableName = remainingTables.First();

            // Validate table name to prevent SQL injection
            if (!ValidTableNameRegex.IsMatch(mainTableName))
            {
                logger.LogWarning("Skipping invalid table name: {TableName}", mainTableName);
                remainingTables.Remove(mainTableName);
                continue;
            }

            // The limit shrinks as tables contribute; if the first table returns 7 rows, the next
            // table is asked for TOP (3).
            var remaining = MaxResults - results.Count;

            // First query: search by SKU
            var skuSql = $"SELECT TOP ({remaining}) Sku, Description, CHARINDEX(@SearchText, Sku) as Position " +
                         $"FROM [{mainTableName}] " +
                         "WHERE Sku LIKE @SearchTextPrefix OR Sku LIKE @SearchTextContains " +
                         "GROUP BY Sku, Description, CHARINDEX(@SearchText, Sku) " +
                         "ORDER BY Position, Sku";

            var skuRecords = await databaseService.QueryAsync<SkuSearchResult>(skuSql, param);
            if (skuRecords != null)
                results.AddRange(skuRecords);

            // Only search descriptions if SKU search found nothing
            if (results.Count == 0)
            {
                var descSql = $"SELECT TOP ({remaining}) Sku, Description, CHARINDEX(@SearchText, [Description]) as Position " +
                              $"FROM [{mainTableName}] " +
                              "WHERE [Description] LIKE @SearchTextContains " +
                              "GROUP BY Sku, Description, CHARINDEX(@SearchText, [Description]) " +
                              "ORDER BY Position, Sku";

                var descRecords = await databaseService.QueryAsync<SkuSearchResult>(descSql, param);
                if (descRecords != null)
                    results.AddRange(descRecords);
            }

            // The table is removed even when it returned nothing, which ends the loop once every
            // table has been tried.
            remainingTables.Remove(mainTableName);
        }

        // The text or store changed while the queries ran; the newer search shows its own results.
        if (generation != Volatile.Read(ref searchGeneration))
            return;

        // The flag only checks that the cap was reached with tables still unsearched. For example,
        // 10 rows from the first of two tables gives "10+ matches found", but reaching 10 on the
        // last table gives no caption.
        var hasMoreResults = results.Count >= MaxResults && remainingTables.Count > 0;
        List<SkuSearchResult> preparedResults = [];
        // Query rows fill only Sku and Description, so each row is rebuilt with the constructor
        // that splits out the highlight segments.
        foreach (SkuSearchResult result in results)
            preparedResults.Add(new SkuSearchResult(result.Sku, result.Description, searchText));

        SearchResults = new ObservableCollection<SkuSearchResult>(preparedResults);

        // The list visibility, the caption and the cleared selection are updated together on the
        // UI thread, after the new collection has been assigned.
        DispatcherService.Invoke(() =>
        {
            ShowList = results.Count > 0;
            ResultCountText = hasMoreResults ? $"{MaxResults}+ matches found" : null;
            RaisePropertiesChanged(nameof(SearchResultsSelectedItem), nameof(ShowList), nameof(ResultCountText));
            SearchResultsSelectedItem = null;
            RaisePropertyChanged(nameof(ItemSelected));
        });
        RaisePropertyChanged(nameof(ItemSelected));
    }
}
