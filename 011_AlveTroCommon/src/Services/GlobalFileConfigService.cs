/*
 * Stores and reads configuration rows in the GlobalFileConfig table, where each row is addressed
 * by Section, Name and Key and holds a string Value, using Dapper over a new SqlConnection per
 * call. Reads go through ExecuteReadOnly or its async twin, which take no lock. Every insert,
 * update and delete of GlobalFileConfig goes through ExecuteWithLock, which holds one shared
 * central semaphore key. Read results can be kept in _jsonCache under 'section|name|key|type'
 * strings with an expiry, and writes remove matching prefixes; options live under section and name
 * 'NONE' with a second in-memory dictionary. Most failures become the caller's default instead of
 * being thrown.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Dapper;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services
{
    /// <summary>
    /// Cache entries are removed only by writes made through this instance or by its Clear and
    /// Reset methods. Rows changed any other way stay as cached until the entry expires.
    /// </summary>
    public class GlobalFileConfigService : IGlobalFileConfigService
    {
        private readonly IConnectionStringProvider connectionStringProvider;
        private readonly Microsoft.Extensions.Logging.ILogger<GlobalFileConfigService> logger;
        /// <summary>
        /// Option values by option name for GetOptionValueAsync. An entry is either the raw string
        /// written by SetOptionValueAsync or the typed value read back from the database, so
        /// readers convert on the way out. It has no expiry and is emptied only by
        /// ResetCachedProperties; DeleteOption and DeleteOptionAsync remove single names.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> OptionValuesDictionary = new();
        /// <summary>
        /// Read cache for the methods that take cacheSeconds, keyed by strings from BuildCacheKey,
        /// BuildListCacheKey or GetNameListForSection. Section and name come first in each key, so
        /// prefix matching in the Clear methods and DeleteSection can find all entries of a name or
        /// section.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedJsonItem> _jsonCache = new();

        // Central semaphore repository for GlobalFileConfig operations
        // Lock key format: "GlobalFileConfig_Operations" - applies to all GlobalFileConfig access
        private readonly CentralSemaphoreRepository semaphoreRepository;
        /// <summary>
        /// One key is shared by every write, so all GlobalFileConfig writes made through the
        /// repository wait on one another whatever their section.
        /// </summary>
        private const string GlobalFileConfigLockKey = "GlobalFileConfig_Operations";

        // SQL constants to reduce string allocations
        private const string sql_All = "SELECT * FROM GlobalFileConfig;";
        /// <summary>
        /// These are reused by the list readers and the typed and JSON readers. Key is bracketed
        /// because KEY is a reserved word in T-SQL.
        /// </summary>
        private const string sql_Section = "SELECT * FROM GlobalFileConfig WHERE Section=@section;";
        private const string sql_SectionName = "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name;";
        private const string sql_SectionNameKey = "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key] = @key;";

        /// <summary>
        /// Null means not loaded yet. The ActiveStrategyName getter fills it from
        /// ApplicationSettings, and ResetCachedProperties or assigning null puts it back to null.
        /// </summary>
        private string? _activeStrategyName;

        /// <summary>
        /// Only stores the dependencies; no connection is opened here. The connection string is
        /// read from the provider on each call, so a later change in what the provider returns
        /// applies to later calls.
        /// </summary>
        public GlobalFileConfigService(
            Microsoft.Extensions.Logging.ILogger<GlobalFileConfigService> logger,
            IConnectionStringProvider connectionStringProvider,
            CentralSemaphoreRepository semaphoreRepository)
        {
            this.logger = logger;
            this.connectionStringProvider = connectionStringProvider;
            this.semaphoreRepository = semaphoreRepository;
        }

        /// <summary>
        /// Convert string value to target type
        /// </summary>
        private T? ConvertValue<T>(string value)
        {
            // Strings skip conversion because the value already has the requested type. Other
            // types go through Convert.ChangeType, which parses with the current culture and
            // throws when the text does not fit; GetKeyValueList catches that and falls back to
            // its default.
            if (typeof(T) == typeof(string))
            {
                // The cast goes through object because C# does not allow a direct cast from string
                // to an unconstrained T.
                return (T)(object)value;
            }

            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Read a value from the ApplicationSettings table.
        /// </summary>
        private string GetAppSettingValue(string key, string defaultValue)
        {
            // Uses its own connection and takes no semaphore. A missing row, a NULL or empty Value
            // and any exception all give defaultValue, and errors are not logged, so a database
            // failure looks the same as an unset setting.
            try
            {
                using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
                conn.Open();
                var value = Dapper.SqlMapper.QueryFirstOrDefault<string>(
                    conn,
                    "SELECT [Value] FROM [dbo].[ApplicationSettings] WHERE [Setting] = @Key",
                    new { Key = key });
                return string.IsNullOrEmpty(value) ? defaultValue : value;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Upsert a value into the ApplicationSettings table.
        /// </summary>
        private void SetAppSettingValue(string key, string value)
        {
            try
            {
                using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
                conn.Open();
                // MERGE makes the write a single upsert. An existing Setting row gets a new Value
                // and LastUpdate; a new row is inserted with ValueType 'string' and both dates set
                // from the server's GETDATE().
                var sql = @"MERGE [dbo].[ApplicationSettings] AS target
USING (SELECT @Key AS [Setting]) AS source
ON target.[Setting] = source.[Setting]
WHEN MATCHED THEN
    UPDATE SET [Value] = @Value, [LastUpdate] = GETDATE()
WHEN NOT MATCHED THEN
    INSERT ([Setting], [Value], [ValueType], [CreateDate], [LastUpdate])
    VALUES (@Key, @Value, 'string', GETDATE(), GETDATE());";
                // A null value is stored as an empty string, which GetAppSettingValue later reads
                // back as its default.
                conn.Execute(sql, new { Key = key, Value = value ?? string.Empty });
            }
            catch (Exception ex)
            {
                // Failures are logged and dropped. Callers such as the ActiveStrategyName setter
                // therefore keep their in-memory value even when nothing was saved.
                logger.LogWarning(ex, "Failed to write ApplicationSetting {Key}", key);
            }
        }

        /// <summary>
        /// Get distinct option names from GlobalFileConfig for section STRATEGIES, excluding DEFAULT.
        /// </summary>
        private List<string> GetDistinctStrategyNamesFromGlobalFileConfig()
        {
            try
            {
                using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
                conn.Open();
                // Only STRATEGIES rows count, and DISTINCT collapses the many keys under one name
                // into one entry. Rows named DEFAULT are excluded, so a table holding only the
                // DEFAULT rows written by ActiveStrategyName still gives an empty list.
                var sql = @"SELECT DISTINCT [Name] FROM [dbo].[GlobalFileConfig] WHERE [Section] = 'STRATEGIES' AND [Name] <> 'DEFAULT'";
                var values = conn.Query<string>(sql);
                return values.ToList();
            }
            catch
            {
                // Any error yields an empty list, which sends ActiveStrategyName down its DEFAULT
                // path.
                return new List<string>();
            }
        }

        /// <summary>
        /// Determine if an option should run based on last run time and interval
        /// </summary>
        private static void NeedsToRun(
            Enums.TimedOptionIncrement optionRunInterval,
            double value,
            TimeSpan ago,
            out bool update,
            out string interval)
        {
            // Starts as not due with an empty label, so a TimedOptionIncrement value that the
            // switch does not handle never triggers a run.
            update = false;
            interval = string.Empty;

            // Each case compares the elapsed time, in the chosen unit, with value and formats that
            // time to one decimal for the log. Hours with value 6 and ago of 7h30m gives
            // TotalHours 7.5, update true and '(7.5 hours ago)'. Days with value 1 and ago of 20
            // hours gives about 0.83 days, update false and '(0.8 days ago)'.
            switch (optionRunInterval)
            {
                case Enums.TimedOptionIncrement.Hours:
                    update = ago.TotalHours >= value;
                    interval = $"({Math.Round(ago.TotalHours, 1)} hours ago)";
                    break;
                case Enums.TimedOptionIncrement.Days:
                    interval = $"({Math.Round(ago.TotalDays, 1)} days ago)"; ;
                    update = ago.TotalDays >= value;
                    break;
                case Enums.TimedOptionIncrement.Minutes:
                    interval = $"({Math.Round(ago.TotalMinutes, 1)} minutes ago)"; ;
                    update = ago.TotalMinutes >= value;
                    break;
                case Enums.TimedOptionIncrement.Milliseconds:
                    interval = $"({Math.Round(ago.TotalMilliseconds, 1)} ms ago)"; ;
                    update = ago.TotalMilliseconds >= value;
                    break;
                // Weeks, months and years are derived from TotalDays with fixed lengths of 7, 30
                // and 365 days, not calendar months or leap years. For example, 45 days counts as
                // 1.5 months, so a Months value of 1.5 is due exactly then.
                case Enums.TimedOptionIncrement.Weeks:
                    interval = $"({Math.Round(ago.TotalDays / 7, 1)} weeks ago)"; ;
                    update = ago.TotalDays / 7 >= value;
                    break;
                case Enums.TimedOptionIncrement.Months:
                    interval = $"({Math.Round(ago.TotalDays / 30, 1)} months ago)"; ;
                    update = ago.TotalDays / 30 >= value;
                    break;
                case Enums.TimedOptionIncrement.Years:
                    interval = $"({Math.Round(ago.TotalDays / 365, 1)} years ago)"; ;
                    update = ago.TotalDays / 365 >= value;
                    break;
            }
        }

        /// <summary>
        /// Execute a database operation with semaphore lock for GlobalFileConfig
        /// </summary>
        private T ExecuteWithLock<T>(
            Func<Microsoft.Data.SqlClient.SqlConnection, T> operation,
            T defaultValue,
            [CallerMemberName] string callerName = "",
            [CallerLineNumber] int callerLine = 0)
        {
            // With no connection string the default comes back at once, without logging and
            // without touching the semaphore.
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString))
            {
                return defaultValue;
            }

            // The connection is opened before waiting for the semaphore. A failed open therefore
            // returns the default without ever holding the lock, and the lock is not held while
            // the connection is being set up.
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
            try { conn.Open(); }
            catch (Exception ex) { logger.LogError(ex, "Failed to open SQL connection for {Caller}", callerName); return defaultValue; }

            // CallerMemberName and CallerLineNumber are filled with the public method that called
            // this helper, such as DeleteKey, and the line of that call. Both are passed to the
            // repository and used in the log messages.
            var lockResult = semaphoreRepository.TryWait(GlobalFileConfigLockKey, SqlOperationType.Minimum, callerName, null, callerLine);
            try
            {
                // When Acquired is false the operation is skipped entirely and only a warning is
                // logged. Callers that return bool report false; void callers give no sign that
                // the write did not happen.
                if (!lockResult.Acquired)
                {
                    logger.LogWarning("Timeout acquiring GlobalFileConfig lock for {Caller}:{Line}", callerName, callerLine);
                    return defaultValue;
                }
                // Errors inside the operation, from SQL or from cache clearing, are logged and
                // become the default. The finally still releases the lock, and the connection is
                // disposed after it when the method's scope ends.
                try { return operation(conn); }
                catch (Exception ex) { logger.LogError(ex, "Error in {Caller}", callerName); return defaultValue; }
            }
            finally { lockResult?.Dispose(); }
        }

        /// <summary>
        /// Same sequence as ExecuteWithLock, but the open, the semaphore wait and the operation are
        /// awaited. The lock result is still disposed in finally when the awaited operation throws.
        /// </summary>
        private async Task<T> ExecuteWithLockAsync<T>(
            Func<Microsoft.Data.SqlClient.SqlConnection, Task<T>> operation,
            T defaultValue,
            [CallerMemberName] string callerName = "",
            [CallerLineNumber] int callerLine = 0)
        {
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString))
            {
                return defaultValue;
            }

            using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
            try { await conn.OpenAsync(); }
            catch (Exception ex) { logger.LogError(ex, "Failed to open SQL connection for {Caller}", callerName); return defaultValue; }

            var lockResult = await semaphoreRepository.TryWaitAsync(GlobalFileConfigLockKey, SqlOperationType.Minimum, callerName, null, callerLine);
            try
            {
                if (!lockResult.Acquired)
                {
                    logger.LogWarning("Timeout acquiring GlobalFileConfig lock for {Caller}:{Line}", callerName, callerLine);
                    return defaultValue;
                }
                try { return await operation(conn); }
                catch (Exception ex) { logger.LogError(ex, "Error in {Caller}", callerName); return defaultValue; }
            }
            finally { lockResult?.Dispose(); }
        }

        /// <summary>
        /// Read path with the same connection and error handling as ExecuteWithLock but no
        /// semaphore. Reads never wait behind writers and can run while a write holds the lock.
        /// </summary>
        private T ExecuteReadOnly<T>(
            Func<Microsoft.Data.SqlClient.SqlConnection, T> operation,
            T defaultValue,
            [CallerMemberName] string callerName = "",
            [CallerLineNumber] int callerLine = 0)
        {
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString)) return defaultValue;

            using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
            try { conn.Open(); } catch (Exception ex) { logger.LogError(ex, "Failed to open SQL connection for {Caller}", callerName); return defaultValue; }

            try { return operation(conn); }
            catch (Exception ex) { logger.LogError(ex, "Error in {Caller}", callerName); return defaultValue; }
        }

        /// <summary>
        /// Async form of ExecuteReadOnly; every async reader in this class goes through it,
        /// including the cached ones.
        /// </summary>
        private async Task<T> ExecuteReadOnlyAsync<T>(
            Func<Microsoft.Data.SqlClient.SqlConnection, Task<T>> operation,
            T defaultValue,
            [CallerMemberName] string callerName = "",
            [CallerLineNumber] int callerLine = 0)
        {
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString)) return defaultValue;

            using var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
            try { await conn.OpenAsync(); } catch (Exception ex) { logger.LogError(ex, "Failed to open SQL connection for {Caller}", callerName); return defaultValue; }

            try { return await operation(conn); }
            catch (Exception ex) { logger.LogError(ex, "Error in {Caller}", callerName); return defaultValue; }
        }

        /// <summary>
        /// Only Section, Name, Key and Value are taken from the model; any other property on it is
        /// ignored, and the result is whatever SetValue returns.
        /// </summary>
        public bool AddOrUpdate(Models.DapperModels.GlobalFileConfig g)
        {
            return this.SetValue(g.Section, g.Name, g.Key, g.Value);
        }

        public Task<bool> AddOrUpdateAsync(Models.DapperModels.GlobalFileConfig g)
        {
            return SetValueAsync(g.Section, g.Name, g.Key, g.Value);
        }

        /// <summary>
        /// Returns true only when at least one row was removed. A missing row, an empty connection
        /// string, a lock that was not acquired and a SQL error all give false.
        /// </summary>
        public bool DeleteKey(string section, string name, string key)
        {
            return ExecuteWithLock(conn =>
            {
                // The DELETE runs first, and this key's cache entries are cleared only if it did
                // not throw. List entries for the name use '*' in the key slot, so this per-key
                // clear does not remove them.
                var rows = Dapper.SqlMapper.Execute(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });
                // Clear related cache entries
                ClearJsonCache(section, name, key);
                return rows > 0;
            }, false);
        }

        /// <summary>
        /// Async twin of DeleteKey, with the same cases giving false.
        /// </summary>
        public Task<bool> DeleteKeyAsync(string section, string name, string key)
        {
            return ExecuteWithLockAsync(async conn =>
            {
                var rows = await Dapper.SqlMapper.ExecuteAsync(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });
                // Clear related cache entries
                ClearJsonCache(section, name, key);
                return rows > 0;
            }, false);
        }

        /// <summary>
        /// Removes every key under the name and clears all cache entries starting with
        /// 'section|name|', which covers both single-key and list entries. The section's cached
        /// name list is not touched, and a failure shows only in the log.
        /// </summary>
        public void DeleteName(string section, string name)
        {
            ExecuteWithLock(conn =>
            {
                Dapper.SqlMapper.Execute(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section=@section AND Name=@name",
                    new { section = section, name = name });
                // Clear related cache entries
                ClearJsonCache(section, name);
                return true;
            }, false);
        }

        /// <summary>
        /// The returned Task completes normally even when the delete failed, because the locked
        /// helper turns errors into false and that result is dropped.
        /// </summary>
        public Task DeleteNameAsync(string section, string name)
        {
            return ExecuteWithLockAsync(async conn =>
            {
                await Dapper.SqlMapper.ExecuteAsync(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section=@section AND Name=@name",
                    new { section = section, name = name });
                // Clear related cache entries
                ClearJsonCache(section, name);
                return true;
            }, false);
        }

        /// <summary>
        /// Options are keys under Section 'NONE' and Name 'NONE'. The in-memory option value is
        /// dropped even if the delete failed or found nothing, so the next GetOptionValue goes back
        /// to the database.
        /// </summary>
        public bool DeleteOption(string optionName)
        {
            var deleted = DeleteKey("NONE", "NONE", optionName);
            OptionValuesDictionary.TryRemove(optionName, out _);
            return deleted;
        }

        public async Task<bool> DeleteOptionAsync(string optionName)
        {
            var deleted = await DeleteKeyAsync("NONE", "NONE", optionName);
            OptionValuesDictionary.TryRemove(optionName, out _);
            return deleted;
        }

        /// <summary>
        /// Dapper expands the array into an IN list with one parameter per element, and an empty
        /// array matches no rows. Only the read cache is cleared per name here; values already in
        /// OptionValuesDictionary stay until DeleteOption or ResetCachedProperties removes them.
        /// </summary>
        public void DeleteOptions(string[] str)
        {
            ExecuteWithLock(conn =>
            {
                Dapper.SqlMapper.Execute(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section='NONE' AND Name='NONE' AND [Key] IN @Keys",
                    new { Keys = str });
                // Clear related cache entries
                foreach (var optionName in str)
                {
                    ClearJsonCache("NONE", "NONE", optionName);
                }
                return true;
            }, false);
        }

        public Task DeleteOptionsAsync(string[] str)
        {
            return ExecuteWithLockAsync(async conn =>
            {
                await Dapper.SqlMapper.ExecuteAsync(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section='NONE' AND Name='NONE' AND [Key] IN @Keys",
                    new { Keys = str });
                // Clear related cache entries
                foreach (var optionName in str)
                {
                    ClearJsonCache("NONE", "NONE", optionName);
                }
                return true;
            }, false);
        }

        /// <summary>
        /// Clears every cache entry whose key starts with 'section|'. That includes the section's
        /// name list under 'section|*|*|NameList' as well as all item and list entries of its
        /// names.
        /// </summary>
        public void DeleteSection(string section)
        {
            ExecuteWithLock(conn =>
            {
                Dapper.SqlMapper.Execute(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section=@section",
                    new { section = section });
                // Clear all cache entries for this section
                foreach (var key in _jsonCache.Keys.Where(k => k.StartsWith(section + "|")).ToList())
                {
                    _jsonCache.TryRemove(key, out _);
                }
                return true;
            }, false);
        }

        public Task DeleteSectionAsync(string section)
        {
            return ExecuteWithLockAsync(async conn =>
            {
                await Dapper.SqlMapper.ExecuteAsync(
                    conn,
                    "DELETE FROM GlobalFileConfig WHERE Section=@section",
                    new { section = section });
                // Clear all cache entries for this section
                foreach (var key in _jsonCache.Keys.Where(k => k.StartsWith(section + "|")).ToList())
                {
                    _jsonCache.TryRemove(key, out _);
                }
                return true;
            }, false);
        }

        /// <summary>
        /// Returns value for first entry in the GlobalFileConfig for given parameters
        /// </summary>
        public string GetFirstValue(string section, string name, string key, bool removeDuplicates, string defaultValue = "")
        {
            // Unlike GetValueWhere, this fetches all matching rows so duplicates can be counted
            // and logged, then returns the first row's Value. No rows, or any error, gives
            // defaultValue, and no cache is used.
            return ExecuteReadOnly(conn =>
            {
                var results = Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key }).ToList();

                if (results == null || results.Count == 0) return defaultValue;
                // Duplicates are only reported, not removed. Which row counts as first depends on
                // the order SQL Server returns them, as the query has no ORDER BY.
                if (results.Count > 1) logger.LogWarning("Duplicate GlobalFileConfig entries found for {Section}/{Name}/{Key}. Count: {Count}", section, name, key, results.Count);

                return results.First().Value;
            }, defaultValue);
        }

        /// <summary>
        /// Returns the first entry in the GlobalFileConfig for given parameters
        /// </summary>
        public Models.DapperModels.GlobalFileConfig? GetGlobalFileConfig(string section, string name, string key)
        {
            // Returns the whole row rather than just its Value, or null when no row matches or the
            // read fails; nothing is cached.
            return ExecuteReadOnly(conn =>
            {
                return Dapper.SqlMapper.QueryFirstOrDefault<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });
            }, null);
        }

        /// <summary>
        /// Returns the first entry in the GlobalFileConfig for given parameters
        /// </summary>
        public Task<Models.DapperModels.GlobalFileConfig?> GetGlobalFileConfigAsync(string section, string name, string key)
        {
            return ExecuteReadOnlyAsync(async conn =>
            {
                return await Dapper.SqlMapper.QueryFirstOrDefaultAsync<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });
            }, null);
        }

        /// <summary>
        /// Returns list of all configs in given namespace
        /// </summary>
        public List<Models.DapperModels.GlobalFileConfig> GetGlobalFileConfigList(string section = "", string name = "", string key = "")
        {
            // The filter is chosen by the rightmost non-empty argument: a key filters on all three
            // columns, else a name on section and name, else a section alone, else the whole table
            // is read. Empty arguments to its left are still matched literally, so ('', 'X', '')
            // queries Section='' AND Name='X' rather than every section.
            return ExecuteReadOnly(conn =>
            {
                // Use SQL constant based on provided parameters
                if (string.IsNullOrEmpty(key))
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        if (string.IsNullOrEmpty(section))
                        {
                            return Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(conn, sql_All).ToList();
                        }
                        return Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(
                            conn,
                            sql_Section,
                            new { section = section }).ToList();
                    }
                    return Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(
                        conn,
                        sql_SectionName,
                        new { section = section, name = name }).ToList();
                }
                return Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    sql_SectionNameKey,
                    new { section = section, name = name, key = key }).ToList();
            }, new List<Models.DapperModels.GlobalFileConfig>());
        }

        /// <summary>
        /// Returns list of all configs in given namespace
        /// </summary>
        public Task<List<Models.DapperModels.GlobalFileConfig>> GetGlobalFileConfigListAsync(string section = "", string name = "", string key = "")
        {
            // Picks its filter the same way as GetGlobalFileConfigList; the result is a new list
            // and is never cached.
            return ExecuteReadOnlyAsync(async conn =>
            {
                // Use SQL constant based on provided parameters
                if (string.IsNullOrEmpty(key))
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        if (string.IsNullOrEmpty(section))
                        {
                            return (await Dapper.SqlMapper.QueryAsync<Models.DapperModels.GlobalFileConfig>(conn, sql_All)).ToList();
                        }
                        return (await Dapper.SqlMapper.QueryAsync<Models.DapperModels.GlobalFileConfig>(
                            conn,
                            sql_Section,
                            new { section = section })).ToList();
                    }
                    return (await Dapper.SqlMapper.QueryAsync<Models.DapperModels.GlobalFileConfig>(
                        conn,
                        sql_SectionName,
                        new { section = section, name = name })).ToList();
                }
                return (await Dapper.SqlMapper.QueryAsync<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    sql_SectionNameKey,
                    new { section = section, name = name, key = key })).ToList();
            }, new List<Models.DapperModels.GlobalFileConfig>());
        }

        /// <summary>
        /// With error set on Obsolete, any call to this member fails to build; a call reached
        /// another way, such as by reflection, throws.
        /// </summary>
        [Obsolete("Use GetGlobalFileConfigItemPlusJson<T> instead", error: true)]
        public T? GetJsonItem<T>(string section, string name, string key, T defaultValue = default, int cacheSeconds = 0)
        {
            throw new NotImplementedException("Use GetGlobalFileConfigItemPlusJson<T> instead");
        }

        [Obsolete("Use GetGlobalFileConfigItemPlusJsonAsync<T> instead", error: true)]
        public async Task<T?> GetJsonItemAsync<T>(string section, string name, string key, T defaultValue = default, int cacheSeconds = 0)
        {
            throw new NotImplementedException("Use GetGlobalFileConfigItemPlusJsonAsync<T> instead");
        }

        [Obsolete("Use GetGlobalFileConfigItemListPlusJson<T> instead", error: true)]
        public List<T> GetJsonItemList<T>(string section, string name, int cacheSeconds = 0)
        {
            throw new NotImplementedException("Use GetGlobalFileConfigItemListPlusJson<T> instead");
        }

        [Obsolete("Use GetGlobalFileConfigItemListPlusJsonAsync<T> instead", error: true)]
        public async Task<List<T>> GetJsonItemListAsync<T>(string section, string name, int cacheSeconds = 0)
        {
            throw new NotImplementedException("Use GetGlobalFileConfigItemListPlusJsonAsync<T> instead");
        }

        /// <summary>
        /// Critical-path version of GetGlobalFileConfigItemListPlusJson: uses direct DB connection (no central semaphore)
        /// Use this from async thread pipeline where SemaphoreRepository may hang.
        /// </summary>
        public List<JsonItemResult<T>> GetGlobalFileConfigItemListPlusJsonCritical<T>(string section, string name, int cacheSeconds = 0)
        {
            // The key has '*' in the key slot and ends with the result type. The list form
            // therefore never collides with single-item entries for the same section and name, and
            // each T gets its own entry.
            var cacheKey = BuildListCacheKey(section, name, $"JsonItemResult<{typeof(T).FullName ?? typeof(T).Name}>");

            // The cache is read only when cacheSeconds is positive. A value of -1 stores a
            // never-expiring entry below but does not read one, so later calls must pass a
            // positive value to be served from it.
            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out List<JsonItemResult<T>>? cached))
            {
                return cached!;
            }

            // Direct connection without semaphore (avoids deadlocks in critical path)
            var result = ExecuteReadOnly(conn =>
            {
                var configs = new List<JsonItemResult<T>>();
                var gfcItems = Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(conn, sql_SectionName, new { section = section, name = name });

                foreach (var item in gfcItems)
                {
                    // Rows with a null or empty Value are skipped, so the result can hold fewer
                    // items than there are keys. A single row with malformed JSON throws, and
                    // ExecuteReadOnly then returns an empty list for the whole call.
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        var deserializedValue = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(item.Value);
                        configs.Add(new JsonItemResult<T>
                        {
                            Config = item,
                            Value = deserializedValue
                        });
                    }
                }

                return configs;
            }, new List<JsonItemResult<T>>());

            // The result is cached even when it is the empty fallback from a failed read. With a
            // positive cacheSeconds, an error keeps returning an empty list until the entry
            // expires.
            SetCachedValue(cacheKey, result, cacheSeconds);
            return result;
        }

        /// <summary>
        /// Returns a list of JsonItemResult containing both the GlobalFileConfig entries and deserialized values
        /// </summary>
        public List<JsonItemResult<T>> GetGlobalFileConfigItemListPlusJson<T>(string section, string name, int cacheSeconds = 0)
        {
            var cacheKey = BuildListCacheKey(section, name, $"JsonItemResult<{typeof(T).FullName ?? typeof(T).Name}>");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out List<JsonItemResult<T>>? cached))
            {
                return cached!;
            }

            // Each JsonItemResult pairs the raw row in Config with the Newtonsoft-deserialized
            // Value, so callers keep the stored Key and text alongside the typed object.
            var result = ExecuteReadOnly(conn =>
            {
                var configs = new List<JsonItemResult<T>>();
                var gfcItems = Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(conn, sql_SectionName, new { section = section, name = name });

                foreach (var item in gfcItems)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        var deserializedValue = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(item.Value);
                        configs.Add(new JsonItemResult<T>
                        {
                            Config = item,
                            Value = deserializedValue
                        });
                    }
                }

                return configs;
            }, new List<JsonItemResult<T>>());

            SetCachedValue(cacheKey, result, cacheSeconds);
            return result;
        }

        /// <summary>
        /// Returns a list of JsonItemResult containing both the GlobalFileConfig entries and deserialized values
        /// </summary>
        public async Task<List<JsonItemResult<T>>> GetGlobalFileConfigItemListPlusJsonAsync<T>(string section, string name, int cacheSeconds = 0)
        {
            var cacheKey = BuildListCacheKey(section, name, $"JsonItemResult<{typeof(T).FullName ?? typeof(T).Name}>");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out List<JsonItemResult<T>>? cached))
            {
                return cached!;
            }

            var result = await ExecuteReadOnlyAsync(async conn =>
            {
                var configs = new List<JsonItemResult<T>>();
                var gfcItems = await Dapper.SqlMapper.QueryAsync<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    sql_SectionName,
                    new { section = section, name = name });

                foreach (var item in gfcItems)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        var deserializedValue = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(item.Value);
                        configs.Add(new JsonItemResult<T>
                        {
                            Config = item,
                            Value = deserializedValue
                        });
                    }
                }

                return configs;
            }, new List<JsonItemResult<T>>());

            // As in the sync form, the empty fallback from a failed read is cached too.
            SetCachedValue(cacheKey, result, cacheSeconds);

            return result;
        }

        /// <summary>
        /// Returns a single JsonItemResult containing the GlobalFileConfig entry and deserialized value
        /// </summary>
        public JsonItemResult<T>? GetGlobalFileConfigItemPlusJson<T>(string section, string name, string key, int cacheSeconds = 0)
        {
            // The single-item key is 'section|name|key|JsonItemResult<type>'.
            // ClearJsonCache(section, name, key) removes it after SetValue or DeleteKey on that
            // key.
            var cacheKey = BuildCacheKey(section, name, key, $"JsonItemResult<{typeof(T).FullName ?? typeof(T).Name}>");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out JsonItemResult<T>? cached))
            {
                return cached;
            }

            var result = ExecuteReadOnly(conn =>
            {
                var gfc = Dapper.SqlMapper.QueryFirstOrDefault<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    sql_SectionNameKey,
                    new { section = section, name = name, key = key });

                // A missing row or an empty Value gives null. Stored text 'null' deserializes to a
                // null Value inside a non-null result, which is cached like any other result.
                if (gfc != null && !string.IsNullOrEmpty(gfc.Value))
                {
                    var deserializedValue = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(gfc.Value);
                    return new JsonItemResult<T>
                    {
                        Config = gfc,
                        Value = deserializedValue
                    };
                }

                return null;
            }, null);

            // Only a found item is cached, so a key that does not exist is looked up in the
            // database on every call.
            if (result != null)
            {
                SetCachedValue(cacheKey, result, cacheSeconds);
            }

            return result;
        }

        /// <summary>
        /// Returns a single JsonItemResult containing the GlobalFileConfig entry and deserialized value
        /// </summary>
        public async Task<JsonItemResult<T>?> GetGlobalFileConfigItemPlusJsonAsync<T>(string section, string name, string key, int cacheSeconds = 0)
        {
            var cacheKey = BuildCacheKey(section, name, key, $"JsonItemResult<{typeof(T).FullName ?? typeof(T).Name}>");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out JsonItemResult<T>? cached))
            {
                return cached;
            }

            // Same lookup as the sync form. An exception from the query or from deserializing is
            // logged by ExecuteReadOnlyAsync and gives null, which is not cached.
            JsonItemResult<T>? result = await ExecuteReadOnlyAsync(async conn =>
            {
                var gfc = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    sql_SectionNameKey,
                    new { section = section, name = name, key = key });

                if (gfc != null && !string.IsNullOrEmpty(gfc.Value))
                {
                    var deserializedValue = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(gfc.Value);
                    return new JsonItemResult<T>
                    {
                        Config = gfc,
                        Value = deserializedValue
                    };
                }

                return null;
            }, null);

            if (result != null)
            {
                SetCachedValue(cacheKey, result, cacheSeconds);
            }

            return result;
        }

        #region Cache Helper Methods

        /// <summary>
        /// Build cache key from parameters
        /// </summary>
        private string BuildCacheKey(string section, string name, string key, string typeName)
        {
            // Joins the parts with '|': ('NONE', 'NONE', 'LastRun', 'System.Int32') gives
            // 'NONE|NONE|LastRun|System.Int32'. The '|' after the key lets a clear for 'LastRun'
            // leave entries for 'LastRunX' alone.
            return $"{section}|{name}|{key}|{typeName}";
        }

        /// <summary>
        /// Build cache key for list operations
        /// </summary>
        private string BuildListCacheKey(string section, string name, string typeName)
        {
            // Puts '*' where the key goes, so list entries are removed by the section and
            // section/name clears but never by a clear for one key.
            return $"{section}|{name}|*|{typeName}";
        }

        /// <summary>
        /// Try to get value from cache
        /// </summary>
        private bool TryGetCachedValue<T>(string cacheKey, out T? value)
        {
            // An entry is a hit only if it has not expired and holds an object of type T. A live
            // entry of another type is a miss and stays in place for its own reader.
            value = default;
            if (_jsonCache.TryGetValue(cacheKey, out var cachedItem))
            {
                if (DateTime.UtcNow < cachedItem.ExpiresAt)
                {
                    if (cachedItem.Value is T typedValue)
                    {
                        value = typedValue;
                        return true;
                    }
                }
                else if (cachedItem.ExpiresAt != DateTime.MaxValue)
                {
                    // Expired entries are removed here, on the first read after they expire.
                    // Nothing removes them in the background, so an entry that is never read again
                    // stays in memory.
                    _jsonCache.TryRemove(cacheKey, out _);
                }
            }
            return false;
        }

        /// <summary>
        /// Set value in cache
        /// </summary>
        private void SetCachedValue<T>(string cacheKey, T value, int cacheSeconds)
        {
            // A cacheSeconds of 0 stores nothing and -1 stores an entry that never expires. A
            // positive value expires that many seconds after now in UTC, so 30 gives ExpiresAt =
            // UtcNow + 30 s. Any other negative value stores an entry that has already expired,
            // and the next read removes it.
            if (cacheSeconds != 0)
            {
                var cachedItem = new CachedJsonItem
                {
                    Value = value,
                    ExpiresAt = cacheSeconds == -1 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(cacheSeconds),
                    CacheKey = cacheKey
                };
                // The indexer replaces any older entry under the same key, so the latest stored
                // result wins.
                _jsonCache[cacheKey] = cachedItem;
            }
        }

        #endregion

        #region Cache Management Methods

        /// <summary>
        /// Clear all cached values. Useful after updates to GlobalFileConfig.
        /// </summary>
        public void ClearJsonCache()
        {
            // Empties only the read cache. OptionValuesDictionary and the active strategy name
            // stay as they are; ResetCachedProperties clears those as well.
            _jsonCache.Clear();
        }

        /// <summary>
        /// Reset in-memory cached properties so they will be reloaded from DB on next access.
        /// </summary>
        public void ResetCachedProperties()
        {
            // With the field null, the next read of ActiveStrategyName loads it from
            // ApplicationSettings again.
            _activeStrategyName = null;
            OptionValuesDictionary.Clear();
            _jsonCache.Clear();
        }

        /// <summary>
        /// Clear cached values for a specific section/name combination
        /// </summary>
        public void ClearJsonCache(string section, string name)
        {
            // Matches 'section|name|' as a prefix, which covers single-key entries, list entries
            // with '*' and every type name stored for that section and name.
            var keysToRemove = _jsonCache.Keys.Where(k => k.StartsWith($"{section}|{name}|")).ToList();
            foreach (var key in keysToRemove)
            {
                _jsonCache.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Clear cached values for a specific section/name/key combination
        /// </summary>
        public void ClearJsonCache(string section, string name, string key)
        {
            // Removes the entries for one key under every type it was read as, for example both
            // 'S|N|K|string' and 'S|N|K|System.Int32'.
            var keysToRemove = _jsonCache.Keys.Where(k => k.StartsWith($"{section}|{name}|{key}|")).ToList();
            foreach (var keyToRemove in keysToRemove)
            {
                _jsonCache.TryRemove(keyToRemove, out _);
            }
        }

        #endregion

        /// <summary>
        /// Return configs as list of Dictionary&lt;Option,Value&gt;
        /// </summary>
        /// <typeparam name="T">Value Type</typeparam>
        /// <param name="section">section name</param>
        /// <param name="name">name within section</param>
        /// <param name="defaultValue">default value</param>
        /// <returns></returns>
        public Dictionary<string, T?> GetKeyValueList<T>(string section, string name, T? defaultValue = default, int cacheSeconds = 0)
        {
            // Default DateTime to 2000-01-01
            if (EqualityComparer<T?>.Default.Equals(defaultValue, default) && typeof(T) == typeof(DateTime))
            {
                // For DateTime, default(T) is DateTime.MinValue. A caller who passes nothing, or
                // passes MinValue itself, therefore gets 2000-01-01 as the fallback for empty or
                // unconvertible values.
                defaultValue = (T)(object)new DateTime(2000, 1, 1);
            }

            // The 'KeyValueList<type>' suffix keeps these dictionaries apart from the JSON lists
            // cached for the same section and name.
            var cacheKey = BuildListCacheKey(section, name, $"KeyValueList<{typeof(T).FullName ?? typeof(T).Name}>");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out Dictionary<string, T>? cached))
            {
                return cached!;
            }

            var result = ExecuteReadOnly(conn =>
            {
                // Keys compare case-insensitively, so rows 'Max' and 'MAX' under one name collapse
                // into one entry, and the first row returned wins.
                var dict = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
                var configs = Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(conn, sql_SectionName, new { section = section, name = name });

                foreach (var item in configs)
                {
                    // Rows with a null or empty Key are left out of the dictionary.
                    if (string.IsNullOrEmpty(item.Key)) continue;

                    if (!dict.ContainsKey(item.Key))
                    {
                        // An empty Value takes the default when there is one. With a null default
                        // it goes to conversion instead: for string that stores the empty text,
                        // while other reference types throw and the key is left out. Value types
                        // are never null, so for T = int an empty Value maps to the given default,
                        // or 0 if none was passed.
                        if (string.IsNullOrEmpty(item.Value) && defaultValue != null)
                        {
                            dict[item.Key] = defaultValue;
                        }
                        else
                        {
                            try
                            {
                                dict[item.Key] = ConvertValue<T>(item.Value)!;
                            }
                            catch (Exception)
                            {
                                // A value that does not convert, such as 'abc' for int, gets the
                                // default; with a null default the key is left out.
                                if (defaultValue != null) dict[item.Key] = defaultValue;
                            }
                        }
                    }
                }

                return dict;
            }, new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase));

            // The dictionary is cached even when it is the empty fallback from a failed query.
            SetCachedValue(cacheKey, result, cacheSeconds);
            return result;
        }

        /// <summary>
        /// Return configs as list of Dictionary&lt;Option,Value&gt;
        /// </summary>
        /// <typeparam name="T">Value Type</typeparam>
        /// <param name="section">section name</param>
        /// <param name="name">name within section</param>
        /// <param name="defaultValue">default value</param>
        /// <returns></returns>
        public Task<Dictionary<string, T?>> GetKeyValueListAsync<T>(string section, string name, T? defaultValue = default, int cacheSeconds = 0)
        {
            // Default DateTime to 2000-01-01
            if (EqualityComparer<T?>.Default.Equals(defaultValue, default) && typeof(T) == typeof(DateTime))
            {
                defaultValue = (T)(object)new DateTime(2000, 1, 1);
            }

            var cacheKey = BuildListCacheKey(section, name, $"KeyValueList<{typeof(T).FullName ?? typeof(T).Name}>");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out Dictionary<string, T>? cached))
            {
                return Task.FromResult(cached!);
            }

            // Unlike GetKeyValueList, the cache write happens inside the read, so a failed query
            // returns an empty dictionary without caching it.
            return ExecuteReadOnlyAsync(async conn =>
            {
                var dict = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
                var configs = await Dapper.SqlMapper.QueryAsync<Models.DapperModels.GlobalFileConfig>(conn, sql_SectionName, new { section = section, name = name });

                foreach (var item in configs)
                {
                    if (string.IsNullOrEmpty(item.Key)) continue;

                    if (!dict.ContainsKey(item.Key))
                    {
                        if (string.IsNullOrEmpty(item.Value) && defaultValue != null)
                        {
                            dict[item.Key] = defaultValue;
                        }
                        else
                        {
                            try
                            {
                                dict[item.Key] = ConvertValue<T>(item.Value)!;
                            }
                            catch (Exception)
                            {
                                if (defaultValue != null) dict[item.Key] = defaultValue;
                            }
                        }
                    }
                }

                SetCachedValue(cacheKey, dict, cacheSeconds);
                return dict;
            }, new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Return config values as a list of key-value pairs. Lists are useful in cases where we need the option in the same order as when we inserted it
        /// </summary>
        /// <param name="section"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public List<KeyValuePair<string, string>> GetKeyValuePairList(string section, string name, int cacheSeconds = 0)
        {
            // Keeps every row, including duplicate and empty keys, with no conversion. Rows come
            // in the order SQL Server returns them, as the query has no ORDER BY.
            var cacheKey = BuildListCacheKey(section, name, "KeyValuePairList");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out List<KeyValuePair<string, string>>? cached))
            {
                return cached!;
            }

            var result = ExecuteReadOnly(conn =>
            {
                return Dapper.SqlMapper.Query<Models.DapperModels.GlobalFileConfig>(conn, sql_SectionName, new { section = section, name = name })
                    .Select(x => new KeyValuePair<string, string>(x.Key, x.Value))
                    .ToList();
            }, new List<KeyValuePair<string, string>>());

            SetCachedValue(cacheKey, result, cacheSeconds);
            return result;
        }

        /// <summary>
        /// Return config values as a list of key-value pairs. Lists are useful in cases where we need the option in the same order as when we inserted it
        /// </summary>
        /// <param name="section"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public Task<List<KeyValuePair<string, string>>> GetKeyValuePairListAsync(string section, string name, int cacheSeconds = 0)
        {
            var cacheKey = BuildListCacheKey(section, name, "KeyValuePairList");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out List<KeyValuePair<string, string>>? cached))
            {
                return Task.FromResult(cached!);
            }

            // The list is cached only when the query succeeds, because SetCachedValue runs inside
            // the read.
            return ExecuteReadOnlyAsync(async conn =>
            {
                var list = (await Dapper.SqlMapper.QueryAsync<Models.DapperModels.GlobalFileConfig>(conn, sql_SectionName, new { section = section, name = name }))
                    .Select(x => new KeyValuePair<string, string>(x.Key, x.Value))
                    .ToList();
                SetCachedValue(cacheKey, list, cacheSeconds);
                return list;
            }, new List<KeyValuePair<string, string>>());
        }

        /// <summary>
        /// Gets list of names for given section
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public List<string> GetNameListForSection(string section, int cacheSeconds = 0)
        {
            // This key is built here with '*' for both name and key, so only DeleteSection and the
            // parameterless ClearJsonCache remove it. Writes to a single name leave a cached name
            // list unchanged.
            var cacheKey = $"{section}|*|*|NameList";

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out List<string>? cached))
            {
                return cached!;
            }

            var result = ExecuteReadOnly(conn =>
            {
                // GROUP BY Name returns each name once, however many keys it has.
                return Dapper.SqlMapper.Query<string>(
                    conn,
                    "SELECT [Name] FROM GlobalFileConfig WHERE Section=@section GROUP BY [Name]",
                    new { section = section }).ToList();
            }, new List<string>());

            SetCachedValue(cacheKey, result, cacheSeconds);
            return result;
        }

        /// <summary>
        /// Gets list of names for given section
        /// </summary>
        /// <param name="section"></param>
        /// <returns></returns>
        public Task<List<string>> GetNameListForSectionAsync(string section, int cacheSeconds = 0)
        {
            var cacheKey = $"{section}|*|*|NameList";

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out List<string>? cached))
            {
                return Task.FromResult(cached!);
            }

            // The name list is cached only after a successful query; a failure returns an empty
            // list and caches nothing.
            return ExecuteReadOnlyAsync(async conn =>
            {
                var list = (await Dapper.SqlMapper.QueryAsync<string>(
                    conn,
                    "SELECT [Name] FROM GlobalFileConfig WHERE Section=@section GROUP BY [Name]",
                    new { section = section })).ToList();
                SetCachedValue(cacheKey, list, cacheSeconds);
                return list;
            }, new List<string>());
        }

        /// <summary>
        /// Returns Value for required entry or the default value if not found
        /// </summary>
        /// <param name="section">Section Name</param>
        /// <param name="name">Name Name</param>
        /// <param name="key">Key</param>
        /// <returns></returns>
        public string GetValueWhere(string section, string name, string key, string defaultValue = "", int cacheSeconds = 0)
        {
            // Cached under the type name 'string', while GetValue<string> uses 'System.String', so
            // the two methods never share entries.
            var cacheKey = BuildCacheKey(section, name, key, "string");

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out string? cached))
            {
                return cached!;
            }

            var result = ExecuteReadOnly(conn =>
            {
                var config = Dapper.SqlMapper.QueryFirstOrDefault<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });

                // A missing row or a NULL Value gives defaultValue, but an empty string Value is
                // returned as it is. In GetValue, an empty Value also means the default.
                return config?.Value ?? defaultValue;
            }, defaultValue);

            // The default is cached too when the row is missing. With a positive cacheSeconds, a
            // later call passing another default still gets the first one until the entry expires.
            SetCachedValue(cacheKey, result, cacheSeconds);
            return result;
        }

        /// <summary>
        /// Returns value for single entry in the database around the given parameters
        /// </summary>
        public T? GetValue<T>(string section, string name, string key, T? defaultValue = default, int cacheSeconds = 0)
        {
            // The full type name in the key keeps GetValue<int> and GetValue<bool> on the same row
            // in separate entries.
            var cacheKey = BuildCacheKey(section, name, key, typeof(T).FullName ?? typeof(T).Name);

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out T? cached))
            {
                return cached!;
            }

            T result = ExecuteReadOnly(conn =>
            {
                var config = Dapper.SqlMapper.QueryFirstOrDefault<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    sql_SectionNameKey,
                    new { section = section, name = name, key = key });

                // A NULL or empty Value counts as missing and returns defaultValue.
                if (config != null && !string.IsNullOrEmpty(config.Value))
                {
                    // TimeSpan has its own parse because Convert.ChangeType cannot turn a string
                    // into a TimeSpan; '01:30:00' becomes 1.5 hours. Text that TimeSpan.TryParse
                    // rejects falls through to ChangeType, which throws, so the caller gets the
                    // default and an error is logged.
                    if (typeof(T) == typeof(TimeSpan) && TimeSpan.TryParse(config.Value, out var ts))
                        return (T)Convert.ChangeType(ts, typeof(T));

                    // Other types use Convert.ChangeType with the current culture. '12' works for
                    // int and 'True' for bool, while 'abc' for int throws and ends as
                    // defaultValue.
                    return (T)Convert.ChangeType(config.Value, typeof(T));
                }
                return defaultValue;
            }, defaultValue);

            // Whatever came back is cached when cacheSeconds is not 0, including defaultValue
            // after an error.
            SetCachedValue(cacheKey, result, cacheSeconds);
            return result;
        }

        /// <summary>
        /// Returns value for single entry in the database around the given parameters
        /// </summary>
        public Task<T?> GetValueAsync<T>(string section, string name, string key, T? defaultValue = default, int cacheSeconds = 0)
        {
            var cacheKey = BuildCacheKey(section, name, key, typeof(T).FullName ?? typeof(T).Name);

            if (cacheSeconds > 0 && TryGetCachedValue(cacheKey, out T? cached))
            {
                return Task.FromResult(cached);
            }

            // The async form caches inside the read: an error returns defaultValue without caching
            // it, while a missing row does cache the default.
            return ExecuteReadOnlyAsync(async conn =>
            {
                var config = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });

                if (config != null && !string.IsNullOrEmpty(config.Value))
                {
                    if (typeof(T) == typeof(TimeSpan) && TimeSpan.TryParse(config.Value, out var ts))
                    {
                        var tsResult = (T)Convert.ChangeType(ts, typeof(T));
                        SetCachedValue(cacheKey, tsResult, cacheSeconds);
                        return tsResult;
                    }

                    var result = (T)Convert.ChangeType(config.Value, typeof(T));
                    SetCachedValue(cacheKey, result, cacheSeconds);
                    return result;
                }

                SetCachedValue(cacheKey, defaultValue, cacheSeconds);
                return defaultValue;
            }, defaultValue);
        }

        /// <summary>
        /// Set value for given namespace and existing variable name
        /// </summary>
        /// <param name="section">Section Name</param>
        /// <param name="name">Name Name</param>
        /// <param name="key">Key Name</param>
        /// <param name="value">Value</param>
        /// <returns></returns>
        public bool SetValue(string section, string name, string key, string value)
        {
            // Reads and then writes under the shared lock. A missing row is inserted, a changed
            // Value is updated, and an equal Value leaves the table untouched. All three paths
            // return true and clear this key's cache; false means an empty connection string, a
            // lock not acquired or a failed statement.
            return ExecuteWithLock(conn =>
            {
                var configs = Dapper.SqlMapper.QueryFirstOrDefault<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });

                // The UPDATE filters on the same three columns as this lookup, so if duplicate
                // rows exist it changes all of them although only the first was compared.
                if (configs == null)
                {
                    configs = new Models.DapperModels.GlobalFileConfig
                    {
                        Section = section,
                        Name = name,
                        Key = key,
                        Value = value
                    };
                    var sql = @"INSERT INTO GlobalFileConfig (Section, Name, [Key], Value) 
                                    VALUES (@Section, @Name, @Key, @Value)";
                    // Dapper maps the model's Section, Name, Key and Value properties to the
                    // INSERT's parameters by name.
                    Dapper.SqlMapper.Execute(conn, sql, configs);
                }
                else if (configs.Value != value)
                {
                    // The comparison above is ordinal and case-sensitive, so changing 'true' to
                    // 'True' still counts as a change and is written.
                    configs.Value = value;
                    var sql = @"UPDATE GlobalFileConfig 
                                    SET Value=@Value 
                                    WHERE Section=@Section AND Name=@Name AND [Key]=@Key";
                    Dapper.SqlMapper.Execute(conn, sql, configs);
                }

                // Clear related cache entries
                ClearJsonCache(section, name, key);
                return true;
            }, false);
        }

        /// <summary>
        /// Set value for given namespace and existing variable name
        /// </summary>
        /// <param name="section">Section Name</param>
        /// <param name="name">Name Name</param>
        /// <param name="key">Key Name</param>
        /// <param name="value">Value</param>
        /// <returns></returns>
        public Task<bool> SetValueAsync(string section, string name, string key, string value)
        {
            // Same read-then-write sequence as SetValue with awaited statements; the lock is held
            // across both the read and the write.
            return ExecuteWithLockAsync(async conn =>
            {
                var configs = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<Models.DapperModels.GlobalFileConfig>(
                    conn,
                    "SELECT * FROM GlobalFileConfig WHERE Section=@section AND Name=@name AND [Key]=@key",
                    new { section = section, name = name, key = key });

                if (configs == null)
                {
                    configs = new Models.DapperModels.GlobalFileConfig
                    {
                        Section = section,
                        Name = name,
                        Key = key,
                        Value = value
                    };
                    var sql = @"INSERT INTO GlobalFileConfig (Section, Name, [Key], Value) 
                                    VALUES (@Section, @Name, @Key, @Value)";
                    await Dapper.SqlMapper.ExecuteAsync(conn, sql, configs);
                }
                else if (configs.Value != value)
                {
                    configs.Value = value;
                    var sql = @"UPDATE GlobalFileConfig 
                                    SET Value=@Value 
                                    WHERE Section=@Section AND Name=@Name AND [Key]=@Key";
                    await Dapper.SqlMapper.ExecuteAsync(conn, sql, configs);
                }

                // Clear related cache entries
                ClearJsonCache(section, name, key);
                return true;
            }, false);
        }

        /// <summary>
        /// Set value for given namespace and existing variable name with JSON serialization
        /// </summary>
        /// <typeparam name="T">Type of value to serialize</typeparam>
        /// <param name="section">Section Name</param>
        /// <param name="name">Name Name</param>
        /// <param name="key">Key Name</param>
        /// <param name="item">Item to serialize as JSON</param>
        /// <returns></returns>
        public bool SetJsonValue<T>(string section, string name, string key, T item)
        {
            // The connection string is checked before serializing, so nothing is serialized when
            // there is no database; SetValue checks it again.
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString))
                return false;

            // Compact JSON with Newtonsoft's default settings. SetValue compares this text with
            // the stored text, so an object that serializes to the same text causes no write.
            var jsonValue = Newtonsoft.Json.JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.None);
            return SetValue(section, name, key, jsonValue);
        }

        /// <summary>
        /// Set value for given namespace and existing variable name with JSON serialization
        /// </summary>
        /// <typeparam name="T">Type of value to serialize</typeparam>
        /// <param name="section">Section Name</param>
        /// <param name="name">Name Name</param>
        /// <param name="key">Key Name</param>
        /// <param name="item">Item to serialize as JSON</param>
        /// <returns></returns>
        public async Task<bool> SetJsonValueAsync<T>(string section, string name, string key, T item)
        {
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString))
                return false;

            var jsonValue = Newtonsoft.Json.JsonConvert.SerializeObject(item, Newtonsoft.Json.Formatting.None);
            return await SetValueAsync(section, name, key, jsonValue);
        }

        /// <summary>
        /// Set option to the given date time, or the current date time if none is given
        /// </summary>
        /// <param name="optionName">Option Name</param>
        /// <returns></returns>
        public bool SetLastTime(string optionName, DateTime? defaultValue = default)
        {
            try
            {
                // DateTime.Now is local time and ToString() uses the current culture.
                // GetOptionValue<DateTime> reads the stored text back correctly only when it
                // parses under a compatible culture.
                defaultValue ??= DateTime.Now;
                return SetOptionValue(optionName, defaultValue.Value.ToString());
            }
            catch (Exception)
            {
                // Any exception, for example from SetOptionValue, gives false.
                return false;
            }
        }

        /// <summary>
        /// Set option to the given date time, or the current date time if none is given
        /// </summary>
        /// <param name="optionName">Option Name</param>
        /// <returns></returns>
        public async Task<bool> SetLastTimeAsync(string optionName, DateTime? defaultValue = default)
        {
            try
            {
                defaultValue ??= DateTime.Now;
                return await SetOptionValueAsync(optionName, defaultValue.Value.ToString());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Set option to version value - needed for enhanced db tests so we know when db was upated last
        /// </summary>
        /// <param name="optionName">Option Name</param>
        /// <returns></returns>
        public bool SetVersion(string optionName, int version)
        {
            // Stores the number as text under the option name in NONE/NONE; GetVersion reads it
            // back as an int.
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString))
            {
                return false;
            }

            return SetOptionValue(optionName, version.ToString());
        }

        /// <summary>
        /// Get db version test. Option must be set for this to work
        /// this is used to confirm version upgrade during unit tests
        /// </summary>
        /// <param name="optionName">Valid Option Name</param>
        /// <returns>Int Value</returns>
        public int GetVersion(string optionName)
        {
            // Returns 0 when there is no connection string. Otherwise an unset option also yields
            // 0, the default passed on, and that 0 is then kept in OptionValuesDictionary.
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString))
            {
                return 0;
            }

            return GetOptionValue(optionName, 0);
        }

        /// <summary>
        /// Returns value of option or the default value if not set. 
        /// </summary>
        /// <typeparam name="T">Type of parameter to return</typeparam>
        /// <param name="optionName">Option Name</param>
        /// <param name="defaultValue">Default Value if no value found</param>
        /// <returns></returns>
        public T? GetOptionValue<T>(string optionName, T? defaultValue = default)
        {
            // Runs the async version on a thread pool thread and blocks until it finishes.
            // Task.Run keeps the awaits off the caller's synchronization context, and
            // GetAwaiter().GetResult() rethrows an exception unwrapped rather than as an
            // AggregateException.
            return Task.Run(async () =>
            {
                return await GetOptionValueAsync<T>(optionName, defaultValue);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns value of option or the default value if not set. 
        /// </summary>
        /// <typeparam name="T">Type of parameter to return</typeparam>
        /// <param name="optionName">Option Name</param>
        /// <param name="defaultValue">Default Value if no value found</param>
        /// <returns></returns>
        public async Task<T?> GetOptionValueAsync<T>(string optionName, T? defaultValue = default)
        {
            // Use ConcurrentDictionary for thread-safe caching
            if (OptionValuesDictionary.TryGetValue(optionName, out var cachedValue))
            {
                // A cached value already of the requested type is returned directly.
                if (cachedValue is T typedValue)
                {
                    return typedValue;
                }
                try
                {
                    // A cached value of another type is converted; the string '5' stored by
                    // SetOptionValueAsync becomes 5 for int. The converted value is not stored
                    // back, so each such read converts again, and a failed conversion falls
                    // through to the database.
                    return (T)Convert.ChangeType(cachedValue, typeof(T));
                }
                catch (Exception) { }
            }

            // Without a connection string, a non-null default is returned at once. With a null
            // default the call still reaches GetValueAsync, which returns the default for the same
            // reason.
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString) && defaultValue != null)
                return defaultValue;

            // No cacheSeconds is passed, so the read cache is not used; the option dictionary is
            // the only cache on this path.
            var valueFromGFC = await GetValueAsync("NONE", "NONE", optionName, defaultValue);
            if (valueFromGFC != null)
            {
                // Any non-null result is kept, including the default when the row is missing, so
                // later calls get that first default even if they pass another. TryAdd leaves in
                // place an entry that another caller added in the meantime.
                OptionValuesDictionary.TryAdd(optionName, valueFromGFC);
            }
            return valueFromGFC;
        }

        /// <summary>
        /// Returns time span from now to saved value in sql start date
        /// </summary>
        /// <param name="optionName">Option Name</param>
        /// <returns></returns>
        public TimeSpan GetTimeSpanSince(string optionName, DateTime? defaultValue = default)
        {
            // An option that was never set counts from 2000-01-01, which makes the returned span
            // very large.
            defaultValue ??= new DateTime(2000, 1, 1);
            var lastran = GetOptionValue(optionName, defaultValue.Value);
            return DateTime.Now.Subtract(lastran);
        }

        /// <summary>
        /// Returns time span from now to saved value in sql start date
        /// </summary>
        /// <param name="optionName">Option Name</param>
        /// <returns></returns>
        public async Task<TimeSpan> GetTimeSpanSinceAsync(string optionName, DateTime? defaultValue = default)
        {
            defaultValue ??= new DateTime(2000, 1, 1);
            var lastran = await GetOptionValueAsync(optionName, defaultValue.Value);
            return DateTime.Now.Subtract(lastran);
        }

        /// <summary>
        /// Sets value of option.
        /// </summary>
        /// <param name="optionName">Option Name</param>
        /// <param name="value">Value</param>
        /// <returns></returns>
        public bool SetOptionValue(string optionName, string value)
        {
            // Blocks on the async version through Task.Run, the same way GetOptionValue does.
            return Task.Run(async () =>
            {
                return await SetOptionValueAsync(optionName, value);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sets value of option.
        /// </summary>
        /// <param name="optionName">Option Name</param>
        /// <param name="value">Value</param>
        public async Task<bool> SetOptionValueAsync(string optionName, string value)
        {
            if (string.IsNullOrEmpty(connectionStringProvider.ActiveConnectionString))
                return false;
            // The in-memory value is set before the database write and kept even if SetValueAsync
            // returns false, so readers in this process see the new value either way.
            OptionValuesDictionary[optionName] = value; // Thread-safe update
            // Options use the fixed Section and Name 'NONE'. SetValueAsync also clears the read
            // cache entries for this option's key.
            return await SetValueAsync("NONE", "NONE", optionName, value);
        }

        /// <summary>
        /// Checks to see if last ran time has exceeded the value, and then saves the current time for that option name
        /// </summary>
        /// <param name="optionName"></param>
        /// <param name="optionRunInterval"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool OptionNeedsToRunAfterIntervalExceeds(string optionName, Enums.TimedOptionIncrement optionRunInterval, double value)
        {
            try
            {
                // A never-set option reads as 2000-01-01, so a daily check on a new option sees
                // thousands of elapsed days and is due.
                var lastran = GetOptionValue(optionName, new DateTime(2000, 1, 1));
                var ago = DateTime.Now.Subtract(lastran);
                NeedsToRun(optionRunInterval, value, ago, out var update, out var interval);

                if (update)
                {
                    logger.LogInformation($"{optionName} Last ran {lastran:d} at {lastran:T} {interval}. Needs to Run Now");
                    // The run time is recorded as soon as the option is found due. A second check
                    // right after returns false, even if the caller's work later fails.
                    SetOptionValue(optionName, DateTime.Now.ToString());
                    return true;
                }

                logger.LogInformation($"{optionName} Last ran {lastran:d} at {lastran:T} {interval}. Does not needs to Run Now");
                return false;
            }
            catch (Exception)
            {

            }

            // Any exception that reaches the catch ends here and returns true, so the caller runs
            // the task rather than skipping it.
            return true;
        }

        /// <summary>
        /// Checks to see if last ran time has exceeded the value, and then saves the current time for that option name
        /// </summary>
        /// <param name="optionName"></param>
        /// <param name="optionRunInterval"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public async Task<bool> OptionNeedsToRunAfterIntervalExceedsAsync(string optionName, Enums.TimedOptionIncrement optionRunInterval, double value)
        {
            try
            {
                var lastran = await GetOptionValueAsync(optionName, new DateTime(2000, 1, 1));
                var ago = DateTime.Now.Subtract(lastran);
                NeedsToRun(optionRunInterval, value, ago, out var update, out var interval);

                if (update)
                {
                    logger.LogInformation($"{optionName} Last ran {lastran:d} at {lastran:T} {interval}. Needs to Run Now");
                    await SetOptionValueAsync(optionName, DateTime.Now.ToString());
                    return true;
                }

                // Here the not-due message is logged at Debug, while the sync form logs it at
                // Information.
                logger.LogDebug($"{optionName} Last ran {lastran:d} at {lastran:T} {interval}. Does not needs to Run Now");
                return false;

            }
            catch (Exception)
            {

            }

            return true;
        }

        /// <summary>
        /// Get last used strategy name from ApplicationSettings (init if not found)
        /// </summary>
        public string ActiveStrategyName
        {
            get
            {
                // Loaded once, then served from the field until ResetCachedProperties runs or the
                // setter changes it. The lookup order is ApplicationSettings, then existing
                // STRATEGIES names, then DEFAULT.
                if (_activeStrategyName == null)
                {
                    // GetAppSettingValue swallows errors, so a failed database read looks like an
                    // empty setting and also takes the selection path below.
                    var name = GetAppSettingValue("ActiveStrategyName", string.Empty);

                    // If not set in ApplicationSettings, decide using distinct names from GlobalFileConfig (excluding DEFAULT)
                    if (string.IsNullOrEmpty(name))
                    {
                        var distinctNames = GetDistinctStrategyNamesFromGlobalFileConfig();
                        // DEFAULTSTRATEGY is matched without regard to case, but the fixed
                        // upper-case text is what gets stored. Otherwise the first name returned
                        // is taken, and DISTINCT without ORDER BY does not fix which one that is.
                        if (distinctNames.Count > 0)
                        {
                            // Prefer an existing 'DEFAULTSTRATEGY'; otherwise pick the first from GlobalFileConfig
                            name = distinctNames.Contains("DEFAULTSTRATEGY", StringComparer.OrdinalIgnoreCase)
                                ? "DEFAULTSTRATEGY"
                                : distinctNames.First();

                            logger.LogInformation("ActiveStrategyName was not set; auto-selected '{Name}' from existing GlobalFileConfig strategies", name);
                        }
                        else
                        {
                            // With no other strategy present, DEFAULT is chosen and two rows are
                            // written under STRATEGIES/DEFAULT through SetValue, which leaves them
                            // untouched if they already hold these values.
                            name = "DEFAULT";
                            SetValue("STRATEGIES", "DEFAULT", "Custom Groups", "ACTIONCustom Groups~Custom Groups|ACTIVE~TRUE");
                            SetValue("STRATEGIES", "DEFAULT", "Sku Level Exceptions", "ACTIONSku Level Exceptions~Sku Level Excptions|ACTIVE~TRUE");
                        }

                        // The chosen name is saved so later loads read it directly; this runs only
                        // when the setting was empty.
                        SetAppSettingValue("ActiveStrategyName", name);
                    }

                    _activeStrategyName = name;
                }

                return _activeStrategyName;
            }

            set
            {

                // The setting is written only when the value changes. Assigning null clears the
                // field and stores an empty string, so the next read treats the setting as unset
                // and chooses again.
                if (_activeStrategyName != value)
                {
                    _activeStrategyName = value;
                    SetAppSettingValue("ActiveStrategyName", value);
                }

            }
        }

        /// <summary>
        /// Backup directory from ApplicationSettings table
        /// </summary>
        public string BackupDirectory
        {
            get
            {
                // Computed on every read and never cached. A saved BACKUPDIRECTORY is returned as
                // stored, without checking that it exists.
                var saved = GetAppSettingValue("BACKUPDIRECTORY", string.Empty);
                if (!string.IsNullOrEmpty(saved))
                    return saved;

                // Otherwise the folder comes from the AlveTroFolder and DEFAULTIMPORTPATH settings
                // through the AlveTroPaths helpers. A result that IsNetworkPath accepts is
                // replaced by a fixed local folder.
                var rootFolder = Helper.AlveTroPaths.ResolveRootFolder(GetAppSettingValue("AlveTroFolder", string.Empty));
                var importExportFolder = Helper.AlveTroPaths.ResolveImportExportFolder(GetAppSettingValue("DEFAULTIMPORTPATH", string.Empty), rootFolder);
                if (Helper.AlveTroPaths.IsNetworkPath(importExportFolder))
                {
                    importExportFolder = @"C:\AlveTro";
                }

                // Creating the Backups folder is attempted on each read. If that fails the
                // application-data subpath is tried instead, and a failure there is ignored.
                var dir = Path.Combine(importExportFolder, "Backups");
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception)
                {
                    dir = Helper.PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(Enums.LorraBexApplicationType.AlveTro, "Backups");
                    try
                    {
                        Directory.CreateDirectory(dir);
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
                // An empty string means neither folder exists; the computed path is never saved
                // back to ApplicationSettings.
                return Directory.Exists(dir) ? dir : string.Empty;
            }
            set
            {
                // Null or empty values are ignored, so the saved folder cannot be cleared through
                // this setter.
                if (!string.IsNullOrEmpty(value))
                    SetAppSettingValue("BACKUPDIRECTORY", value);
            }
        }

        /// <summary>
        /// Cached JSON item with expiration
        /// </summary>
        private class CachedJsonItem
        {
            /// <summary>
            /// Value is stored as object, so TryGetCachedValue type-checks it on read. ExpiresAt is
            /// in UTC, or DateTime.MaxValue for entries that never expire.
            /// </summary>
            public required object Value { get; set; }
            public required DateTime ExpiresAt { get; set; }
            public required string CacheKey { get; set; }
        }

    }
}
