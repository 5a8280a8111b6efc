using System.Text.RegularExpressions;
using AlveTro.Common.Services;
using AlveTro.Helper.Views;

namespace AlveTro.Services;

/// <summary>
/// Database inventory reads used by the remote backup
/// </summary>
public class BackupInventoryService : IBackupInventoryService
{
    private readonly DatabaseService _databaseService;

    public BackupInventoryService(DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    /// <summary>
    /// Reads the strategy header rows and counts the steps, custom-group
    /// assignments and SKU exceptions behind each of them.
    /// </summary>
    public async Task<List<BackupItemSummary>> GetPricingStrategySummariesAsync()
    {
        // The derived table gives one row per strategy name, and the COUNT(DISTINCT) columns keep
        // the three joins from multiplying each other's counts. A strategy with 4 steps, 2 groups
        // and 3 exceptions would otherwise report 24 in every column. The SKUCOUNTS name and
        // exceptions whose StoreNumber is DUPLICATE are left out of the results.
        const string sql = @"SELECT strats.Name,
                COUNT(DISTINCT g.[Key])  AS StepCount,
                COUNT(DISTINCT cg.GroupID) AS CustomGroupCount,
                COUNT(DISTINCT se.ID)    AS SkuExceptionCount
              FROM (SELECT DISTINCT Name FROM GlobalFileConfig WHERE Section = 'STRATEGIES' AND Name <> 'SKUCOUNTS') strats
              JOIN GlobalFileConfig g ON g.Section = 'STRATEGIES' AND g.Name = strats.Name
              LEFT JOIN CustomGroups cg ON cg.StrategyName = strats.Name
              LEFT JOIN SkuExceptions se ON se.StrategyName = strats.Name AND se.StoreNumber <> 'DUPLICATE'
              GROUP BY strats.Name
              ORDER BY strats.Name";

        // Rows come back untyped and are read through dynamic, so a renamed column alias fails
        // only at run time. A null result becomes an empty list.
        var rows = await _databaseService.QueryAsync<object>(sql);
        return rows?.Select(s => new BackupItemSummary
        {
            Name = (string)((dynamic)s).Name,
            StepCount = (int)((dynamic)s).StepCount,
            CustomGroupCount = (int)((dynamic)s).CustomGroupCount,
            SkuExceptionCount = (int)((dynamic)s).SkuExceptionCount
        }).ToList() ?? new List<BackupItemSummary>();
    }

    /// <summary>
    /// Lists the distinct, non-blank rounding scheme names.
    /// </summary>
    public async Task<List<string>> GetNonSystemRoundingSchemeNamesAsync()
    {
        var rows = await _databaseService.QueryAsync<object>("SELECT DISTINCT Name FROM GlobalFileConfig WHERE Section = 'ROUNDING' AND Name IS NOT NULL ORDER BY Name");
        // DISTINCT in SQL does not remove names that are only whitespace, so those are dropped
        // here after the read.
        return rows?.Select(s => (string)((dynamic)s).Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList()
               ?? new List<string>();
    }

    /// <summary>
    /// Lists the cost-break names stored under the COSTBREAKVIEW section.
    /// </summary>
    public async Task<List<string>> GetCostBreakNamesAsync()
    {
        const string sql = "SELECT [Key] FROM GlobalFileConfig WHERE Section = 'COSTBREAKVIEW' AND Name = 'MODELS' ORDER BY [Key]";
        var rows = await _databaseService.QueryAsync<object>(sql);
        // For these sections the names sit in the Key column, because Name is the fixed value
        // MODELS.
        return rows?.Select(s => (string)((dynamic)s).Key).ToList() ?? new List<string>();
    }

    /// <summary>
    /// Lists the min-max strategy names stored under the MINMAXSTRATEGIES section.
    /// </summary>
    public async Task<List<string>> GetMinMaxStrategyNamesAsync()
    {
        const string sql = "SELECT [Key] FROM GlobalFileConfig WHERE Section = 'MINMAXSTRATEGIES' AND Name = 'MODELS' ORDER BY [Key]";
        var rows = await _databaseService.QueryAsync<object>(sql);
        return rows?.Select(s => (string)((dynamic)s).Key).ToList() ?? new List<string>();
    }

    /// <summary>
    /// Lists the selection box view names on file.
    /// </summary>
    public async Task<List<string>> GetSelectionBoxViewNamesAsync()
    {
        const string sql = "SELECT [Key] FROM GlobalFileConfig WHERE Section = 'VIEWMANAGER' AND Name = 'SELECTIONBOXVIEW' ORDER BY [Key]";
        var rows = await _databaseService.QueryAsync<object>(sql);

        // Built-in views are left out; only user-created views are listed.
        var builtIn = _builtInViewNames.Value;
        // The match ignores case, so a user view whose name differs from a built-in name only by
        // case is left out too.
        return rows?.Select(s => (string)((dynamic)s).Key).Where(n => !builtIn.Contains(n)).ToList()
               ?? new List<string>();
    }

    /// <summary>
    /// The set is built once on first use and shared by every instance. Lazy's default mode is
    /// thread-safe, so concurrent first calls still build it only once.
    /// </summary>
    private static readonly Lazy<HashSet<string>> _builtInViewNames = new(BuildBuiltInViewNameSet);

    /// <summary>
    /// Lists the column view names on file.
    /// </summary>
    public async Task<List<string>> GetColumnViewNamesAsync()
    {
        const string sql = "SELECT [Key] FROM GlobalFileConfig WHERE Section = 'VIEWMANAGER' AND Name = 'COLUMNVIEW' ORDER BY [Key]";
        var rows = await _databaseService.QueryAsync<object>(sql);

        // Built-in views are left out; only user-created views are listed.
        var builtIn = _builtInViewNames.Value;
        return rows?.Select(s => (string)((dynamic)s).Key).Where(n => !builtIn.Contains(n)).ToList()
               ?? new List<string>();
    }

    /// <summary>
    /// Builds the case-insensitive set of built-in view names: the view names
    /// found in the shipped view resources, the names derived from each default
    /// view type (SelectionBoxView.ViewNameFromType / KnownColumnView.ViewNameFromType),
    /// and a fixed list of known default names.
    /// </summary>
    private static HashSet<string> BuildBuiltInViewNameSet()
    {
        // The set ignores case because stored view keys may not match the built-in names letter
        // for letter.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddResourceViewNames(set, AlveTro.Properties.Resources.ViewsManager_SelectionBoxViews);
        AddResourceViewNames(set, AlveTro.Properties.Resources.ViewsManager_ColumnViews);

        // Each default view type adds its selection box name and its column name, so every enum
        // value puts both kinds on the exclusion list.
        foreach (var type in Enum.GetValues<AlveTro.Common.Enums.DefaultViewTypeEnum>())
        {
            set.Add(SelectionBoxView.ViewNameFromType(type));
            set.Add(KnownColumnView.ViewNameFromType(type));
        }

        // These names are added on top of the ones from the resources and the enum. Adding a name
        // here hides any user view with that name from the backup listing.
        foreach (var name in new[]
        {
            "DEFAULTMM", "DEFAULTIRELAND", "MMVIEW", "DIBNOPOS", "SYBEFEN-STANDARD",
            "DRAVEZA SELECTION BOXES", "DRAVEZA SELECTION BOX", "SYBEFEN SELECTION BOXES",
            "SYBEFEN STANDARD COLUMNS", "DRAVEZA COLUMN VIEW", "SYBEFEN COLUMN VIEW"
        })
        {
            set.Add(name);
        }

        return set;
    }

    private static void AddResourceViewNames(HashSet<string> set, byte[]? resource)
    {
        // A missing or empty resource adds no names and does not throw.
        if (resource == null || resource.Length == 0)
            return;

        var content = System.Text.Encoding.UTF8.GetString(resource);
        // The resource is scanned with a regex for "ViewName": "..." pairs rather than parsed as
        // JSON. A quoted name that contains an escaped quote is cut off at the escape. Names are
        // trimmed before they are added.
        foreach (Match match in Regex.Matches(content, "\"ViewName\"\\s*:\\s*\"([^\"]*)\""))
            set.Add(match.Groups[1].Value.Trim());
    }
}
