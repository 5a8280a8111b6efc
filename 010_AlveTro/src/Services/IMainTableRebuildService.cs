using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Rebuilds per-store main tables from each supported POS source.
/// </summary>
public interface IMainTableRebuildService
{
    /// <summary>
    /// Returns the RSC identifiers as strings.
    /// </summary>
    Task<List<string>> GetRSCListAsync();
    /// <summary>
    /// All three rebuild paths report status text and progress as two ints.
    /// </summary>
    Task RebuildMainTablesFromIxvaTecAsync(System.Action<string> onStatus, System.Action<int, int> onProgress);
    Task RebuildMainTablesFromTransactAsync(System.Action<string> onStatus, System.Action<int, int> onProgress);
    Task RebuildMainTablesFromEpicorDRAVEZAAsync(System.Action<string> onStatus, System.Action<int, int> onProgress);

    /// <summary>
    /// Creates or replaces ONE per-store main table
    /// (OnePrice&lt;base&gt;_&lt;POSName&gt;_&lt;storeNumber&gt;) from a single store's OnePricePOSTable
    /// archive. Returns row count inserted. Used by the EPICOR Infile on-demand import path.
    /// </summary>
    Task<int> BuildSingleSybefenMainTableAsync(string storeNumber, string posTableName, string baseTableName, System.Action<string> onStatus);

    /// <summary>
    /// Rebuilds per-store main tables for the supplied store list from the supplied POS table.
    /// Shared core used by RebuildMainTablesFromIxvaTecAsync (>90d path) and the CBO re-discovery
    /// path after new stores are added to MM_YARDORDINALMAP.
    /// </summary>
    Task RebuildSybefenMainTablesFromPosTableCoreAsync(string posTableName, List<string> vendorStoreNumbers, System.Action<string> onStatus, System.Action<int, int> onProgress);

    /// <summary>
    /// Single-table check: not always safe (file/remote sources haven't pulled all yards yet).
    /// </summary>
    bool ShouldReconcileEpicorMainTables();

    /// <summary>
    /// Returns the set of VendorStoreNumbers in MM_POS_STORE that are marked excluded (by name).
    /// Used to skip main-table rebuilds for ordinals the user has chosen to ignore.
    /// </summary>
    Task<HashSet<string>> GetExcludedStoreNumbersAsync();

    /// <summary>
    /// Reconciles an ACE main table (or an already-resolved main table name) with the C#-side
    /// source of truth (MM_POS_STORE where CurrentlyMapped = TRUE and not excluded).
    /// Deletes rows whose StoreNumber is not in the C# source; optionally rebuilds any per-store
    /// main tables that are missing (e.g. freshly added stores the EPICOR sync surfaced via CBO's
    /// YardOrdinalMaps).
    ///
    /// <paramref name="baseTableName"/>: hardcoded name (e.g. "IxvaTecMainTable"), or null to
    /// match every per-store main table for this POS (detected via GetResolvedMainTableNameAsync).
    /// Use the hardcoded name immediately after a full rebuild — the rebuild may REPLACE the
    /// table and CBO's per-instance main-table name override cache may be stale.
    /// </summary>
    Task ReconcileMainTablesWithStoreManagerAsync(string? baseTableName, string posTableName, bool rebuildMissing, System.Action<string> onStatus);
}
