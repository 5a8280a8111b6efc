using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Service that ensures the Sybefen_Current view exists on the local database.
/// The Sybefen_Current view is created by CreateOrReplaceSybefenCurrentView.sql,
/// which builds from SybefenCatalogRecords + SybefenZoneRecords (zone 99999).
/// </summary>
public class SybefenCurrentBuilder : ISybefenCurrentBuilder
{
    private readonly ILogger<SybefenCurrentBuilder> _logger;

    /// <summary>
    /// Embedded resource name for the SQL script
    /// </summary>
    private const string SqlResourceName = "AlveTro.CloudSync.SqlScripts.CreateOrReplaceSybefenCurrentView.sql";

    public SybefenCurrentBuilder(ILogger<SybefenCurrentBuilder> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Ensures the Sybefen_Current view exists on the local database by executing
    /// the CreateOrReplaceSybefenCurrentView.sql script which builds from
    /// SybefenCatalogRecords + SybefenZoneRecords (zone 99999).
    /// </summary>
    public async Task<int> BuildSybefenCurrentFromCatalogAndZoneAsync(
        string localConnectionString,
        Action<string>? onStateChanged = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            onStateChanged?.Invoke("Ensuring Sybefen_Current view exists...");

            // Execute CreateOrReplaceSybefenCurrentView.sql to create/replace the view
            var sql = LoadEmbeddedSqlScript();

            await using var conn = new SqlConnection(localConnectionString);
            await conn.OpenAsync(cancellationToken);

            // The script may rebuild the view over large tables, so the timeout is raised to 300
            // seconds from the 30-second default.
            await using var cmd = new SqlCommand(sql, conn)
            {
                CommandTimeout = 300 // 5 minutes
            };
            // The count queries below must run after this so they read the view the script just
            // created or replaced.
            await cmd.ExecuteNonQueryAsync(cancellationToken);

            // Get record count from the newly ensured view
            await using var countCmd = new SqlCommand("SELECT COUNT(*) FROM Sybefen_Current;", conn);
            // COUNT(*) returns an int in SQL Server, so the direct cast holds; a null scalar falls
            // back to zero rather than throwing.
            var recordCount = (int)(await countCmd.ExecuteScalarAsync(cancellationToken) ?? 0);

            // Also get SybefenCatalogRecords count for comparison
            await using var catalogCountCmd = new SqlCommand("SELECT COUNT(*) FROM SybefenCatalogRecords WHERE DeleteDate IS NULL;", conn);
            // Only rows with no DeleteDate count, so soft-deleted catalog entries don't inflate
            // the baseline used for the coverage ratio.
            var catalogCount = (int)(await catalogCountCmd.ExecuteScalarAsync(cancellationToken) ?? 0);

            _logger.LogInformation(
                "Sybefen_Current view active: {SybefenCurrentCount} rows (from {CatalogCount} catalog records)",
                recordCount, catalogCount);

            // SANITY CHECK: Warn if Sybefen_Current is empty despite existing catalog records
            if (recordCount == 0 && catalogCount > 0)
            {
                // Fires only when the view is empty but live catalog rows exist; an empty catalog
                // with an empty view logs nothing.
                _logger.LogWarning(
                    "SANITY CHECK FAILED: Sybefen_Current view returns EMPTY but SybefenCatalogRecords has {CatalogCount} records. " +
                    "The JOIN to SybefenZoneRecords (zone 99999) may have produced no matches.",
                    catalogCount);
                onStateChanged?.Invoke($"WARNING: Sybefen Current is empty despite {catalogCount:N0} catalog records!");
            }
            else if (recordCount > 0 && catalogCount > 0)
            {
                // The cast to double avoids integer division; for example 400 view rows over 1,000
                // catalog rows gives 40.0%, which trips the warning below.
                var coveragePct = (double)recordCount / catalogCount * 100;
                // Coverage under 50% only logs a warning and never reaches onStateChanged, so
                // callers see no progress message for it and the count is still returned.
                if (coveragePct < 50)
                {
                    _logger.LogWarning(
                        "Sybefen_Current view has only {SybefenCurrentCount} rows vs {CatalogCount} catalog records ({Ratio:F1}% coverage). " +
                        "Some catalog records may be missing zone 99999 pricing.",
                        recordCount, catalogCount, coveragePct);
                }
            }

            onStateChanged?.Invoke($"Sybefen Current ready: {recordCount:N0} records");

            return recordCount;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, is logged and reported through
            // onStateChanged, then rethrown so the caller still sees the original exception.
            _logger.LogError(ex, "Failed to ensure Sybefen_Current view");
            onStateChanged?.Invoke($"Failed to create Sybefen Current view: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Loads the SQL script from embedded resources
    /// </summary>
    private static string LoadEmbeddedSqlScript()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // GetManifestResourceStream returns null rather than throwing when no resource has this
        // exact name.
        using var stream = assembly.GetManifestResourceStream(SqlResourceName);

        if (stream == null)
        {
            // Listing the available resource names shows the actual embedded names when
            // SqlResourceName doesn't match one.
            throw new InvalidOperationException(
                $"Embedded SQL script not found: {SqlResourceName}. " +
                $"Available resources: {string.Join(", ", assembly.GetManifestResourceNames())}");
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
