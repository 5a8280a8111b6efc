/*
 * Restores a SQL Server database from a .bak file that may come from blob storage and may be
 * zipped, through one connection to master. RestoreFromSourceAsync drives the whole run and reuses
 * that connection for every step. GetServerPropertyAsync and GetMasterFileDirectoryAsync pick the
 * target data and log folders. BuildMoveClauseAsync reads the backup's file list and hands it to
 * BuildMoveClause, which turns it into MOVE clauses for the RESTORE statement. BuildRehydrateSql
 * supplies the batch that re-links SQL users after the restore. The only shared state is the
 * optional blob client, which only blob sources need.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Microsoft.Data.SqlClient;
using AlveTro.Database.Models;

namespace AlveTro.Database.Services
{
    public class SqlRestoreService : ISqlRestoreService
    {
        /// <summary>
        /// Null when no blob client is given; a blob restore then fails with an ArgumentException
        /// result instead of throwing.
        /// </summary>
        private readonly BlobServiceClient? _blobServiceClient;

        public SqlRestoreService(BlobServiceClient? blobServiceClient = null)
        {
            _blobServiceClient = blobServiceClient;
        }

        /// <summary>
        /// The order matters: fetch and unpack the file, check the name, take the database
        /// single-user, place the files, restore, reopen it to all users, poll its state, then
        /// re-link its users when asked. Any exception comes back as a failed result with an empty
        /// name.
        /// </summary>
        public async Task<RestoreResult> RestoreFromSourceAsync(
            string sourcePath,
            bool sourceIsBlob,
            string connectionMasterString,
            string blobContainer,
            RestoreOptions options,
            IProgress<double>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Starts as the given path and is replaced first by the downloaded copy, then by the
            // extracted file. The name, the RESTORE and the delete step all use the final value.
            string localFile = sourcePath;
            // Holds the bracket-escaped name only once the database is being switched to
            // single-user, so the catch block knows to reopen it to all users.
            string? singleUserDb = null;
            try
            {
                if (sourceIsBlob)
                {
                    if (_blobServiceClient == null)
                    {
                        return new RestoreResult(false, string.Empty, new ArgumentException("Blob client not configured"));
                    }

                    var container = _blobServiceClient.GetBlobContainerClient(blobContainer);
                    var blob = container.GetBlobClient(sourcePath);
                    // Only the blob's file name is kept, so a blob at "backups/Sales.bak" lands as
                    // "Sales.bak" in the temp folder.
                    var local = Path.Combine(Path.GetTempPath(), Path.GetFileName(sourcePath));
                    await blob.DownloadToAsync(local, cancellationToken);
                    localFile = local;
                }

                if (Path.GetExtension(localFile).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using (var archive = ZipFile.OpenRead(localFile))
                    {
                        // Only the first file entry is restored; any other entries are ignored.
                        var entry = archive.Entries.FirstOrDefault(e => e.Name.Length > 0);
                        if (entry == null)
                        {
                            return new RestoreResult(false, string.Empty, new Exception("Zip contains no entries"));
                        }
                        // The trailing separator keeps the prefix test from accepting a sibling
                        // folder such as "/tmp2" when the root is "/tmp".
                        var tempRoot = Path.GetFullPath(Path.GetTempPath());
                        if (!tempRoot.EndsWith(Path.DirectorySeparatorChar))
                        {
                            tempRoot += Path.DirectorySeparatorChar;
                        }
                        // FullName keeps any folders inside the zip, so "db/Sales.bak" extracts to
                        // "<temp>/db/Sales.bak". An entry such as "../x.bak" resolves outside the
                        // root and is rejected below.
                        var tempExtract = Path.GetFullPath(Path.Combine(tempRoot, entry.FullName));
                        if (!tempExtract.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            return new RestoreResult(false, string.Empty, new InvalidDataException("Zip entry path is outside the extraction folder"));
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(tempExtract)!);
                        entry.ExtractToFile(tempExtract, overwrite: true);
                        // From here on, localFile names the extracted backup, which is what the
                        // restore reads and what DeleteAfterRestore removes.
                        localFile = tempExtract;
                    }
                }

                // "Sales.bak" gives the name "Sales" unless RenameTo is set.
                var bakFileName = Path.GetFileNameWithoutExtension(localFile);
                var finalDbName = options.RenameTo ?? bakFileName;
                // Doubling "]" lets the name sit inside square brackets; "a]b" becomes [a]]b]. The
                // parameterized queries use the unescaped name.
                var quotedDbName = finalDbName.Replace("]", "]]");

                using var conn = new SqlConnection(connectionMasterString);
                await conn.OpenAsync(cancellationToken);

                using (var cmd = new SqlCommand("SELECT COUNT(1) FROM master.sys.databases WHERE name = @name", conn))
                {
                    cmd.Parameters.AddWithValue("@name", finalDbName);
                    var exists = (int)(await cmd.ExecuteScalarAsync(cancellationToken) ?? 0) > 0;
                    // Returns before anything on the server has changed, and unlike the other
                    // failures it carries the database name.
                    if (exists && !options.OverwriteIfExists)
                    {
                        return new RestoreResult(false, finalDbName, new InvalidOperationException($"Database {finalDbName} already exists"));
                    }

                    if (exists && options.OverwriteIfExists)
                    {
                        // ROLLBACK IMMEDIATE rolls back and disconnects other sessions, so the
                        // REPLACE restore can take the database.
                        using var killCmd = new SqlCommand($"ALTER DATABASE [{quotedDbName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn);
                        killCmd.CommandTimeout = 0;
                        // Recorded before the command runs, so even a failure of this ALTER
                        // triggers the reset in the catch block.
                        singleUserDb = quotedDbName;
                        await killCmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }

                // Determine data/log paths: prefer instance default paths, fall back to master.sys.master_files
                var dataDir = await GetServerPropertyAsync(conn, "InstanceDefaultDataPath", cancellationToken)
                              ?? await GetMasterFileDirectoryAsync(conn, 0, cancellationToken);
                // A null property falls back to the folder of master's own file; type 0 is data
                // and 1 is log.
                var logDir = await GetServerPropertyAsync(conn, "InstanceDefaultLogPath", cancellationToken)
                             ?? await GetMasterFileDirectoryAsync(conn, 1, cancellationToken);

                // Build MOVE clauses from the backup file list
                var move = await BuildMoveClauseAsync(conn, localFile, finalDbName, dataDir, logDir, cancellationToken);

                var sql = new StringBuilder();
                // FILE = 1 picks the first backup set in the file, REPLACE overwrites an existing
                // database, and STATS = 1 makes the server report progress every percent.
                sql.AppendLine("USE [master]");
                sql.Append($"RESTORE DATABASE [{quotedDbName}] FROM DISK = N'{localFile.Replace("'", "''")}' WITH FILE = 1, REPLACE, STATS = 1");
                // Each clause begins with ", MOVE", so it extends the WITH list.
                sql.Append(move);
                sql.AppendLine();

                if (progress != null)
                {
                    // With this false, errors still throw from ExecuteNonQueryAsync and only
                    // informational messages reach the handler.
                    conn.FireInfoMessageEventOnUserErrors = false;
                    conn.InfoMessage += (_, e) =>
                    {
                        foreach (SqlError? err in e.Errors)
                        {
                            if (err != null)
                            {
                                // A message such as "10 percent processed." yields 10. pct > 0
                                // requires text before the phrase, and messages without it are
                                // ignored.
                                int pct = err.Message.IndexOf(" percent processed", StringComparison.OrdinalIgnoreCase);
                                if (pct > 0 && double.TryParse(err.Message[..pct].Trim(), out double value))
                                    progress.Report(value);
                            }
                        }
                    };
                }

                using var cmdRestore = new SqlCommand(sql.ToString(), conn);
                // Zero means no timeout, since a large restore can run far longer than the
                // default.
                cmdRestore.CommandTimeout = 0;
                await cmdRestore.ExecuteNonQueryAsync(cancellationToken);

                // Set database to MULTI_USER so it's accessible
                using var multiCmd = new SqlCommand($"ALTER DATABASE [{quotedDbName}] SET MULTI_USER", conn);
                multiCmd.CommandTimeout = 60;
                try { await multiCmd.ExecuteNonQueryAsync(cancellationToken); } catch { /* may already be multi-user */ }

                // Poll until database is online (state = ONLINE)
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    using var stateCmd = new SqlCommand(
                        "SELECT state FROM sys.databases WHERE name = @name",
                        conn);
                    stateCmd.Parameters.AddWithValue("@name", finalDbName);
                    // A missing row returns null, which matches neither test, so the loop keeps
                    // waiting.
                    var state = await stateCmd.ExecuteScalarAsync(cancellationToken);
                    if (state is byte b && b == 0) break; // ONLINE
                    if (state is int s && s == 0) break;
                    await Task.Delay(1000, cancellationToken);
                }

                if (options.RehydrateUserDatabase)
                {
                    using var rehydrateCmd = new SqlCommand(BuildRehydrateSql(finalDbName), conn);
                    rehydrateCmd.CommandTimeout = 60;
                    await rehydrateCmd.ExecuteNonQueryAsync(cancellationToken);
                }

                if (options.DeleteAfterRestore)
                {
                    // Delete errors are ignored. For a local .bak that was not zipped, localFile
                    // is the caller's own source file, which is then deleted.
                    try { File.Delete(localFile); } catch { }
                }

                return new RestoreResult(true, finalDbName);
            }
            catch (Exception ex)
            {
                // A fresh connection is used because the original may be broken. It gets no
                // cancellation token, so the reset still runs when cancellation caused the
                // failure.
                if (singleUserDb != null)
                {
                    try
                    {
                        using var resetConn = new SqlConnection(connectionMasterString);
                        await resetConn.OpenAsync();
                        using var resetCmd = new SqlCommand($"ALTER DATABASE [{singleUserDb}] SET MULTI_USER", resetConn);
                        resetCmd.CommandTimeout = 60;
                        await resetCmd.ExecuteNonQueryAsync();
                    }
                    catch { /* database may be gone or already multi-user */ }
                }
                // Failures before the existence check, and any exception, report an empty name.
                return new RestoreResult(false, string.Empty, ex);
            }
        }

        /// <summary>
        /// Points every SQL user of the restored database whose SID no longer matches a login of
        /// the same name at that login, so the users of the source server work here.
        /// </summary>
        internal static string BuildRehydrateSql(string dbName) => $@"USE [{dbName.Replace("]", "]]")}];
DECLARE @sql nvarchar(max) = N'';
SELECT @sql += N'ALTER USER ' + QUOTENAME(dp.name) + N' WITH LOGIN = ' + QUOTENAME(sp.name) + N';'
FROM sys.database_principals dp
INNER JOIN sys.server_principals sp ON sp.name = dp.name COLLATE DATABASE_DEFAULT
WHERE dp.type = 'S' AND sp.type = 'S' AND dp.sid <> sp.sid AND dp.principal_id > 4;
EXEC sys.sp_executesql @sql;";

        /// <summary>
        /// SERVERPROPERTY returns NULL for an unknown property, which makes the cast null and lets
        /// the caller fall back. A trailing backslash is trimmed, so "C:\Data\" becomes "C:\Data".
        /// </summary>
        private static async Task<string?> GetServerPropertyAsync(SqlConnection conn, string propertyName, CancellationToken ct)
        {
            // The property name is put inside a string literal, with single quotes doubled.
            using var cmd = new SqlCommand($"SELECT SERVERPROPERTY('{propertyName.Replace("'", "''")}')", conn);
            var result = await cmd.ExecuteScalarAsync(ct) as string;
            return !string.IsNullOrWhiteSpace(result) ? result.TrimEnd('\\') : null;
        }

        /// <summary>
        /// database_id 1 is master. The first of its files of the given type gives the folder, so
        /// "D:\SQL\DATA\master.mdf" yields "D:\SQL\DATA"; with no row, a fixed default path is
        /// returned.
        /// </summary>
        private static async Task<string> GetMasterFileDirectoryAsync(SqlConnection conn, int type, CancellationToken ct)
        {
            using var cmd = new SqlCommand(
                $"SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND type = {type}",
                conn);
            var physicalPath = await cmd.ExecuteScalarAsync(ct) as string;
            return physicalPath != null ? Path.GetDirectoryName(physicalPath)! : @"C:\Program Files\Microsoft SQL Server\MSSQL16.MSSQLSERVER\MSSQL\DATA";
        }

        /// <summary>
        /// Reads the file list from a .bak file and builds MOVE clauses that place each
        /// file into the target directory with a name that includes the database name.
        /// </summary>
        public static async Task<string> BuildMoveClauseAsync(
            SqlConnection conn, string bakPath, string dbName,
            string dataDir, string logDir, CancellationToken ct)
        {
            // FILELISTONLY returns one row per file in the backup, read here by the LogicalName
            // and Type columns.
            using var cmd = new SqlCommand($"RESTORE FILELISTONLY FROM DISK = N'{bakPath.Replace("'", "''")}'", conn);
            cmd.CommandTimeout = 0;

            var files = new List<(string LogicalName, string Type)>();
            // The reader is disposed when this method returns, before the connection runs the
            // RESTORE.
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                files.Add((reader.GetString(reader.GetOrdinal("LogicalName")), reader.GetString(reader.GetOrdinal("Type"))));
            }

            return BuildMoveClause(files, dbName, dataDir, logDir);
        }

        /// <summary>
        /// The MOVE clauses for the file list of a backup, in the order the backup lists its files.
        /// </summary>
        internal static string BuildMoveClause(
            IEnumerable<(string LogicalName, string Type)> files, string dbName, string dataDir, string logDir)
        {
            var moves = new StringBuilder();
            // Counts only non-log files. For files D, D, L and the name "Sales" this gives
            // Sales.mdf, Sales_1.ndf and Sales_log.ldf.
            int dataFileIndex = 0;

            foreach (var (logicalName, fileType) in files)
            {
                string targetPath;
                // Only type "L" goes to the log folder; every other type is placed as a data file.
                if (fileType == "L")
                {
                    targetPath = Path.Combine(logDir, $"{dbName}_log.ldf");
                }
                else
                {
                    var ext = dataFileIndex == 0 ? ".mdf" : ".ndf";
                    var index = dataFileIndex == 0 ? "" : $"_{dataFileIndex}";
                    targetPath = Path.Combine(dataDir, $"{dbName}{index}{ext}");
                    dataFileIndex++;
                }

                // Single quotes are doubled in both names so they stay valid inside the N'...'
                // literals.
                moves.Append($", MOVE N'{logicalName.Replace("'", "''")}' TO N'{targetPath.Replace("'", "''")}'");
            }

            return moves.ToString();
        }
    }
}
