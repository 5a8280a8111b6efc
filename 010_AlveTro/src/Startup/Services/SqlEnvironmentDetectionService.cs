/*
 * Builds a snapshot of the local SQL Server setup by reading registered instances and their setup
 * version and edition from the Windows registry, then connecting to each instance with Windows
 * authentication to judge who owns it by fingerprinting its user databases against a shared
 * core-table list. DetectAsync starts SSMS detection first and runs the blocking registry and
 * connection work on a thread-pool thread, so both proceed at once before being combined. Failures
 * are absorbed at each level: an unreachable instance is marked offline with Unknown ownership, a
 * failed batch counts as non-AlveTro databases, and a registry failure returns the instances
 * collected so far.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Linq;
using AlveTro.Common.Constants;

namespace AlveTro.Startup.Services
{
    public class SqlEnvironmentDetectionService : ISqlEnvironmentDetectionService
    {
        private readonly ILogger<SqlEnvironmentDetectionService> _logger;
        private readonly ISsmsDetectionService _ssmsDetectionService;

        private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        public SqlEnvironmentDetectionService(
            ILogger<SqlEnvironmentDetectionService> logger,
            ISsmsDetectionService ssmsDetectionService,
            IConfiguration configuration)
        {
            _logger = logger;
            _ssmsDetectionService = ssmsDetectionService;
        }

        /// <summary>
        /// The SSMS task is started before the instance scan is awaited, so both run concurrently;
        /// progress messages come only from the instance scan, and a null progress simply reports
        /// nothing.
        /// </summary>
        public async Task<SqlEnvironmentInfo> DetectAsync(IProgress<string>? progress = null)
        {
            var ssmsTask = _ssmsDetectionService.DetectAsync();
            // DetectInstances is synchronous and can block for seconds per instance (3-second
            // connect timeout, 30-second timeout per fingerprint batch), so it is moved off the
            // caller's thread.
            var instances = await Task.Run(() => DetectInstances(progress));

            return new SqlEnvironmentInfo
            {
                Instances = instances,
                Ssms = await ssmsTask
            };
        }

        /// <summary>
        /// Returns one entry per non-empty value name under the Instance Names\SQL key, in registry
        /// order; instances are probed one after another, so an unreachable one delays the rest by
        /// its connect timeout.
        /// </summary>
        private List<DetectedSqlInstance> DetectInstances(IProgress<string>? progress)
        {
            var result = new List<DetectedSqlInstance>();

            try
            {
                progress?.Report("Looking for installed SQL Server instances...");

                using var instanceNamesKey = Registry.LocalMachine.OpenSubKey(InstanceNamesKey);
                if (instanceNamesKey == null)
                {
                    // No SQL Server instances registered at all.
                    return result;
                }

                // The unnamed default value has an empty name and is dropped here; each remaining
                // value name is treated as the instance name, and its value data locates the
                // instance's Setup key.
                var instanceIds = instanceNamesKey.GetValueNames()
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToArray();

                var index = 0;
                foreach (var instanceId in instanceIds)
                {
                    // Incremented before use so the progress text is 1-based, e.g. the second of
                    // three instances reports "instance 2 of 3".
                    index++;

                    // The value data, not the value name, is passed on and becomes the folder name
                    // under Microsoft SQL Server; a non-string value arrives as null and yields no
                    // version or edition.
                    var (version, edition) = ReadInstanceSetupInfo(instanceNamesKey.GetValue(instanceId) as string);

                    // The default instance resolves with just the local machine; named
                    // instances need MACHINE\INSTANCE.
                    var serverName = instanceId.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? "."
                        : $".\\{instanceId}";

                    progress?.Report($"Checking databases on {serverName} (instance {index} of {instanceIds.Length})...");

                    var (ownership, ownershipDetail, isOnline) = ClassifyOwnership(serverName);

                    result.Add(new DetectedSqlInstance
                    {
                        InstanceName = instanceId,
                        ServerName = serverName,
                        Version = version,
                        VersionMajor = ParseMajor(version),
                        Edition = edition,
                        IsExpress = edition?.Contains("Express", StringComparison.OrdinalIgnoreCase) == true,
                        IsOnline = isOnline,
                        Ownership = ownership,
                        OwnershipDetail = ownershipDetail
                    });

                    _logger.LogInformation(
                        "SQL environment: instance {Instance} ({Server}) v{Version} {Edition} online={Online} ownership={Ownership} ({Detail})",
                        instanceId, serverName, version, edition, isOnline, ownership, ownershipDetail);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to enumerate SQL Server instances from the registry");
            }

            return result;
        }

        /// <summary>
        /// The argument becomes a path segment under SOFTWARE\Microsoft\Microsoft SQL Server; a
        /// missing Setup key or non-string values give nulls rather than an exception.
        /// </summary>
        private static (string? Version, string? Edition) ReadInstanceSetupInfo(string? instanceId)
        {
            if (string.IsNullOrEmpty(instanceId))
            {
                return (null, null);
            }

            try
            {
                using var setupKey = Registry.LocalMachine
                    .OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{instanceId}\Setup");

                return (setupKey?.GetValue("Version") as string,
                        setupKey?.GetValue("Edition") as string);
            }
            catch
            {
                // Version info is best-effort; the instance can still be used without it.
                return (null, null);
            }
        }

        /// <summary>
        /// Takes the text before the first dot, e.g. "15.0.2000.5" gives 15; a version without a
        /// dot parses as a whole, and null, empty or non-numeric text gives 0.
        /// </summary>
        private static int ParseMajor(string? version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return 0;
            }

            return int.TryParse(version.Split('.')[0], out var major) ? major : 0;
        }

        /// <summary>
        /// Probes the instance's user databases for the AlveTro core-table fingerprint.
        /// </summary>
        private (InstanceOwnership Ownership, string? Detail, bool IsOnline) ClassifyOwnership(string serverName)
        {
            try
            {
                // The short connect timeout keeps an unreachable instance from stalling the scan;
                // encryption is optional and the server certificate is not validated, so local
                // instances with self-signed certificates still connect.
                var connectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = serverName,
                    InitialCatalog = "master",
                    IntegratedSecurity = true,
                    ConnectTimeout = 3,
                    TrustServerCertificate = true,
                    Encrypt = SqlConnectionEncryptOption.Optional
                };

                using var connection = new SqlConnection(connectionStringBuilder.ConnectionString);
                // Any failure from here until classification, including the database-list query,
                // lands in the outer catch and marks the instance offline with Unknown ownership.
                connection.Open();

                var userDatabases = new List<string>();
                using (var cmd = new SqlCommand(
                    "SELECT name FROM sys.databases " +
                    "WHERE database_id > 4 " +     // skip master (1), tempdb (2), model (3), msdb (4)
                    "AND state = 0 " +             // ONLINE
                    "AND HAS_DBACCESS(name) = 1 " + // skip inaccessible databases (would throw on cross-db queries)
                    "ORDER BY name", connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader.GetString(0);
                        // Ownership-neutral databases are removed case-insensitively, so they
                        // count neither for nor against AlveTro ownership.
                        if (!AlveTroDatabaseSignature.OwnershipNeutralDatabases.Contains(name, StringComparer.OrdinalIgnoreCase))
                        {
                            userDatabases.Add(name);
                        }
                    }
                }

                // Reached when the instance holds only system databases, neutral databases, or
                // databases the login cannot access.
                if (userDatabases.Count == 0)
                {
                    return (InstanceOwnership.Empty, "No user databases found.", IsOnline: true);
                }

                // Core tables the AlveTro databases share; a database matching enough of
                // them is counted as a AlveTro database.
                var coreTables = AlveTroDatabaseSignature.CoreTables;
                // Builds a quoted list for the SQL IN clause, doubling embedded single quotes,
                // e.g. O'Brien becomes 'O''Brien'.
                var inClause = string.Join(",", coreTables.Select(t => "'" + t.Replace("'", "''") + "'"));

                var mmCount = 0;
                var otherCount = 0;

                // Cross-database metadata queries are batched with UNION ALL so that an instance
                // with many user databases needs only a few round trips.
                const int batchSize = 25;
                // Chunk yields arrays of at most 25 names, e.g. 60 databases give batches of 25,
                // 25 and 10.
                foreach (var batch in userDatabases.Chunk(batchSize))
                {
                    // Each per-database SELECT returns exactly one MatchCount row, so the reader
                    // yields one row per database in the batch; rows are not matched back to names
                    // because only the totals matter.
                    var batchSql = string.Join("\nUNION ALL\n", batch.Select(db =>
                    {
                        // Doubling a closing bracket keeps the name valid inside a bracketed
                        // identifier, e.g. a]b becomes [a]]b].
                        var quoted = db.Replace("]", "]]");
                        return $"SELECT (SELECT COUNT(*) FROM [{quoted}].sys.objects o " +
                               $"INNER JOIN [{quoted}].sys.schemas s ON o.schema_id = s.schema_id " +
                               $"WHERE o.[type] = 'U' AND s.[name] = 'dbo' AND o.[name] IN ({inClause})) AS MatchCount";
                    }));

                    try
                    {
                        using var cmd = new SqlCommand(batchSql, connection);
                        cmd.CommandTimeout = 30;
                        using var reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            // A database counts as a AlveTro database when at least four of
                            // the core tables exist under dbo; fewer matches, including zero,
                            // count it as another product's database.
                            if (reader.GetInt32(0) >= 4)
                            {
                                mmCount++;
                            }
                            else
                            {
                                otherCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // One batch failing (e.g. restore-in-progress database) must not hide
                        // the results of the others; count the whole batch conservatively.
                        _logger.LogDebug(ex, "Could not fingerprint a database chunk on {Server}", serverName);
                        // A failed batch adds all of its databases to otherCount, so the instance
                        // can never be classified as AlveTro in that case.
                        otherCount += batch.Length;
                    }
                }

                // An instance is AlveTro only when every user database matched, e.g. 3 matching
                // and 1 other database give Foreign.
                if (mmCount > 0 && otherCount == 0)
                {
                    return (InstanceOwnership.AlveTro,
                        $"All {mmCount} user database(s) are AlveTro databases.",
                        IsOnline: true);
                }

                if (otherCount > 0)
                {
                    return (InstanceOwnership.Foreign,
                        $"Contains {otherCount} non-AlveTro database(s).",
                        IsOnline: true);
                }

                return (InstanceOwnership.Foreign, "No AlveTro databases found.", IsOnline: true);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not classify ownership of {Server}", serverName);
                return (InstanceOwnership.Unknown,
                    "Instance could not be reached; ownership cannot be verified.",
                    IsOnline: false);
            }
        }
    }
}
