using AlveTro.Common.Models;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

/// <summary>
/// Database validation service implementation
/// </summary>
public class DatabaseValidationService : IDatabaseValidationService
{
    private readonly ISqlServerService _sqlServerService;
    /// <summary>
    /// Only the entries flagged IsRequired count toward validation; the optional ones are listed
    /// for callers of GetRequiredTables but never probed.
    /// </summary>
    private readonly List<SqlTableInfo> _requiredTables;

    // Logger field for logging service operations
    private readonly ILogger<DatabaseValidationService>? _logger;

    /// <summary>
    /// Constructor with optional logger injection
    /// </summary>
    public DatabaseValidationService(
        ISqlServerService sqlServerService,
        ILogger<DatabaseValidationService>? logger = null)
    {
        _sqlServerService = sqlServerService;
        _logger = logger;

        // Define required tables for a valid application database
        _requiredTables = new List<SqlTableInfo>
        {
            new() { TableName = "Store", IsRequired = true, Description = "Store information" },
            new() { TableName = "GlobalFileConfig", IsRequired = true, Description = "Global configuration" },
            new() { TableName = "About", IsRequired = true, Description = "Database metadata" },
            new() { TableName = "mainTable", IsRequired = false, Description = "Main product table" },
            new() { TableName = "CustomGroups", IsRequired = false, Description = "Custom groups" }
        };

        _logger?.LogInformation("DatabaseValidationService initialized with {RequiredTableCount} required tables",
            _requiredTables.Count(t => t.IsRequired));
    }

    /// <summary>
    /// Validates if a database is a valid AlveTro application database
    /// </summary>
    public async Task<bool> IsValidApplicationDatabaseAsync(string serverName, string databaseName)
    {
        try
        {
            _logger?.LogDebug("Validating database {DatabaseName} on {ServerName}", databaseName, serverName);

            // With three required tables, Math.Ceiling(3 * 0.7) = 3, so every required table must
            // exist; the threshold only tolerates a gap once there are four or more.
            var requiredTableCount = 0;
            var requiredTablesFound = 0;

            foreach (var table in _requiredTables)
            {
                if (table.IsRequired)
                {
                    requiredTableCount++;

                    // Each table is checked in its own call, so a database with N required tables
                    // costs N round trips.
                    if (await _sqlServerService.TableExistsAsync(serverName, databaseName, table.TableName))
                    {
                        requiredTablesFound++;
                    }
                }
            }

            // Database is considered valid if at least 70% of the required tables exist
            var isValid = requiredTableCount > 0 && requiredTablesFound >= Math.Ceiling(requiredTableCount * 0.7);

            _logger?.LogDebug("Database {DatabaseName} validation result: {IsValid} ({FoundCount}/{RequiredCount} required tables found)",
                databaseName, isValid, requiredTablesFound, requiredTableCount);

            return isValid;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error validating database {DatabaseName} on {ServerName}", databaseName, serverName);
            return false;
        }
    }

    /// <summary>
    /// Gets the list of required tables for validation
    /// </summary>
    public List<SqlTableInfo> GetRequiredTables()
    {
        // Returns a new list, so callers that add or remove entries do not change the set used for
        // validation.
        return _requiredTables.ToList();
    }
}
