/*
 * Contract for managing a database: creating or ensuring one on a server, validating its schema,
 * applying migrations, running the selected maintenance steps and reporting health. Every
 * operation returns its outcome wrapped in a Result and accepts a cancellation token.
 */
using AlveTro.Common.Models;
using AlveTro.Database.Models;

namespace AlveTro.Database.Services;

public interface IDatabaseManager
{
    Task<Result<AlveTro.Database.Models.DatabaseInfo>> CreateDatabaseAsync(string serverName, string databaseName, string? userName = null, string? password = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The connection string is optional and defaults to null, which leaves the choice of
    /// connection to the implementation.
    /// </summary>
    Task<Result<SchemaValidationResult>> ValidateDatabaseSchemaAsync(string? connectionString = null, CancellationToken cancellationToken = default);
    Task<Result<AlveTro.Database.Models.DatabaseInfo>> EnsureDatabaseAsync(string serverName, string databaseName, string? userName = null, string? password = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both progress callbacks are optional: one receives text messages and the other receives a
    /// pair of double values.
    /// </summary>
    Task<Result<MigrationResult>> ApplyMigrationsAsync(
        Action<string>? progressCallback = null,
        Action<double, double>? progressPercentage = null,
        CancellationToken cancellationToken = default);

    Task<Result<MaintenanceResult>> PerformMaintenanceAsync(
        MaintenanceOptions options,
        CancellationToken cancellationToken = default);

    Task<Result<DatabaseHealthInfo>> GetDatabaseHealthAsync(
        CancellationToken cancellationToken = default);
}
