using AlveTro.Common.Constants;
using AlveTro.Common.Models;
using AlveTro.Services.StartupServices.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Dapper;
using System.Data;

namespace AlveTro.Services.SqlServerServices
{
    /// <summary>
    /// Methods to discover AlveTro databases available on a SQL Server instance by checking for the AlveTro application's footprint of tables.
    /// </summary>
    public class AlveTroDatabaseDiscoveryService : IAlveTroDatabaseDiscoveryService
    {
        private readonly ILogger<AlveTroDatabaseDiscoveryService> logger;

        /// <summary>
        /// The core AlveTro tables used to recognize a AlveTro database,
        /// taken from <see cref="AlveTroDatabaseSignature.CoreTables"/>.
        /// </summary>
        private static readonly IReadOnlyList<string> requiredTables = AlveTroDatabaseSignature.CoreTables;

        public AlveTroDatabaseDiscoveryService(
            ILogger<AlveTroDatabaseDiscoveryService> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Queries the specified SQL Server instance to discover AlveTro databases 
        /// </summary>
        public async Task<List<string>> GetAlveTroDatabasesAsync(
            SqlServerSettings sqlServerInstance,
            int version = 1,
            Action<ProgressUpdate>? progress = null)
        {
            var databases = new List<string>();
            double stepProgress = 0;

            try
            {
                logger.LogInformation($"Starting database discovery on {sqlServerInstance.FullName}...");
                progress?.Invoke(new ProgressUpdate(stepProgress, $"Connecting to {sqlServerInstance.FullName}...", 0));

                // Get user databases (excludes system databases)
                var dbNames = await GetUserDatabasesAsync(sqlServerInstance);

                // An empty list here can also mean every user database was offline or
                // inaccessible, not only that none exist.
                if (!dbNames.Any())
                {
                    logger.LogWarning($"No user databases found on {sqlServerInstance.FullName}");
                    progress?.Invoke(new ProgressUpdate(100, "No user databases found.", 0));
                    return databases;
                }

                stepProgress = 10;
                progress?.Invoke(new ProgressUpdate(stepProgress, $"Found {dbNames.Count} database(s) to check.", 500));

                // Process each database
                double progressPerDb = 90.0 / dbNames.Count;
                foreach (var dbName in dbNames)
                {
                    logger.LogInformation($"Checking database [{dbName}]...");
                    progress?.Invoke(new ProgressUpdate(stepProgress, $"Checking database {dbName}...", 0));

                    try
                    {
                        bool isAlveTroDb = await CheckDatabaseForRequiredTablesAsync(sqlServerInstance, dbName);

                        if (isAlveTroDb)
                        {
                            databases.Add(dbName);
                            logger.LogInformation($"✓ Database [{dbName}] is a valid AlveTro database.");
                        }
                        else
                        {
                            logger.LogDebug($"✗ Database [{dbName}] does not contain all required tables.");
                        }
                    }
                    catch (SqlException ex)
                    {
                        logger.LogWarning(ex, $"Failed to check database [{dbName}]: {ex.Message}");
                        progress?.Invoke(new ProgressUpdate(stepProgress, $"Failed to check {dbName}: {ex.Message}", 0));
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Unexpected error checking database [{dbName}]: {ex.Message}");
                    }

                    // Progress advances even when the check failed, so the bar still reaches the
                    // end when some databases cannot be read.
                    stepProgress += progressPerDb;
                    progress?.Invoke(new ProgressUpdate(stepProgress, $"Checked database {dbName}.", 0));
                }

                progress?.Invoke(new ProgressUpdate(100, $"Discovery complete: {databases.Count} AlveTro database(s) found.", 0));

                if (databases.Any())
                {
                    logger.LogInformation($"✓ Found {databases.Count} AlveTro database(s): {string.Join(", ", databases)}");
                }
                else
                {
                    logger.LogWarning($"No AlveTro databases found on {sqlServerInstance.FullName}. Checked {dbNames.Count} database(s).");
                }

                return databases;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error during database discovery on {sqlServerInstance.FullName}: {ex.Message}");
                // Progress is reported at the last reached value, not 100, so a listener can tell
                // a failed scan from a completed one.
                progress?.Invoke(new ProgressUpdate(stepProgress, $"Error: {ex.Message}", 0));
                return databases;
            }
        }

        /// <summary>
        /// Gets a list of user databases (non-system databases) from the SQL Server instance.
        /// Excludes system databases: master, tempdb, model, msdb
        /// </summary>
        private async Task<List<string>> GetUserDatabasesAsync(SqlServerSettings sqlServerInstance)
        {
            string connectionString = GetMasterConnectionStringForInstance(sqlServerInstance);

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            string query = @"
            SELECT name 
            FROM sys.databases 
            WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')
            AND state = 0  -- Only online databases
            AND HAS_DBACCESS(name) = 1  -- Only databases we have access to
            ORDER BY name";

            // Rows come back sorted by name, so databases are checked and reported in alphabetical
            // order.
            var databases = await connection.QueryAsync<string>(query);

            logger.LogInformation($"Found {databases.Count()} accessible user database(s) on {sqlServerInstance.FullName}");
            return databases.ToList();
        }

        /// <summary>
        /// Checks whether a database contains the AlveTro application's footprint.
        ///
        /// The check enumerates which of the required tables exist in the target database
        /// with a single query against sys.objects (user tables in the 'dbo' schema).
        ///
        /// Whether the present tables make a AlveTro database is decided by the
        /// shared <see cref="AlveTroDatabaseSignature.IsAlveTroDatabase"/> rule.
        /// </summary>
        /// <param name="sqlServerInstance">The SQL Server instance containing the database.</param>
        /// <param name="databaseName">The name of the database to check.</param>
        /// <returns>True if the database contains the AlveTro application's footprint, false otherwise.</returns>
        private async Task<bool> CheckDatabaseForRequiredTablesAsync(SqlServerSettings sqlServerInstance, string databaseName)
        {
            string connectionString = GetDatabaseConnectionStringForInstance(sqlServerInstance, databaseName);

            using var connection = new SqlConnection(connectionString);
            try
            {
                await connection.OpenAsync();

                // One round trip: which of the required tables exist in this database? sys.objects
                // ('dbo' schema) is compared to every required name at once, so a
                // missing table can never surface as an exception or error log.
                string quotedTables = string.Join(",", requiredTables.Select(t => $"'{t.Replace("'", "''")}'"));
                // Each required name is quoted and has embedded single quotes doubled, so the IN
                // list stays a valid literal list whatever the names contain. Only user tables
                // (type 'U') in the dbo schema count; a view or a table of the same name in
                // another schema does not.
                string presenceQuery = $@"
                SELECT o.[name]
                FROM sys.objects o
                INNER JOIN sys.schemas s ON o.schema_id = s.schema_id
                WHERE o.[name] IN ({quotedTables})
                AND o.[type] = 'U'
                AND s.[name] = 'dbo'";

                var presentTables = (await connection.QueryAsync<string>(presenceQuery)).ToList();

                // The presence query returns only the required names that exist, so presentTables
                // is a subset of requiredTables; the match rule decides how many are enough.
                bool isMatch = AlveTroDatabaseSignature.IsAlveTroDatabase(presentTables);

                if (!isMatch)
                {
                    // The "need 4" in this message is fixed text and does not follow the rule in
                    // IsAlveTroDatabase if that threshold changes.
                    logger.LogDebug($"Database [{databaseName}] has only {presentTables.Count} of {requiredTables.Count} " +
                                    $"core AlveTro tables (need {4}); not a AlveTro database.");
                }
                else
                {
                    logger.LogDebug($"Database [{databaseName}] matched the AlveTro fingerprint " +
                                    $"({presentTables.Count} core tables): {string.Join(", ", presentTables)}");
                }

                return isMatch;
            }
            catch (SqlException ex) when (ex.Number == 4060) // Cannot open database
            {
                logger.LogWarning($"Cannot open database [{databaseName}]: {ex.Message}");
                return false;
            }
            catch (SqlException ex) when (ex.Number == 229) // Permission denied
            {
                logger.LogWarning($"Permission denied on database [{databaseName}]: {ex.Message}");
                return false;
            }
            catch (SqlException ex)
            {
                logger.LogWarning(ex, $"SQL error checking database [{databaseName}] (Error {ex.Number}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Helper to build a master connection string based on the SQL Server instance's settings.
        /// </summary>
        private string GetMasterConnectionStringForInstance(SqlServerSettings sqlServerInstance)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = sqlServerInstance.FullName,
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                ConnectTimeout = 5,
                InitialCatalog = "master"
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Helper to build a database-specific connection string.
        /// </summary>
        private string GetDatabaseConnectionStringForInstance(SqlServerSettings sqlServerInstance, string databaseName)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = sqlServerInstance.FullName,
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                ConnectTimeout = 5,
                InitialCatalog = databaseName
            };
            return builder.ConnectionString;
        }
    }
}
