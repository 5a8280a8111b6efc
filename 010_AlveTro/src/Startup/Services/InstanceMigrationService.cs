/*
 * Copies, renames, migrates and deletes SQL Server databases, and reads store settings from them,
 * using a backup file as the bridge between instances. CopyDatabaseAsync refuses to overwrite,
 * backs the source up to a timestamped file, restores it under the target name, raises the
 * compatibility level when the instance changes, and verifies the copy before it optionally drops
 * the source. A database is recognised by having at least 4 of the signature tables in its dbo
 * schema, and listing, copy verification and deletion all apply that same count. Each method opens
 * its own integrated-security connection, so calls share no state beyond the injected logger and
 * the backup and restore services.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Database.Services;

namespace AlveTro.Startup.Services;

/// <summary>
/// Moves an entire AlveTro database from one SQL Server instance to another
/// through a backup file (BackupDatabaseToFileAsync / RestoreFromSourceAsync).
/// The source copy is only touched after the destination copy verifies.
/// Also the backbone of the in-app copy/rename/delete.
/// </summary>
public class InstanceMigrationService : IInstanceMigrationService
{
    private readonly ILogger<InstanceMigrationService> _logger;
    /// <summary>
    /// The backup and restore services do the file-level work; this class only supplies their
    /// connection strings, file paths and options.
    /// </summary>
    private readonly ISqlBackupService _backupService;
    private readonly ISqlRestoreService _restoreService;

    /// <summary>
    /// Every backup file written here lands in this folder, which is created just before each
    /// write, and no method in this class removes those files.
    /// </summary>
    private const string BackupFolder = @"C:\AlveTro\Backups\Migration";

    public InstanceMigrationService(
        ILogger<InstanceMigrationService> logger,
        ISqlBackupService backupService,
        ISqlRestoreService restoreService)
    {
        _logger = logger;
        _backupService = backupService;
        _restoreService = restoreService;
    }

    /// <summary>
    /// Lists only databases that look like AlveTro copies: online, accessible user databases
    /// that are not ownership-neutral and hold at least 4 of the signature tables.
    /// </summary>
    public async Task<List<string>> GetAlveTroDatabasesAsync(string serverName)
    {
        var result = new List<string>();
        // Connecting to master lets sys.databases list the whole instance, and the same open
        // connection is reused to probe each database through three-part names.
        using var conn = new SqlConnection(BuildMasterConnectionString(serverName));
        await conn.OpenAsync();

        // Every online, accessible user database on the instance.
        var userDbs = new List<string>();
        // database_id > 4 skips the system databases, state = 0 keeps only ONLINE ones, and
        // HAS_DBACCESS drops those the current login cannot enter, so the later probes can read
        // each remaining database.
        const string listSql = "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 AND HAS_DBACCESS(name) = 1 ORDER BY name";
        using (var cmd = new SqlCommand(listSql, conn))
        using (var reader = await cmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(0);
                // Names on the ownership-neutral list are excluded whatever their case, even if
                // they hold the signature tables.
                bool neutral = AlveTroDatabaseSignature.OwnershipNeutralDatabases.Contains(name, StringComparer.OrdinalIgnoreCase);
                if (!neutral) userDbs.Add(name);
            }

        // Probe each for the signature tables.
        var inClause = string.Join(",", AlveTroDatabaseSignature.CoreTables.Select(t => "'" + t.Replace("'", "''") + "'"));
        // Each probe is a separate query on the shared connection, so the cost grows with the
        // number of user databases.
        foreach (var db in userDbs)
        {
            // The same threshold of 4 is used by the post-copy verification and the delete guard,
            // so all three agree on what counts as a AlveTro database.
            if (await CountSignatureTablesAsync(conn, db, inClause) >= 4)
                result.Add(db);
        }
        // The result keeps the alphabetical order from the query and is empty when nothing
        // qualifies.
        return result;
    }

    public async Task<bool> DatabaseExistsAsync(string serverName, string databaseName)
    {
        using var conn = new SqlConnection(BuildMasterConnectionString(serverName));
        await conn.OpenAsync();
        // This matches any database, including system, offline or inaccessible ones, so a name is
        // reported taken even when the listing would hide it.
        using var cmd = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", conn);
        cmd.Parameters.AddWithValue("@name", databaseName);
        return ((int)await cmd.ExecuteScalarAsync()!) > 0;
    }

    /// <summary>
    /// Keeping the same name makes this a plain migration, so calling it with the same server on
    /// both sides fails at once.
    /// </summary>
    public Task<InstanceMigrationResult> MigrateAsync(string sourceServer, string databaseName, string destinationServer,
        bool dropSourceAfterSuccess, IProgress<string>? status = null, IProgress<double>? percent = null,
        CancellationToken cancellationToken = default)
        => CopyDatabaseAsync(sourceServer, databaseName, destinationServer, databaseName, dropSourceAfterSuccess,
            status, percent, cancellationToken);

    /// <summary>
    /// Failures come back as a result with Success false rather than as exceptions; restore and
    /// verification failures also carry the backup path, because the file exists by then.
    /// </summary>
    public async Task<InstanceMigrationResult> CopyDatabaseAsync(string sourceServer, string databaseName, string destinationServer,
        string destinationDatabaseName, bool dropSourceAfterSuccess,
        IProgress<string>? status = null, IProgress<double>? percent = null, CancellationToken cancellationToken = default)
    {
        // When the destination database has a new name this is a RENAME (same or different
        // server) — the path "Rename Database" uses. Otherwise it's a straight migration.
        bool isRename = !string.Equals(databaseName, destinationDatabaseName, StringComparison.OrdinalIgnoreCase);
        // Example: moving "Store1" to "store1" on the same server is neither a rename nor a move,
        // since the names compare case-insensitively, and restoring would only collide with the
        // source.
        if (!isRename && string.Equals(sourceServer, destinationServer, StringComparison.OrdinalIgnoreCase))
            return Fail($"'{databaseName}' is already named that on {destinationServer}.");

        try
        {
            status?.Report(isRename ? "Checking the new name..." : "Checking the destination instance...");
            // The existence check runs before any backup, so no file is written when the target
            // name is taken.
            if (await DatabaseExistsAsync(destinationServer, destinationDatabaseName))
                return Fail($"A database named '{destinationDatabaseName}' already exists on {destinationServer}. " +
                    $"Choose another name or remove it first — the {(isRename ? "rename" : "migration")} never overwrites an existing database.");

            Directory.CreateDirectory(BackupFolder);
            // The file name is the source name, a Rename or Migrate tag and the local time to the
            // second.
            var backupPath = Path.Combine(BackupFolder, $"{databaseName}_{(isRename ? "Rename" : "Migrate")}_{DateTime.Now:yyyyMMdd_HHmmss}.bak");

            // 1) Back the source database up to a file; the backup is the recovery point.
            status?.Report($"Backing up {databaseName} from {sourceServer}...");
            // The same percent reporter is passed to both the backup and the restore, so a
            // progress display runs from start to finish twice.
            var backup = await _backupService.BackupDatabaseToFileAsync(
                BuildConnectionString(sourceServer, databaseName), backupPath,
                new BackupOptions(false, false, null, null), percent, cancellationToken);
            if (!backup.Success)
                return Fail("Backup failed: " + backup.Error?.Message);

            // 2) Restore it on the destination under its final name.
            status?.Report(isRename
                ? $"Restoring {databaseName} as {destinationDatabaseName}..."
                : $"Restoring {databaseName} onto {destinationServer}...");
            // RestoreOptions carries destinationDatabaseName, which is how the restored copy takes
            // its new name.
            var restore = await _restoreService.RestoreFromSourceAsync(
                backupPath, false, BuildMasterConnectionString(destinationServer), string.Empty,
                new RestoreOptions(false, destinationDatabaseName, false), percent, cancellationToken);
            if (!restore.Success)
                return Fail($"Restore failed: {restore.Error?.Message} " +
                    $"The source database is untouched; the backup file is at {backupPath}.", backupPath);

            // 3) When the copy lands on another instance, raise it to that SQL Server's
            //    native compatibility level.
            int? compatLevel = null;
            // A rename on the same instance keeps its level, and compatLevel stays null in the
            // result.
            if (!string.Equals(sourceServer, destinationServer, StringComparison.OrdinalIgnoreCase))
            {
                status?.Report("Updating the database to the destination SQL Server version...");
                compatLevel = await UpdateCompatibilityLevelAsync(destinationServer, destinationDatabaseName, cancellationToken);
            }

            // 4) Verify the copy under ITS name before touching the source.
            status?.Report(isRename ? "Verifying the renamed database..." : "Verifying the migrated database...");
            using (var conn = new SqlConnection(BuildMasterConnectionString(destinationServer)))
            {
                await conn.OpenAsync(cancellationToken);
                var inClause = string.Join(",", AlveTroDatabaseSignature.CoreTables.Select(t => "'" + t.Replace("'", "''") + "'"));
                var found = await CountSignatureTablesAsync(conn, destinationDatabaseName, inClause);
                // Below 4 the copy is rejected and the source is left as it was.
                if (found < 4)
                    return Fail($"The {(isRename ? "renamed" : "migrated")} database did not verify as a AlveTro " +
                        $"database on {destinationServer}. The source database is untouched; the backup file is at {backupPath}.", backupPath);
            }

            // 5) Only now — with a verified copy and the backup retained — remove the source.
            bool sourceDropped = false;
            if (dropSourceAfterSuccess)
            {
                status?.Report(isRename
                    ? "Removing the old " + databaseName + " (backup retained)..."
                    : $"Removing {databaseName} from {sourceServer} (backup retained)...");
                // This try/catch applies only to the drop, so a drop error is reported as a status
                // note and the method still returns success.
                try
                {
                    await DropDatabaseAsync(sourceServer, databaseName, cancellationToken);
                    // This is set only after the drop returns without throwing.
                    sourceDropped = true;
                }
                catch (Exception ex)
                {
                    // The copy is verified; failing to drop the source is recoverable (it can
                    // be removed manually), so it must not turn a good copy into a failure.
                    _logger.LogWarning(ex, "Copied {Db} but could not drop the source copy on {Server}", databaseName, sourceServer);
                    status?.Report($"Note: could not remove the source copy ({ex.Message}). It can be deleted manually.");
                }
            }

            _logger.LogInformation("Copied database {Db} -> {DestDb}: {Source} -> {Dest} (compat {Compat}, source dropped: {Dropped}, backup: {Backup})",
                databaseName, destinationDatabaseName, sourceServer, destinationServer, compatLevel, sourceDropped, backupPath);
            return new InstanceMigrationResult
            {
                Success = true,
                BackupFilePath = backupPath,
                SourceDropped = sourceDropped,
                CompatibilityLevelSet = compatLevel
            };
        }
        catch (Exception ex)
        {
            // Any exception after the first check, cancellation included, becomes a failure
            // result, and this path does not report the backup path even if the file was already
            // written.
            _logger.LogError(ex, "Database copy failed: {Db} -> {DestDb} ({Source} -> {Dest})",
                databaseName, destinationDatabaseName, sourceServer, destinationServer);
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Sets the freshly restored database to the compatibility level matching the
    /// destination install's own SQL Server (e.g. 160 for SQL 2022). Returns the level
    /// set, or null if it couldn't be read/altered — this is best-effort: the copy
    /// is already restored at this point, so a failure here is logged but doesn't
    /// invalidate a working database.
    /// </summary>
    private async Task<int?> UpdateCompatibilityLevelAsync(string serverName, string databaseName, CancellationToken ct)
    {
        try
        {
            using var conn = new SqlConnection(BuildMasterConnectionString(serverName));
            await conn.OpenAsync(ct);

            using var majorCmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS int)", conn);
            var serverMajor = (int)(await majorCmd.ExecuteScalarAsync(ct))!;
            // The target is the major version times ten: a server reporting 15 gives 150.
            var target = serverMajor * 10;

            using var currentCmd = new SqlCommand("SELECT compatibility_level FROM sys.databases WHERE name = @name", conn);
            currentCmd.Parameters.AddWithValue("@name", databaseName);
            var current = Convert.ToInt32(await currentCmd.ExecuteScalarAsync(ct));
            // Example with target 150: a level of 140 is raised to 150, while 150 or 160 is
            // returned unchanged without any ALTER.
            if (current >= target) return current;   // already native (or above) — nothing to fix

            // Bracket escapes any ']' so the name stays one quoted identifier.
            using var alterCmd = new SqlCommand($"ALTER DATABASE [{Bracket(databaseName)}] SET COMPATIBILITY_LEVEL = {target}", conn);
            // ALTER DATABASE gets 120 seconds instead of the default 30.
            alterCmd.CommandTimeout = 120;
            await alterCmd.ExecuteNonQueryAsync(ct);
            return target;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not update compatibility level for {Db} on {Server}", databaseName, serverName);
            return null;
        }
    }

    /// <summary>
    /// IF EXISTS turns a missing database into a no-op. SINGLE_USER WITH ROLLBACK IMMEDIATE
    /// disconnects other sessions and rolls back their open transactions, so the DROP is not
    /// blocked by them. The name appears both as a string literal with quotes doubled and as a
    /// bracketed identifier.
    /// </summary>
    private static async Task DropDatabaseAsync(string serverName, string databaseName, CancellationToken ct)
    {
        using var conn = new SqlConnection(BuildMasterConnectionString(serverName));
        await conn.OpenAsync(ct);
        var b = Bracket(databaseName);
        using var cmd = new SqlCommand(
            $"IF EXISTS (SELECT 1 FROM sys.databases WHERE name = N'{databaseName.Replace("'", "''")}') " +
            $"BEGIN ALTER DATABASE [{b}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{b}]; END", conn);
        cmd.CommandTimeout = 120;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Counts user tables ('U') in the dbo schema of the named database whose names are in
    /// inClause, through three-part names so a master connection can query any database. Callers
    /// must pass a list that is already quoted and comma-joined. Example: five of the signature
    /// names present as dbo tables gives 5. No cancellation token reaches this query.
    /// </summary>
    private static async Task<int> CountSignatureTablesAsync(SqlConnection conn, string databaseName, string inClause)
    {
        var b = Bracket(databaseName);
        using var cmd = new SqlCommand(
            $"SELECT COUNT(*) FROM [{b}].sys.objects o INNER JOIN [{b}].sys.schemas s ON o.schema_id = s.schema_id " +
            $"WHERE o.[type] = 'U' AND s.[name] = 'dbo' AND o.[name] IN ({inClause})", conn);
        return (int)(await cmd.ExecuteScalarAsync())!;
    }

    private static InstanceMigrationResult Fail(string message, string? backupPath = null)
        => new() { Success = false, ErrorMessage = message, BackupFilePath = backupPath };

    /// <summary>
    /// Returns null only when something throws; a database without ApplicationSettings still yields
    /// an identity with every field empty.
    /// </summary>
    public async Task<StoreDatabaseIdentity?> GetStoreIdentityAsync(string serverName, string databaseName)
    {
        try
        {
            using var conn = new SqlConnection(BuildConnectionString(serverName, databaseName));
            await conn.OpenAsync();
            // If the table is missing, RETURN ends the batch before the SELECT, so the reader
            // simply has no rows.
            const string sql =
                "IF OBJECT_ID('dbo.ApplicationSettings', 'U') IS NULL RETURN; " +
                "SELECT Setting, Value FROM dbo.ApplicationSettings WHERE Setting IN ('StoreNumber', 'StoreName', 'LorraBexVendor', 'PointOfSaleSystem');";
            using var cmd = new SqlCommand(sql, conn);
            var settings = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                if (!reader.IsDBNull(1)) settings[reader.GetString(0)] = reader.GetString(1);

            settings.TryGetValue("StoreNumber", out var num);
            settings.TryGetValue("StoreName", out var name);
            settings.TryGetValue("LorraBexVendor", out var vendor);
            settings.TryGetValue("PointOfSaleSystem", out var posType);

            // A blank vendor setting gives an empty short name instead of constructing a
            // LorraBexVendor.
            var vendorShort = string.IsNullOrWhiteSpace(vendor) ? string.Empty : new LorraBexVendor(vendor).NameShort;
            // The canonical point-of-sale name is preferred, then the raw setting, then an empty
            // string.
            var posDisplay = PointOfSale.CanonicalName(posType) ?? posType ?? string.Empty;
            return new StoreDatabaseIdentity(vendorShort, num ?? string.Empty, name ?? string.Empty, posDisplay);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read store identity from {Db} on {Server}", databaseName, serverName);
            return null;
        }
    }

    /// <summary>
    /// Runs in a fixed order: the signature check, then an optional backup, then the drop. A
    /// failure at either earlier step returns before the drop, so the database is left in place.
    /// </summary>
    public async Task<InstanceMigrationResult> DeleteDatabaseAsync(string serverName, string databaseName, bool backupFirst,
        IProgress<string>? status = null, IProgress<double>? percent = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Recognition guard — a delete with a typo'd name must never hit the wrong database.
            status?.Report("Verifying the database...");
            using (var conn = new SqlConnection(BuildMasterConnectionString(serverName)))
            {
                await conn.OpenAsync(cancellationToken);
                var inClause = string.Join(",", AlveTroDatabaseSignature.CoreTables.Select(t => "'" + t.Replace("'", "''") + "'"));
                var found = await CountSignatureTablesAsync(conn, databaseName, inClause);
                // With typical table names, a database that does not exist or is not accessible
                // makes the probe throw, and the outer catch turns that into a failure result.
                if (found < 4)
                    return new InstanceMigrationResult { Success = false, ErrorMessage = $"'{databaseName}' did not verify as a AlveTro database — it will not be deleted." };
            }

            string? backupPath = null;
            if (backupFirst)
            {
                Directory.CreateDirectory(BackupFolder);
                backupPath = Path.Combine(BackupFolder, $"{databaseName}_PreDelete_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
                status?.Report("Backing up " + databaseName + " before deleting...");
                var backup = await _backupService.BackupDatabaseToFileAsync(
                    BuildConnectionString(serverName, databaseName), backupPath,
                    new BackupOptions(false, false, null, null), percent, cancellationToken);
                // A failed backup stops the delete, so the drop is never reached without the
                // requested backup.
                if (!backup.Success)
                    return new InstanceMigrationResult { Success = false, ErrorMessage = "The pre-delete backup failed, so the database was NOT deleted: " + backup.Error?.Message };
            }

            status?.Report($"Deleting {databaseName} from {serverName}...");
            await DropDatabaseAsync(serverName, databaseName, cancellationToken);
            _logger.LogInformation("Deleted database {Db} on {Server} (backup: {Backup})", databaseName, serverName, backupPath ?? "(none)");
            // SourceDropped is set so this result reads the same way as a copy that dropped its
            // source.
            return new InstanceMigrationResult { Success = true, BackupFilePath = backupPath, SourceDropped = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete database failed: {Db} on {Server}", databaseName, serverName);
            return new InstanceMigrationResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Only ']' is doubled, and callers add the outer brackets: "a]b" becomes "a]]b", used as
    /// [a]]b].
    /// </summary>
    private static string Bracket(string name) => name.Replace("]", "]]");

    private static string BuildMasterConnectionString(string serverName) => BuildConnectionString(serverName, "master");

    private static string BuildConnectionString(string serverName, string database)
    {
        // Every call builds a fresh string with Windows authentication, an unencrypted connection
        // and a 10-second connect timeout.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = database,
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            Encrypt = false,
            ConnectTimeout = 10
        };
        return builder.ConnectionString;
    }
}
