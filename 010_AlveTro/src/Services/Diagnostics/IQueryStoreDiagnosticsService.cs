using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models.Diagnostics;

namespace AlveTro.Services.Diagnostics
{
    /// <summary>
    /// Diagnostics service for SQL Server Query Store
    /// </summary>
    public interface IQueryStoreDiagnosticsService
    {
        /// <summary>
        /// Drops cached plan references and resets runtime DB state.
        /// Call before creating a fresh DatabaseService instance to ensure no stale plan is reused.
        /// </summary>
        void ResetDatabaseState();

        // Ensures Query Store is enabled (OperationModeDesired = READ_WRITE).
        // Returns false if ALTER DATABASE fails (e.g., insufficient permissions).
        Task<bool> EnsureQueryStoreEnabledAsync();

        // Captures plan-quality metrics (Query Store)
        Task<QueryStoreAnalysisResult> AnalyzeStrategyPerformanceAsync(System.DateTime executionStart);

        // Purges stale Query Store data and detail log entries.
        // Called at each strategy execution start.
        Task PurgeStaleDataAsync();

        /// <summary>
        /// Raw recommendations; GetDeduplicatedRecommendationsAsync is the version the engine acts
        /// on.
        /// </summary>
        Task<List<MissingIndexRecommendation>> GetMissingIndexRecommendationsAsync();

        // AlveTroManagedIndex table management — ensures the table exists without wiping existing records.
        Task EnsureManagedIndexTableAsync();

        /// <summary>
        /// Rows tracked in the control table, which may include indexes no longer on disk.
        /// </summary>
        Task<List<ManagedIndex>> GetManagedIndexesAsync();
        /// <summary>
        /// Records the recommendation in the managed table.
        /// </summary>
        Task AddManagedIndexAsync(MissingIndexRecommendation recommendation);
        Task RemoveManagedIndexAsync(string indexName);
        /// <summary>
        /// forceRebuild defaults to true, so indexes are rebuilt even when they already exist.
        /// onlineRebuild builds them online where the edition allows; dataOnChange rebuilds the
        /// ones already on disk; includeSelectionLists also rebuilds those of SelectionLists.
        /// </summary>
        Task RebuildManagedIndexesForTableAsync(string tableName, bool forceRebuild = true,
            bool onlineRebuild = false, bool dataOnChange = false, bool includeSelectionLists = false);
        /// <summary>
        /// Progress messages are optional; null runs silently.
        /// </summary>
        Task RebuildAllManagedIndexesAsync(bool forceRebuild = true, System.Action<string>? progress = null);

        /// <summary>
        /// Checks back-end SQL database for indexes actually existing (used to prune ghosts from tracking table)
        /// </summary>
        Task<HashSet<string>> CheckIndexExistenceOnDiskAsync();

        /// <summary>
        /// Records one already-created index in the managed-index table, so the Settings tab shows it.
        /// </summary>
        Task AddManagedIndexDirectAsync(string tableName, string indexName, string createStatement, string source = "Seed");

        /// <summary>
        /// Unified index-creation helper for the SelectionBoxField flow.
        /// Creates per-table nonclustered index + STATISTICS_NORECOMPUTE; optionally merges into Settings tab.
        /// Returns count of MERGE insertions performed.
        /// </summary>
        Task<int> EnsureSelectionBoxFieldIndexesAsync(string fieldName, List<string> mainTableNames, HashSet<string> existingOnDisk);

        /// <summary>
        /// Seeds the AlveTroManagedIndex control table with the engine's critical indexes.
        /// Idempotent: existing rows are left untouched.
        /// </summary>
        Task SeedCriticalIndexesAsync(List<string> mainTableNames, bool isSyreLin);

        /// <summary>
        /// One-shot startup cleanup. Drops every non-clustered index across the main tables except the
        /// deliberately seeded indexes (control-table-driven). Returns count removed.
        /// </summary>
        Task<int> CleanupNonSeedIndexesOnMainTablesAsync(List<string> mainTableNames);

        /// <summary>
        /// Preview the set of recommendations the engine would act on, deduplicated.
        /// Powers the "Get System Recommendations" (no-execute) button and the Auto-Create button.
        /// </summary>
        Task<List<MissingIndexRecommendation>> GetDeduplicatedRecommendationsAsync();

        /// <summary>
        /// Auto-create indexes whose recommendations meet an impact threshold, recording them in the
        /// managed table. Returns count created.
        /// </summary>
        Task<int> AutoCreateHighImpactIndexesAsync(int impactThreshold = 500);

        /// <summary>
        /// Detect indexes on AlveTro main tables that have no matching CreateRB__ selection box.
        /// ws-* indexes always preserved. Returns orphaned managed indexes for removal review.
        /// </summary>
        Task<List<ManagedIndex>> DetectStaleIndexesAsync(List<string> activeFieldNames, List<string> mainTableNames);

        /// <summary>
        /// Drop indexes that fail the activeness test (not a SkuIndex or CreateRB__ → stale by definition;
        /// or CreateRB__ whose Field=FieldName matches no live SelectionBox). ws-* indexes (seed + manual)
        /// are exempt. Returns count removed.
        /// </summary>
        Task<int> RemoveStaleIndexesAsync(List<string> activeFieldNames, List<string> mainTableNames);
    }
}
