using Dapper;
using AlveTro.Common.Models.Diagnostics;
using AlveTro.Common.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Diagnostics;

/// <summary>
/// Reads SQL Server’s view of its own memory (<c>max server memory</c>, physical memory and memory state)
/// for the <see cref="SqlResourceDiagnosis"/>.
/// </summary>
public sealed class SqlServerResourceDiagnosticsService : ISqlServerResourceDiagnosticsService
{
    /// <summary>
    /// EngineEdition is read as a number next to the Edition name, so the snapshot carries both the
    /// readable edition and its numeric code.
    /// </summary>
    private const string EditionSql =
        """
        SELECT CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition,
               CAST(SERVERPROPERTY('EngineEdition') AS int) AS EngineEdition;
        """;
    /// <summary>
    /// value_in_use is the setting the server is running with now, not a configured value that is
    /// still waiting for RECONFIGURE.
    /// </summary>
    private const string MaxMemorySql =
        "SELECT CAST(value_in_use AS bigint) FROM sys.configurations WHERE name = 'max server memory (MB)';";
    /// <summary>
    /// The DMV reports kilobytes, and integer division truncates to whole megabytes. For example,
    /// 16777215 KB becomes 16383 MB.
    /// </summary>
    private const string SystemMemorySql =
        """
        SELECT total_physical_memory_kb / 1024 AS TotalMb,
               available_physical_memory_kb / 1024 AS AvailableMb,
               system_memory_state_desc AS State
        FROM sys.dm_os_sys_memory;
        """;
    private const string ProcessMemorySql =
        "SELECT physical_memory_in_use_kb / 1024 FROM sys.dm_os_process_memory;";

    // A diagnostic read must never hang the failure path that calls it.
    private const int QueryTimeoutSeconds = 15;

    private readonly IConnectionStringProvider _connectionStringProvider;
    private readonly ILogger<SqlServerResourceDiagnosticsService> _logger;

    public SqlServerResourceDiagnosticsService(
        IConnectionStringProvider connectionStringProvider,
        ILogger<SqlServerResourceDiagnosticsService> logger)
    {
        _connectionStringProvider = connectionStringProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<(SqlResourceDiagnosis Diagnosis, SqlMemorySnapshot? Snapshot)> DiagnoseAsync(SqlResourceFailureKind kind)
    {
        // The memory state is only consulted for a memory exhaustion; skip the round-trip otherwise.
        var memory = kind == SqlResourceFailureKind.OutOfMemory ? await ReadMemorySnapshotAsync().ConfigureAwait(false) : null;
        // For every kind other than Memory, this receives a null snapshot, so Diagnose has to
        // decide without any memory figures.
        var diagnosis = SqlResourceDiagnosis.Diagnose(kind, memory);

        _logger.LogInformation(
            "SQL resource diagnosis: {Kind} -> {Cause} (edition={Edition}, maxServerMemoryMb={Max}, totalMb={Total}, availableMb={Available}, state={State}, sqlInUseMb={InUse})",
            kind, diagnosis.Cause, memory?.Edition, memory?.MaxServerMemoryMb, memory?.TotalPhysicalMemoryMb,
            memory?.AvailablePhysicalMemoryMb, memory?.SystemMemoryState, memory?.SqlServerMemoryInUseMb);

        return (diagnosis, memory);
    }

    private async Task<SqlMemorySnapshot?> ReadMemorySnapshotAsync()
    {
        try
        {
            // This opens its own connection from the active connection string. If the connection
            // cannot be opened, the outer catch returns a null snapshot instead of partial
            // figures.
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // Each read is tolerated on its own: dm_os_sys_memory can be denied to a low-privilege login,
            // and the whole diagnosis must still come back with whatever did succeed.
            var edition = await TryAsync(() => connection.QuerySingleAsync<(string Edition, int? EngineEdition)>(
                EditionSql, commandTimeout: QueryTimeoutSeconds)).ConfigureAwait(false);
            var maxServerMemoryMb = await TryAsync(() => connection.ExecuteScalarAsync<long?>(
                MaxMemorySql, commandTimeout: QueryTimeoutSeconds)).ConfigureAwait(false);
            var systemMemory = await TryAsync(() => connection.QuerySingleAsync<(long? TotalMb, long? AvailableMb, string? State)>(
                SystemMemorySql, commandTimeout: QueryTimeoutSeconds)).ConfigureAwait(false);
            var sqlMemoryInUseMb = await TryAsync(() => connection.ExecuteScalarAsync<long?>(
                ProcessMemorySql, commandTimeout: QueryTimeoutSeconds)).ConfigureAwait(false);

            return new SqlMemorySnapshot
            {
                Edition = edition.Edition,
                EngineEdition = edition.EngineEdition,
                MaxServerMemoryMb = maxServerMemoryMb,
                TotalPhysicalMemoryMb = systemMemory.TotalMb,
                AvailablePhysicalMemoryMb = systemMemory.AvailableMb,
                SystemMemoryState = systemMemory.State,
                SqlServerMemoryInUseMb = sqlMemoryInUseMb
            };
        }
        catch (Exception ex)
        {
            // A failed diagnostic read must not mask or replace the operation failure it was meant to explain,
            // so it degrades to a null snapshot.
            _logger.LogWarning(ex, "Could not read SQL Server memory state for the resource-failure diagnosis");
            return null;
        }
    }

    // Each diagnostic read is tolerated on its own: a denied DMV must not sink the others.
    private async Task<T?> TryAsync<T>(Func<Task<T>> query)
    {
        try
        {
            return await query().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SQL memory diagnostic query failed");
            // Here T is an unconstrained type parameter, so T? is just default(T). For the tuple
            // reads that gives a tuple whose members are all null, for example (null, null) for
            // the edition. The caller can therefore read the members without null checks, and a
            // failed read shows up as null fields.
            return default;
        }
    }
}
