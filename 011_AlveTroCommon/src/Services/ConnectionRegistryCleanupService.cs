/*
 * Reconciles the saved database-connection registry with what this machine's SQL Server instances
 * actually report. The service loads the registry model and queries each distinct normalized
 * server once for its database names, recording null when the server cannot be reached. The
 * planner then works from that lookup. It groups server entries by normalized key and folds
 * duplicate entries and duplicate database rows together. It drops inactive databases that a
 * reachable server no longer has, then drops server nodes left with no databases. The service
 * backs up and saves the result only when the plan reports changes, and it catches and logs any
 * exception as a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services
{
    // Outcome of normalizing and reconciling DatabaseConnections.json against what the machine
    // actually has. `LogLines` is written as the exact text shown to the client.
    public sealed class ConnectionCleanupPlan
    {
        /// <summary>
        /// Holds the input model itself when planning exits early; otherwise it is a new model
        /// containing only the rebuilt server list.
        /// </summary>
        public required DatabaseConnectionsModel Result { get; init; }
        public bool HasChanges { get; init; }
        /// <summary>
        /// Counts the extra entries folded into a group, so three entries for one server add 2.
        /// </summary>
        public int MergedServerEntries { get; init; }
        public int PrunedDatabaseEntries { get; init; }
        public int RemovedServerNodes { get; init; }
        public IReadOnlyList<string> LogLines { get; init; } = Array.Empty<string>();
    }

    public static class ConnectionRegistryCleanupPlanner
    {
        // One identity per physical server, so "localhost", "LOCALHOST" and the real machine
        // name all resolve to a single DatabaseConnections server node.
        public static string NormalizeKey(string serverName, string machineName)
        {
            // Trimming applies to the whole name only, and only the first backslash splits host
            // from instance. For example, "localhost\SQLEXPRESS" on machine "pc1" gives host
            // "localhost" and instance "SQLEXPRESS", then hostKey "pc1", and finally the key
            // "PC1\SQLEXPRESS".
            var trimmed = serverName.Trim();
            string host = trimmed;
            string instance = string.Empty;
            int slash = trimmed.IndexOf('\\');
            if (slash >= 0)
            {
                host = trimmed.Substring(0, slash);
                instance = trimmed.Substring(slash + 1);
            }

            // Only these literal aliases and the machine name collapse to the machine; any other
            // IP address or alias stays a separate key.
            string hostKey = host.Equals(".", StringComparison.OrdinalIgnoreCase)
                || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || host.Equals(machineName, StringComparison.OrdinalIgnoreCase)
                    ? machineName
                    : host;

            return (instance.Length == 0 ? hostKey : hostKey + "\\" + instance).ToUpperInvariant();
        }

        // `liveDatabasesByServerKey` maps a normalized server key to the databases on the
        // server when the server answered and to null when it did not — an unreachable server
        // must leave its entries untouched.
        public static ConnectionCleanupPlan Plan(
            DatabaseConnectionsModel model,
            string machineName,
            IReadOnlyDictionary<string, IReadOnlySet<string>?> liveDatabasesByServerKey)
        {
            // Returning the same instance with HasChanges false means the caller never saves or
            // backs up.
            if (model.IsDefaultPlaceholder || model.SqlServers.Count == 0)
            {
                return new ConnectionCleanupPlan { Result = model, HasChanges = false };
            }

            var log = new List<string>();
            var mergedServers = new List<SqlServer>();
            bool changed = false;
            int merged = 0, pruned = 0, removedNodes = 0;

            foreach (var group in model.SqlServers
                         .GroupBy(s => NormalizeKey(s.ServerName, machineName), StringComparer.OrdinalIgnoreCase))
            {
                var members = group.ToList();
                // All members share this key, so they are collapsed under the name chosen here.
                string canonicalName = CanonicalName(members, machineName, group.Key);

                if (members.Count > 1)
                {
                    merged += members.Count - 1;
                    changed = true;
                    log.Add($"Merged duplicate server entries {string.Join(", ", members.Select(m => $"'{m.ServerName}'"))} into '{canonicalName}'");
                }
                else if (!members[0].ServerName.Equals(canonicalName, StringComparison.Ordinal))
                {
                    // A lone entry such as "localhost" becomes "."; this counts as a change but is
                    // not reflected in any counter.
                    changed = true;
                    log.Add($"Renamed server entry '{members[0].ServerName}' to canonical local form '{canonicalName}'");
                }

                var mergedDatabases = new List<SqlServerDatabase>();
                foreach (var dbGroup in members
                             .SelectMany(m => m.SqlServerDatabases)
                             .GroupBy(d => d.DatabaseName, StringComparer.OrdinalIgnoreCase))
                {
                    var rows = dbGroup.ToList();
                    // Keeps the first active row, or else the row most recently connected; the
                    // other rows are discarded. Removing duplicate rows sets changed but is not
                    // counted in MergedServerEntries or PrunedDatabaseEntries.
                    var keeper = rows.FirstOrDefault(r => r.Active) ?? rows.OrderByDescending(r => r.LastConnected).First();
                    if (rows.Count > 1)
                    {
                        changed = true;
                    }
                    mergedDatabases.Add(keeper);
                }

                // A key missing from the dictionary also yields null and takes the "did not
                // respond" branch.
                liveDatabasesByServerKey.TryGetValue(group.Key, out var live);
                if (live != null)
                {
                    // ToList snapshots the candidates so removing from mergedDatabases does not
                    // disturb the enumeration; active rows are never removed.
                    foreach (var dead in mergedDatabases.Where(d => !d.Active && !live.Contains(d.DatabaseName)).ToList())
                    {
                        mergedDatabases.Remove(dead);
                        pruned++;
                        changed = true;
                        log.Add($"Removed '{dead.DatabaseName}' from '{canonicalName}' — database no longer exists on the server");
                    }

                    // Only the first missing active row is logged, and logging it does not mark
                    // the plan as changed.
                    var keptActive = mergedDatabases.FirstOrDefault(d => d.Active && !live.Contains(d.DatabaseName));
                    if (keptActive != null)
                    {
                        log.Add($"Kept ACTIVE entry '{keptActive.DatabaseName}' on '{canonicalName}' even though it was not found — the active connection is never pruned");
                    }
                }
                else
                {
                    log.Add($"'{canonicalName}' did not respond — its entries were left untouched");
                }

                // A server that had no databases at all is removed here too, even when it did not
                // respond.
                if (mergedDatabases.Count == 0)
                {
                    removedNodes++;
                    changed = true;
                    log.Add($"Removed empty server entry '{canonicalName}'");
                    continue;
                }

                mergedServers.Add(new SqlServer
                {
                    ServerName = canonicalName,
                    FriendlyName = members.Select(m => m.FriendlyName).FirstOrDefault(f => !string.IsNullOrWhiteSpace(f)) ?? string.Empty,
                    SqlServerDatabases = mergedDatabases,
                    LastConnected = members.Max(m => m.LastConnected)
                });
            }

            // The new model sets only SqlServers, so any other property keeps its default.
            return new ConnectionCleanupPlan
            {
                Result = new DatabaseConnectionsModel { SqlServers = mergedServers },
                HasChanges = changed,
                MergedServerEntries = merged,
                PrunedDatabaseEntries = pruned,
                RemovedServerNodes = removedNodes,
                LogLines = log
            };
        }

        private static string CanonicalName(List<SqlServer> members, string machineName, string normalizedKey)
        {
            // An existing "." or ".\instance" spelling wins as written; "(local)" and "localhost"
            // are not matched here.
            var local = members.FirstOrDefault(m => m.ServerName == "." || m.ServerName.StartsWith(".\\", StringComparison.Ordinal));
            if (local != null)
            {
                return local.ServerName;
            }

            bool isLocalMachine = normalizedKey.Equals(machineName, StringComparison.OrdinalIgnoreCase)
                || normalizedKey.StartsWith(machineName + "\\", StringComparison.OrdinalIgnoreCase);
            if (!isLocalMachine)
            {
                // Remote servers keep the first member's spelling exactly.
                return members[0].ServerName;
            }

            string name = members[0].ServerName;
            int slash = name.IndexOf('\\');
            // Rewrites a local name to dot form; for example, "PC1\SQLEXPRESS" becomes
            // ".\SQLEXPRESS" and a bare "PC1" becomes ".".
            return slash >= 0 ? ".\\" + name.Substring(slash + 1) : ".";
        }
    }

    public sealed class ConnectionRegistryCleanupService : IConnectionRegistryCleanupService
    {
        private readonly IDatabaseConnectionService _databaseConnectionService;
        private readonly ILogger<ConnectionRegistryCleanupService>? _logger;

        public ConnectionRegistryCleanupService(
            IDatabaseConnectionService databaseConnectionService,
            ILogger<ConnectionRegistryCleanupService>? logger = null)
        {
            _databaseConnectionService = databaseConnectionService;
            _logger = logger;
        }

        public async Task CleanupAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The stamp is written inside this check, before any loading, so a run that later
                // fails or finds nothing still waits out the full period.
                if (!ShouldRunNow())
                {
                    _logger?.LogDebug("Connection registry cleanup: skipped (ran within the last 7 days)");
                    return;
                }

                var model = await _databaseConnectionService.LoadAsync();
                if (model == null || model.SqlServers.Count == 0 || model.IsDefaultPlaceholder)
                {
                    return;
                }

                string machineName = Environment.MachineName;
                // Case-insensitive keys match the planner's grouping, so its TryGetValue finds
                // every probed server.
                var liveByKey = new Dictionary<string, IReadOnlySet<string>?>(StringComparer.OrdinalIgnoreCase);
                foreach (var server in model.SqlServers)
                {
                    string key = ConnectionRegistryCleanupPlanner.NormalizeKey(server.ServerName, machineName);
                    // Each normalized server is probed once, using the first spelling met. For
                    // example, "." and "localhost" share a single connection attempt. Probes run
                    // one after another, each with its own connect timeout.
                    if (!liveByKey.ContainsKey(key))
                    {
                        liveByKey[key] = await TryGetLiveDatabasesAsync(server.ServerName, cancellationToken);
                    }
                }

                var plan = ConnectionRegistryCleanupPlanner.Plan(model, machineName, liveByKey);
                if (!plan.HasChanges)
                {
                    _logger?.LogDebug("Connection registry cleanup: nothing to do");
                    return;
                }

                // The backup comes before the save; a failed backup is swallowed and the save
                // still proceeds.
                BackupRegistryFile();
                _databaseConnectionService.Save(plan.Result);

                // Detail lines are written only after a successful save.
                foreach (var line in plan.LogLines)
                {
                    _logger?.LogInformation("Connection registry cleanup: {Line}", line);
                }

                _logger?.LogInformation(
                    "Connection registry cleanup finished: {Merged} duplicate server entries merged, {Pruned} stale database entries removed, {Servers} empty server entries removed",
                    plan.MergedServerEntries, plan.PrunedDatabaseEntries, plan.RemovedServerNodes);
            }
            catch (Exception ex)
            {
                // This catch covers load, probing, planning, backup and save, so nothing from
                // cleanup propagates to the caller.
                _logger?.LogWarning(ex, "Connection registry cleanup failed; DatabaseConnections.json left unchanged");
            }
        }

        // Returns null when the server cannot be reached, so its entries stay as they are.
        private async Task<IReadOnlySet<string>?> TryGetLiveDatabasesAsync(string serverName, CancellationToken cancellationToken)
        {
            try
            {
                // Connects to master with integrated Windows authentication and a 3-second connect
                // timeout; TrustServerCertificate accepts the server certificate without chain
                // validation.
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = serverName,
                    InitialCatalog = "master",
                    IntegratedSecurity = true,
                    ConnectTimeout = 3,
                    TrustServerCertificate = true
                };

                using (var connection = new SqlConnection(builder.ConnectionString))
                {
                    await connection.OpenAsync(cancellationToken);
                    using (var command = new SqlCommand("SELECT name FROM sys.databases", connection))
                    {
                        // The case-insensitive set lets registry names match the server's names
                        // regardless of case.
                        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                        {
                            while (await reader.ReadAsync(cancellationToken))
                            {
                                names.Add(reader.GetString(0));
                            }
                            return names;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Connection registry cleanup: {Server} unreachable — entries left untouched", serverName);
                // Every exception, including failed login or timeout, maps to null, which the
                // planner treats as "leave untouched".
                return null;
            }
        }

        // Runs at most once every 7 days; the stamp file next to the registry records the last run.
        private bool ShouldRunNow()
        {
            try
            {
                string stampPath = _databaseConnectionService.SettingsFilePath + ".cleanup.stamp";
                // Age is measured from the file's last write time; the timestamp text written into
                // the file is never read back.
                if (File.Exists(stampPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stampPath) < TimeSpan.FromDays(7))
                {
                    return false;
                }
                File.WriteAllText(stampPath, DateTime.UtcNow.ToString("O"));
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Connection registry cleanup: stamp check failed — running anyway");
                // If the stamp cannot be read or written, cleanup runs on every call.
                return true;
            }
        }

        private void BackupRegistryFile()
        {
            try
            {
                string path = _databaseConnectionService.SettingsFilePath;
                if (File.Exists(path))
                {
                    // Overwriting means only the copy taken before the latest changing run is
                    // kept.
                    File.Copy(path, path + ".cleanup.bak", true);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Could not write DatabaseConnections.json.cleanup.bak");
            }
        }
    }
}
