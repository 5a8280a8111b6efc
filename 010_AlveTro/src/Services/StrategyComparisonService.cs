/*
 * Saves snapshots of profit-analyzer rows in two SQL tables and builds comparisons from them: one
 * header row per capture, plus one detail row per source row. A capture either pulls the current
 * unfiltered selection from the sitting-margin query service or takes rows from the caller. It
 * inserts the header to get its identity, then inserts the detail rows keyed by that id. Listing,
 * deleting and comparing read those tables back, and each public path runs EnsureTablesAsync
 * before it touches them.
 */
using AlveTro.Common;
using AlveTro.Models;
using Microsoft.Extensions.Logging;
using System.Data;

namespace AlveTro.Services
{
    /// <summary>
    /// Captures profit-analyzer result snapshots and builds strategy-comparison
    /// views.
    /// </summary>
    public class StrategyComparisonService : IStrategyComparisonService
    {
        private readonly ILogger<StrategyComparisonService> _logger;
        private readonly DatabaseService _databaseService;
        private readonly ISittingMarginQueryService _sittingMarginQueryService;

        public StrategyComparisonService(
            ILogger<StrategyComparisonService> logger,
            DatabaseService databaseService,
            ISittingMarginQueryService sittingMarginQueryService)
        {
            _logger = logger;
            _databaseService = databaseService;
            _sittingMarginQueryService = sittingMarginQueryService;
        }

        public async Task<int> CaptureSnapshotAsync(string label, string strategyName,
            string? dataVersion = null, CancellationToken cancellationToken = default)
        {
            // Materialize the full current selection with no chain filter.
            List<ProfitAnalyzerSqlResult> rows = await _sittingMarginQueryService.GetRowsAsync(
                new Dictionary<string, List<string>>(), cancellationToken);

            // The table check and the empty-input check both happen in the overload called here,
            // not before the query.
            return await CaptureSnapshotAsync(label, strategyName, dataVersion, rows, cancellationToken);
        }

        public async Task<int> CaptureSnapshotAsync(string label, string strategyName,
            string? dataVersion, IReadOnlyList<ProfitAnalyzerSqlResult> rows,
            CancellationToken cancellationToken = default)
        {
            // This runs before the empty check, so even a capture with no rows leaves the tables
            // created.
            await EnsureTablesAsync();

            // Returning 0 writes no header at all, so 0 is the single "no snapshot" result, shared
            // with the failed-insert branch below.
            if (rows.Count == 0)
            {
                _logger.LogInformation("Strategy Comparison: nothing to capture for label '{Label}'.", label);
                return 0;
            }

            // SCOPE_IDENTITY returns the identity generated by this INSERT's scope, so the new
            // header id comes back in the same batch.
            const string insertHeader = @"
INSERT INTO [dbo].[StrategyResultSnapshot] ([Label], [StrategyName], [CapturedUtc], [StoreScope], [DataVersion])
VALUES (@Label, @StrategyName, @CapturedUtc, @StoreScope, @DataVersion);
SELECT CAST(SCOPE_IDENTITY() AS int);";

            // StoreScope is always written as null by this method.
            var snapshotId = await _databaseService.ExecuteScalarAsync<int>(insertHeader, new
            {
                Label = label,
                StrategyName = strategyName,
                CapturedUtc = DateTime.UtcNow,
                StoreScope = (string?)null,
                DataVersion = dataVersion
            });

            // An id of 0 or less is treated as a failed header insert, and no detail rows are
            // written for it.
            if (snapshotId <= 0)
            {
                _logger.LogWarning("Strategy Comparison: failed to insert snapshot header for label '{Label}'.", label);
                return 0;
            }

            // The TotalSalesCP and TotalSalesFP source fields are renamed to the SalesCP and
            // SalesFP columns, and every detail row carries the same header id.
            var details = rows.Select(r => new
            {
                SnapshotId = snapshotId,
                StoreNumber = r.StoreNumber,
                Dept = r.Dept,
                Class = r.Class,
                VelocityCode = r.VelocityCode,
                VendorOwned = r.VendorOwned,
                SalesCP = r.TotalSalesCP,
                SalesFP = r.TotalSalesFP,
                TotalCOGS = r.TotalCOGS
            }).ToList();

            const string insertDetail = @"
INSERT INTO [dbo].[StrategyResultSnapshotDetail]
    ([SnapshotId], [StoreNumber], [Dept], [Class], [VelocityCode], [VendorOwned], [SalesCP], [SalesFP], [TotalCOGS])
VALUES (@SnapshotId, @StoreNumber, @Dept, @Class, @VelocityCode, @VendorOwned, @SalesCP, @SalesFP, @TotalCOGS);";

            // The whole list of parameter objects is handed over in one call for the detail
            // insert.
            await _databaseService.ExecuteAsync(insertDetail, details);

            _logger.LogInformation(
                "Strategy Comparison: captured snapshot {SnapshotId} '{Label}' with {RowCount} detail rows.",
                snapshotId, label, details.Count);

            return snapshotId;
        }

        public async Task<List<StrategyResultSnapshotHeader>> ListSnapshotsAsync()
        {
            await EnsureTablesAsync();

            // Newest captures come first, and captures with the same timestamp are ordered by the
            // higher id first.
            const string sql = @"
SELECT [SnapshotId], [Label], [StrategyName], [CapturedUtc], [StoreScope], [DataVersion]
FROM [dbo].[StrategyResultSnapshot]
ORDER BY [CapturedUtc] DESC, [SnapshotId] DESC;";

            return await _databaseService.QueryAsync<StrategyResultSnapshotHeader>(sql)
                ?? new List<StrategyResultSnapshotHeader>();
        }

        public async Task DeleteSnapshotAsync(int snapshotId)
        {
            await EnsureTablesAsync();

            // Detail rows are removed before their header, so no detail row is left keyed to a
            // header that no longer exists.
            await _databaseService.ExecuteAsync(
                "DELETE FROM [dbo].[StrategyResultSnapshotDetail] WHERE [SnapshotId] = @SnapshotId;",
                new { SnapshotId = snapshotId });

            await _databaseService.ExecuteAsync(
                "DELETE FROM [dbo].[StrategyResultSnapshot] WHERE [SnapshotId] = @SnapshotId;",
                new { SnapshotId = snapshotId });
        }

        public Task<StrategyComparisonResult> BuildComparisonAsync(int baselineSnapshotId,
            int candidateSnapshotId, StrategyComparisonGrain grain)
        {
            // This two-id form always compares per store, since combineStores keeps its default of
            // false.
            return BuildComparisonAsync(new[] { baselineSnapshotId, candidateSnapshotId }, grain);
        }

        public async Task<StrategyComparisonResult> BuildComparisonAsync(IReadOnlyList<int> snapshotIds,
            StrategyComparisonGrain grain, bool combineStores = false)
        {
            // The first id is the baseline, and the one or two ids after it are candidates, so a
            // list of 1 or 4 ids is rejected.
            if (snapshotIds.Count < 2 || snapshotIds.Count > 3)
                throw new ArgumentException("A comparison takes two or three snapshots.", nameof(snapshotIds));

            await EnsureTablesAsync();

            // Resolve every snapshot's display name.
            var headers = await ListSnapshotsAsync();
            // The name is StrategyName if it is not null, else the Label, else a generated text;
            // for example, id 7 missing from the header list becomes "Snapshot 7".
            string NameOf(int id)
                => headers.FirstOrDefault(h => h.SnapshotId == id)?.StrategyName
                   ?? headers.FirstOrDefault(h => h.SnapshotId == id)?.Label
                   ?? $"Snapshot {id}";

            // An id with no stored detail gives an empty row list rather than an error.
            var baselineRows = await LoadDetailAsync(snapshotIds[0]);
            var candidates = new List<(string Name, IReadOnlyList<StrategyResultSnapshotDetailRow> Rows)>();
            // Candidates keep the order in which their ids were passed.
            foreach (var id in snapshotIds.Skip(1))
            {
                var rows = await LoadDetailAsync(id);
                candidates.Add((NameOf(id), rows));
            }

            var result = StrategyComparisonMath.Build(baselineRows, NameOf(snapshotIds[0]), candidates, grain);

            // Reuses the already-loaded rows.
            result.Tree = StrategyComparisonMath.BuildTree(
                baselineRows, candidates, candidates.Count, combineStores);

            return result;
        }

        private async Task<List<StrategyResultSnapshotDetailRow>> LoadDetailAsync(int snapshotId)
        {
            const string sql = @"
SELECT [StoreNumber], [Dept], [Class], [VelocityCode], [VendorOwned], [SalesCP], [SalesFP], [TotalCOGS]
FROM [dbo].[StrategyResultSnapshotDetail]
WHERE [SnapshotId] = @SnapshotId;";

            return await _databaseService.QueryAsync<StrategyResultSnapshotDetailRow>(
                   sql, new { SnapshotId = snapshotId })
                ?? new List<StrategyResultSnapshotDetailRow>();
        }

        /// <summary>
        /// All three statements run on every call to a public method, not just the first time.
        /// </summary>
        private async Task EnsureTablesAsync()
        {
            await _databaseService.ExecuteAsync(SqlTableCreationScripts.CreateStrategyResultSnapshotTable);
            await _databaseService.ExecuteAsync(SqlTableCreationScripts.CreateStrategyResultSnapshotDetailTable);

            // Upgrade path for a header table created before the DataVersion
            // column existed.
            await _databaseService.ExecuteAsync(@"
IF COL_LENGTH('dbo.StrategyResultSnapshot', 'DataVersion') IS NULL
    ALTER TABLE [dbo].[StrategyResultSnapshot] ADD [DataVersion] nvarchar(200) NULL;");
        }
    }
}
