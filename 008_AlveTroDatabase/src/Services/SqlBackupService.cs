using System.IO.Compression;
using Azure.Storage.Blobs;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models;

namespace AlveTro.Database.Services;

/// <summary>
/// Every failure path returns a BackupResult with Success false and an empty path instead of
/// throwing, so callers must check Success and Error.
/// </summary>
public class SqlBackupService : ISqlBackupService
{
    private readonly ILogger<SqlBackupService> _logger;
    private readonly BlobServiceClient? _blobServiceClient;

    public SqlBackupService(
        ILogger<SqlBackupService> logger,
        BlobServiceClient? blobServiceClient = null)
    {
        _logger = logger;
        _blobServiceClient = blobServiceClient;
    }

    /// <summary>
    /// Only a non-null Error with Success true means the backup exists locally but the cloud upload
    /// failed.
    /// </summary>
    public async Task<BackupResult> BackupDatabaseToFileAsync(
        string connectionString,
        string backupFilePath,
        BackupOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate inputs
            if (string.IsNullOrWhiteSpace(connectionString))
                return new BackupResult(false, string.Empty, new BackupFailedException("Connection string cannot be empty"));

            if (string.IsNullOrWhiteSpace(backupFilePath))
                return new BackupResult(false, string.Empty, new BackupFailedException("Backup file path cannot be empty"));

            string dbName;
            string server;
            try
            {
                // The builder throws on malformed strings, which the catch below turns into a
                // failed result.
                var connStringBuilder = new SqlConnectionStringBuilder(connectionString);
                dbName = connStringBuilder.InitialCatalog;
                server = connStringBuilder.DataSource;

                if (string.IsNullOrWhiteSpace(dbName))
                    return new BackupResult(false, string.Empty, new BackupFailedException("Database name (Initial Catalog) not found in connection string"));
            }
            catch (Exception ex)
            {
                return new BackupResult(false, string.Empty, new BackupFailedException("Invalid connection string format", ex));
            }

            // BACKUP DATABASE runs under the SQL Server service account on the SQL Server machine, so a drive-letter
            // path always refers to that machine's own disk. When SQL Server is remote, check NOW (before blocking on
            // the service call) so the user gets an immediate, actionable error rather than a vague timeout or a late
            // Windows/SQL OS error code.
            if (IsDriveLetterPath(backupFilePath) && IsRemoteSqlServer(server))
            {
                return new BackupResult(false, string.Empty, new BackupFailedException(
                    $"The backup folder '{Path.GetDirectoryName(backupFilePath)}' is a local drive path, but SQL Server " +
                    $"'{server}' is running on another machine.{Environment.NewLine}{Environment.NewLine}" +
                    "BACKUP runs under the SQL Server service account on the SQL Server machine, so that path points at the " +
                    "SQL Server's own disk, not this computer's. Either choose a folder that exists on the SQL Server machine, " +
                    "or use a UNC share (\\\\server\\share) that both this computer and the SQL Server service account can reach."));
            }

            // Ensure backup directory exists
            var directory = Path.GetDirectoryName(backupFilePath);
            // This runs on this computer, so for a UNC or remote path it only proves this machine
            // can reach the folder; SQL Server still needs its own access.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (Exception ex)
                {
                    return new BackupResult(false, string.Empty, new BackupFailedException($"Failed to create backup directory: {directory}", ex));
                }
            }

            // Write metadata to database extended properties if provided
            if (options.Metadata != null)
            {
                // Extended properties are written before BACKUP so they are captured inside the
                // backup file itself; failures here are logged and never stop the backup.
                await WriteMetadataToExtendedPropertiesAsync(connectionString, options.Metadata);
            }

            // SQL Server's native BACKUP command
            var backupSql = $"BACKUP DATABASE [{dbName.Replace("]", "]]")}] TO DISK = @backupFilePath WITH FORMAT, INIT, NAME = @name, STATS = 10";

            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(backupSql, conn))
            {
                cmd.Parameters.AddWithValue("@backupFilePath", backupFilePath);
                cmd.Parameters.AddWithValue("@name", Path.GetFileNameWithoutExtension(backupFilePath));
                // Zero means unlimited; large databases can take far longer than the default
                // command timeout.
                cmd.CommandTimeout = 0; // No timeout

                // Capture SQL Server messages
                var sqlErrors = new List<string>();
                // STATS messages arrive as info messages whose text starts with the number, e.g.
                // "10 percent processed.", so the first space-separated token is parsed as the
                // percentage.
                conn.InfoMessage += (sender, args) =>
                {
                    foreach (SqlError error in args.Errors)
                    {
                        // Class 0 messages are informational, such as progress lines, and are not
                        // collected as errors.
                        if (error.Class > 0) // Errors and severe messages have Class > 0
                        {
                            sqlErrors.Add($"SQL Error {error.Number} (Severity {error.Class}): {error.Message}");
                        }
                    }
                    
                    // Progress reporting
                    if (progress != null && args.Message.Contains("percent"))
                    {
                        // Parsing uses the current culture, so a token that does not parse is
                        // silently skipped rather than reported.
                        var parts = args.Message.Split(' ');
                        if (parts.Length > 0 && double.TryParse(parts[0], out var percent))
                        {
                            progress.Report(percent);
                        }
                    }
                };

                // With this set, user errors come through InfoMessage instead of always throwing,
                // so the collected errors and file-existence checks below are what decide failure.
                conn.FireInfoMessageEventOnUserErrors = true;

                try
                {
                    await conn.OpenAsync(cancellationToken);
                }
                catch (SqlException ex)
                {
                    return new BackupResult(false, string.Empty, new BackupFailedException($"Failed to connect to SQL Server: {ex.Message}", ex));
                }

                try
                {
                    progress?.Report(0);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                    progress?.Report(100);
                }
                catch (SqlException ex)
                {
                    return new BackupResult(false, string.Empty, new BackupFailedException(AugmentPathAccessError($"SQL backup failed: {ex.Message} (Error Number: {ex.Number})"), ex));
                }
                catch (Exception ex)
                {
                    return new BackupResult(false, string.Empty, new BackupFailedException($"Backup operation failed: {ex.Message}", ex));
                }

                // Verify backup file was created
                if (sqlErrors.Count > 0)
                {
                    var errorDetails = string.Join(Environment.NewLine, sqlErrors);
                    return new BackupResult(false, string.Empty, new BackupFailedException(AugmentPathAccessError($"Database backup failed:{Environment.NewLine}{errorDetails}")));
                }

                if (!File.Exists(backupFilePath))
                {
                    return new BackupResult(false, string.Empty, new BackupFailedException($"Backup completed but file not found: {backupFilePath}"));
                }

                var finalPath = backupFilePath;

                // Create metadata file only if not zipping (for compatibility with external tools)
                if (options.Metadata != null && !options.ZipAfterBackup)
                {
                    WriteCompanionMetadataFile(backupFilePath, options.Metadata);
                }

                // Upload to cloud if requested
                if (options.UploadToBlob && _blobServiceClient != null && options.BlobContainer != null)
                {
                    try
                    {
                        var container = _blobServiceClient.GetBlobContainerClient(options.BlobContainer);
                        await container.CreateIfNotExistsAsync(cancellationToken: cancellationToken);

                        // The blob is named after the file only and overwrites any existing blob
                        // of that name.
                        var blobClient = container.GetBlobClient(Path.GetFileName(finalPath));
                        using var fileStream = File.OpenRead(finalPath);
                        await blobClient.UploadAsync(fileStream, overwrite: true, cancellationToken: cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // Upload failed, but backup succeeded locally
                        return new BackupResult(true, finalPath, new IOException($"Backup succeeded but cloud upload failed: {ex.Message}", ex));
                    }
                }

                return new BackupResult(true, finalPath);
            }
        }
        catch (Exception ex)
        {
            return new BackupResult(false, string.Empty, new BackupFailedException($"Unexpected error during backup: {ex.Message}", ex));
        }
    }

    // ----- Backup path validation / diagnostics -----

    // A drive-letter path (C:\x) or a UNC path (\\server\share\x)?
    private static bool IsDriveLetterPath(string path)
    {
        try
        {
            // GetFullPath resolves relative paths against this process's current directory, so a
            // relative path also counts as a drive-letter path.
            var full = Path.GetFullPath(path);
            return !full.StartsWith(@"\\", StringComparison.Ordinal) && full.Length >= 2 && full[1] == ':';
        }
        catch
        {
            return false;
        }
    }

    // Is the SQL Server data source a REMOTE machine (one that isn't this computer)? Used by the up-front guard.
    private static bool IsRemoteSqlServer(string? dataSource)
    {
        if (string.IsNullOrWhiteSpace(dataSource))
            return false;

        try
        {
            var s = dataSource.Trim();

            // tcp:host,port or np:server — strip the protocol prefix.
            var colon = s.IndexOf(':');
            // A colon followed by a backslash is left alone so a drive-like token is not treated
            // as a protocol prefix; a bare IPv6 address would also have everything up to its first
            // colon stripped.
            if (colon > 0 && s.Length > colon + 1 && s[colon + 1] != '\\')
                s = s.Substring(colon + 1);

            // Drop an \instance name and a ,port suffix to get the host.
            s = s.Split('\\')[0].Split(',')[0].Trim();
            if (s.Length == 0)
                return false;

            // Obvious self-references are always local.
            if (s == "." || s.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || s.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || s == "127.0.0.1" || s == "::1"
                || s.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Resolve the host and check whether any of its addresses is this machine's.
            var serverAddresses = System.Net.Dns.GetHostAddresses(s);
            var localAddresses = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            if (serverAddresses.Any(h => System.Net.IPAddress.IsLoopback(h) || localAddresses.Any(l => l.Equals(h))))
                return false;

            // A name that resolves to no addresses is treated as local.
            return serverAddresses.Length > 0;
        }
        catch
        {
            // Can't determine (name won't resolve, bad format, etc.). Default to allowing the backup attempt rather
            // than blocking a non-standard connection string on a path the user may already have sorted out.
            return false;
        }
    }

    // Augment a raw SqlException message when it looks like a backup-path access problem with actionable guidance.
    // Covers the local case (SQL Server service account can't touch a mapped/redirected drive) and the remote case
    // (a local drive path pointed at a different SQL Server), which SQL Server reports as "Access is denied."
    private static string AugmentPathAccessError(string baseMessage)
    {
        // Plain substring matching, so "3201" also matches any message containing those digits
        // elsewhere, such as in a number or path.
        var pathError = baseMessage.Contains("3201")                                       // cannot open backup device
            || baseMessage.Contains("Cannot open backup device", StringComparison.OrdinalIgnoreCase)
            || baseMessage.Contains("cannot find the path", StringComparison.OrdinalIgnoreCase)
            || baseMessage.Contains("Operating system error 3", StringComparison.OrdinalIgnoreCase)
            || baseMessage.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || baseMessage.Contains("Operating system error 5", StringComparison.OrdinalIgnoreCase);

        if (!pathError)
            return baseMessage;

        return baseMessage + Environment.NewLine + Environment.NewLine +
            "SQL Server could not reach the backup folder. The backup runs under the SQL Server service account on the " +
            "SQL Server machine, so it cannot use a mapped network drive (e.g. M:\\) or a folder on a different machine " +
            "when SQL Server is remote. Choose a backup folder on the SQL Server machine's own local disk, or grant the " +
            "SQL Server service account access to this location.";
    }

    private async Task WriteMetadataToExtendedPropertiesAsync(string connectionString, BackupMetadata metadata)
    {
        try
        {
            using (var conn = new SqlConnection(connectionString))
            {
                // The operation's cancellation token is not passed here or to the commands below,
                // so this step cannot be cancelled.
                await conn.OpenAsync();

                var metadataDict = metadata.ToMetadataDictionary();

                foreach (var kvp in metadataDict)
                {
                    // Class 0 targets database-level properties; update-or-add keeps repeated
                    // backups from failing on properties that already exist.
                    var sql = @"
                    IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE name = @propName AND class = 0)
                        EXEC sys.sp_updateextendedproperty @name=@propName, @value=@propValue
                    ELSE
                        EXEC sys.sp_addextendedproperty @name=@propName, @value=@propValue";

                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@propName", kvp.Key);
                        cmd.Parameters.AddWithValue("@propValue", kvp.Value ?? string.Empty);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                _logger.LogInformation("Backup metadata written to database extended properties");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error writing backup metadata to database extended properties - continuing with backup");
            // Non-fatal - continue with backup
        }
    }

    private void WriteCompanionMetadataFile(string backupFilePath, BackupMetadata metadata)
    {
        try
        {
            // Update file size after backup completes
            metadata.FileSize = new FileInfo(backupFilePath).Length;
            metadata.Compressed = false; // Not zipped when using companion file

            // ChangeExtension replaces only the last extension, e.g. Sales.bak becomes
            // Sales.metadata.json.
            var metadataFilePath = Path.ChangeExtension(backupFilePath, ".metadata.json");
            var jsonMetadata = metadata.ToJson();
            File.WriteAllText(metadataFilePath, jsonMetadata);

            _logger.LogInformation("Backup metadata file created: {MetadataPath}", metadataFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating backup metadata file - continuing without metadata file");
            // Non-fatal - continue without metadata file
        }
    }

    public async Task<string?> GetServerBackupDirectoryAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        try
        {
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(cancellationToken);

                // Returns null on any error or an empty value; the trailing backslash is trimmed
                // so callers can append a separator themselves.
                using (var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS NVARCHAR(4000))", conn))
                {
                    var result = await cmd.ExecuteScalarAsync(cancellationToken) as string;
                    if (result != null && !string.IsNullOrWhiteSpace(result))
                    {
                        return result.TrimEnd('\\');
                    }
                }
            }
        }
        catch
        {
            // Server default path unavailable
        }

        return null;
    }
}
