using AlveTro.CloudSync.Services;
using AlveTro.CloudSync.Models;
using Microsoft.Data.SqlClient;

namespace AlveTro.CloudSync.Helpers;

/// <summary>
/// Counts a table's not-deleted rows on the source and on the local copy for
/// <c>[TRACKING].[RecordsSyncedLog].[RecordCountCloud/Local]</c> — so "N records synced"
/// claims carry the destination's verified, filter-aware proof (spec: count validation is
/// first-class). The local count matters most: a just-rebuilt table whose copy silently
/// shrank is exactly what it exists to catch.
/// </summary>
internal static class ActiveRowCounter
{
    /// <summary>
    /// Counts rows whose delete-date column is null on both sides, using the same filter SQL and
    /// parameters on each. When a proxy is supplied, the cloud count goes through the proxy and the
    /// cloud connection string is not used.
    /// </summary>
    public static async Task<(long Cloud, long Local)> GetAsync(
        string cloudConnectionString, string localConnectionString,
        string cloudTable, string localTable, SyncFilter filter,
        string deleteDateColumn, int commandTimeoutSeconds,
        ICloudSyncProxy cloudSyncProxy, ProxySyncFilter proxyFilter,
        CancellationToken cancellationToken)
    {
        // Wrapping the filter in parentheses keeps any OR inside it from escaping the IS NULL
        // condition.
        var filterWhere = filter is not null && !string.IsNullOrWhiteSpace(filter.WhereSql)
            ? $" AND ({filter.WhereSql})"
            : string.Empty;

        // Proxy mode counts on the DESTINATION — that bridge already holds these parameters,
        // and pointing a one-off cloud connection at the source's server from here was how we
        // got throwaway SyncService appName suffixes (no VNET-only host sees this appName).
        long cloudCount = cloudSyncProxy is not null
            ? await cloudSyncProxy.CountActiveAsync(Clean(cloudTable), proxyFilter ?? ProxySyncFilter.None, cancellationToken)
                .ConfigureAwait(false)
            : await ScalarCountAsync(cloudConnectionString, cloudTable, deleteDateColumn, filterWhere, filter, commandTimeoutSeconds, cancellationToken)
                .ConfigureAwait(false);
        // The local count always runs a direct query, even in proxy mode.
        long localCount = await ScalarCountAsync(localConnectionString, localTable, deleteDateColumn, filterWhere, filter, commandTimeoutSeconds, cancellationToken)
            .ConfigureAwait(false);
        return (cloudCount, localCount);
    }

    private static async Task<long> ScalarCountAsync(
        string connectionString, string table, string deleteDateColumn,
        string filterWhere, SyncFilter filter, int commandTimeoutSeconds, CancellationToken cancellationToken)
    {
        // Clean strips dbo. and brackets before each name part is re-bracketed, so a dbo table is
        // resolved in the connection's default schema and any other schema is kept.
        var sql = $"SELECT COUNT(*) FROM [{Clean(table).Replace(".", "].[")}] WHERE [{deleteDateColumn?.Replace("]", "]]")}] IS NULL{filterWhere}";
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = commandTimeoutSeconds };
        // Each parameter is cloned because a SqlParameter can belong to only one command's
        // collection, and the same filter is used for both counts.
        if (filter?.Parameters is { } parms)
            foreach (SqlParameter p in parms)
                cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone()); // DataParameter — parameters are single-set
        object? scalar = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A null scalar is treated as a count of zero.
        return Convert.ToInt64(scalar ?? 0L);
    }

    /// <summary>
    /// Removes every "dbo." substring and every bracket, for example "[dbo].[Zone]" becomes "Zone".
    /// </summary>
    private static string Clean(string table) =>
        table.Replace("dbo.", string.Empty).Replace("[", string.Empty).Replace("]", string.Empty);
}
/// <summary>
/// Column metadata. DefaultDefinition keeps SQL Server's parenthesized form.
/// </summary>
public sealed class ColumnDef
{
    public string Name { get; init; } = string.Empty;
    public string TypeName { get; init; } = string.Empty; // e.g. 'nvarchar', 'varbinary', 'int'
    public int Ordinal { get; init; }
    public short MaxLength { get; init; }
    public byte Precision { get; init; }
    public byte Scale { get; init; }
    public bool IsNullable { get; init; }
    public bool IsComputed { get; init; }
    public bool IsIdentity { get; init; }
    public string? DefaultDefinition { get; init; } // e.g. "((0))"
}
