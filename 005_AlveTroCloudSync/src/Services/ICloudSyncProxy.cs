/*
 * Declares cloud-side reads through an API proxy: table schema and columns, pending and active row
 * counts, and batch fetches keyed by row version.
 */
using System.Data;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Abstraction over the API proxy for cloud-side data access.
/// </summary>
public interface ICloudSyncProxy
{
    Task<(IReadOnlyList<ColumnDef> Columns, PrimaryKeyDef PrimaryKey)> GetTableSchemaAsync(string tableName, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, (bool IsIdentity, bool IsComputed)>> GetTableColumnsAsync(string tableName, CancellationToken ct = default);
    Task<long> CountPendingAsync(string tableName, byte[] lastRowVersion, ProxySyncFilter filter, CancellationToken ct = default);
    Task<long> CountActiveAsync(string tableName, ProxySyncFilter filter, CancellationToken ct = default);
    /// <summary>
    /// Takes the same row-version and filter arguments as CountPendingAsync, plus a batch size and
    /// an optional column list that may be null.
    /// </summary>
    Task<DataTable> FetchBatchAsync(string tableName, byte[] lastRowVersion, int batchSize, string[]? columns, ProxySyncFilter filter, CancellationToken ct = default);
}
