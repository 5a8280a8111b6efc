/*
 * Stores, reads, renames and deletes cost break models kept as JSON text in GlobalFileConfig rows
 * whose Section is COSTBREAKVIEW and Name is MODELS, with the row key serving as the cost break
 * name. Every lookup, save, delete and rename pass first waits on the one shared semaphore key, in
 * read mode for lookups and write mode for changes. When the wait times out or a query or JSON
 * step throws, these methods return null, false or an empty list instead of throwing. Save forces
 * the model's Name to its row key, and the rename pass realigns rows whose stored Name drifted,
 * updating strategy text that refers to the old name. A list of names is cached in memory, and
 * successful saves and deletes, the rename pass, the legacy cleanup and an explicit invalidate all
 * drop it. The same changes also clear the global file config service's JSON cache so other
 * readers reload from the table.
 */
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Services.ConfigurationServices;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using AlveTro.ViewModels;

namespace AlveTro.Common.Services;

/// <summary>
/// Service for managing cost breaks (ABBA charts) in the database
/// </summary>
public class CostBreakService : ICostBreakService
{
    private readonly ILogger<CostBreakService> logger;
    private readonly AlveTro.Services.DatabaseService databaseService;
    /// <summary>
    /// Supplies the named read/write lock that each database method waits on. A result whose
    /// Acquired flag is false means the wait gave up, and the method then returns its empty result
    /// without querying.
    /// </summary>
    private readonly CentralSemaphoreRepository semaphoreRepository;
    /// <summary>
    /// Used only by the one-off legacy cleanup, which stores its progress version here.
    /// </summary>
    private readonly ApplicationSettingsService applicationSettingsService;
    /// <summary>
    /// Used here only to drop that service's cached JSON after this class changes rows, so its
    /// readers see the new values.
    /// </summary>
    private readonly IGlobalFileConfigService globalFileConfigService;

    // Central locking registry key for cost break operations
    private const string CostBreakLockKey = "CostBreak_Operations";

    // Cost break names cache
    private List<string> _namesCache;
    /// <summary>
    /// Guards _namesCache, where null means the names are not loaded. The lock is held only around
    /// reading or swapping the field, never across the semaphore wait or the query.
    /// </summary>
    private readonly Lock _namesCacheLock = new();

    /// <summary>
    /// Initializes a new instance of the CostBreakService
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="databaseService">Database service for data access</param>
    /// <param name="semaphoreRepository">Semaphore repository for thread safety</param>
    public CostBreakService(
        ILogger<CostBreakService> logger,
        AlveTro.Services.DatabaseService databaseService,
        CentralSemaphoreRepository semaphoreRepository,
        ApplicationSettingsService applicationSettingsService,
        IGlobalFileConfigService globalFileConfigService)
    {
        this.databaseService = databaseService;
        this.logger = logger;
        this.semaphoreRepository = semaphoreRepository;
        this.applicationSettingsService = applicationSettingsService;
        this.globalFileConfigService = globalFileConfigService;
    }

    /// <summary>
    /// Gets a cost break JSON model by name
    /// </summary>
    /// <param name="costBreakName">The name of the cost break to retrieve</param>
    /// <returns>The cost break model if found, otherwise null</returns>
    public async Task<CostBreakJSONModel?> GetCostBreakJSONModelAsync(string costBreakName)
    {
        // An empty name returns null before any semaphore wait or query is spent on it.
        if (string.IsNullOrEmpty(costBreakName))
        {
            logger.LogWarning("GetCostBreakJSONModelAsync called with null or empty name");
            return null;
        }

        // Acquire shared lock for read operation (CostBreaks are stored in non-price-type tables)
        var lockResult = await semaphoreRepository.TryWaitAsync(
            CostBreakLockKey,
            SqlOperationType.Read,
            "GetCostBreakJSONModelAsync",
            costBreakName);

        // The using block disposes the lock result on every exit after the wait, including the
        // timeout return just below and the catch path.
        using (lockResult)
        {
            if (!lockResult.Acquired)
            {
                logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for '{Name}'", costBreakName);
                return null;
            }

            try
            {
                logger.LogInformation("🔍 Looking up CostBreak model: '{CostBreakName}'", costBreakName);

                // Try exact match first
                string sql = @"
                SELECT TOP 1 Value 
                FROM GlobalFileConfig 
                WHERE Section = 'COSTBREAKVIEW' 
                  AND Name = 'MODELS' 
                  AND [Key] = @Key";

                // A plain equality lookup runs first. Only if it yields no row or an empty Value
                // does a second query compare LOWER of both sides, so a request for "basic" can
                // still find a row stored as "BASIC" when plain equality does not match it.
                string? json = await databaseService.QueryFirstOrDefaultAsync<string>(sql, new { Key = costBreakName });

                // If not found, try case-insensitive lookup
                if (string.IsNullOrEmpty(json))
                {
                    logger.LogDebug("⚠️ Exact match failed, trying case-insensitive lookup for '{Name}'", costBreakName);

                    sql = @"
                    SELECT TOP 1 Value
                    FROM GlobalFileConfig
                    WHERE Section = 'COSTBREAKVIEW'
                      AND Name = 'MODELS'
                      AND LOWER([Key]) = LOWER(@Key)";

                    json = await databaseService.QueryFirstOrDefaultAsync<string>(sql, new { Key = costBreakName });
                }

                // A missing row and a row with an empty Value both end here as null, so callers
                // cannot tell the two apart.
                if (string.IsNullOrEmpty(json))
                {
                    logger.LogError("❌ CostBreak '{Name}' NOT FOUND in database", costBreakName);
                    return null;
                }

                logger.LogDebug("✅ Retrieved JSON from database (length: {Length})", json.Length);

                // Deserialize using Newtonsoft.Json
                var model = JsonConvert.DeserializeObject<CostBreakJSONModel>(json);

                // DeserializeObject yields null for text such as the literal null. That case is
                // logged with at most the first 200 characters of the JSON, so a 5000-character
                // value logs 200 and a 40-character value logs all 40.
                if (model == null)
                {
                    logger.LogError(
                        "❌ JSON deserialization returned NULL for '{Name}'. JSON: {Json}",
                        costBreakName,
                        json.Substring(0, Math.Min(200, json.Length)));
                    return null;
                }

                // A model with no Levels list reports 0 levels here rather than failing.
                logger.LogInformation(
                    "✅ Successfully loaded CostBreak '{Name}' with {Levels} levels",
                    model.Name,
                    model.Levels?.Count ?? 0);

                return model;
            }
            catch (Exception ex)
            {
                // Any exception from either query or from malformed JSON is logged and turned into
                // null, the same result a caller gets for a missing row.
                logger.LogError(
                    ex,
                    "❌ Exception while looking up CostBreak model '{CostBreakName}'",
                    costBreakName);

                return null;
            }
        }
    }

    /// <summary>
    /// Synchronous twin of GetCostBreakJSONModelAsync with the same empty-name check, the same
    /// exact-then-lowercase queries and the same null results. It blocks in TryWait and the
    /// synchronous query calls, and the using declaration holds the lock result until the method
    /// returns.
    /// </summary>
    public CostBreakJSONModel? GetCostBreakJSONModel(string costBreakName)
    {
        if (string.IsNullOrEmpty(costBreakName))
        {
            logger.LogWarning("GetCostBreakJSONModel called with null or empty name");
            return null;
        }

        // Acquire shared lock for read operation (CostBreaks are stored in non-price-type tables)
        using var lockResult = semaphoreRepository.TryWait(
            CostBreakLockKey,
            SqlOperationType.Read,
            "GetCostBreakJSONModel",
            costBreakName);

        if (!lockResult.Acquired)
        {
            logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for '{Name}' (sync)", costBreakName);
            return null;
        }

        try
        {
            logger.LogDebug("🔍 Looking up CostBreak model: '{CostBreakName}' (sync)", costBreakName);

            // Try exact match first (case-sensitive)
            string sql = @"
                SELECT TOP 1 Value 
                FROM GlobalFileConfig 
                WHERE Section = 'COSTBREAKVIEW' 
                  AND Name = 'MODELS' 
                  AND [Key] = @Key";

            string? json = databaseService.QueryFirstOrDefault<string>(sql, new { Key = costBreakName });

            // If not found, try case-insensitive lookup
            if (string.IsNullOrEmpty(json))
            {
                logger.LogDebug("⚠️ Exact match failed, trying case-insensitive lookup for '{Name}' (sync)", costBreakName);

                sql = @"
                    SELECT TOP 1 Value
                    FROM GlobalFileConfig
                    WHERE Section = 'COSTBREAKVIEW'
                      AND Name = 'MODELS'
                      AND LOWER([Key]) = LOWER(@Key)";

                json = databaseService.QueryFirstOrDefault<string>(sql, new { Key = costBreakName });
            }

            if (string.IsNullOrEmpty(json))
            {
                logger.LogError("❌ CostBreak '{Name}' NOT FOUND in database (sync)", costBreakName);
                return null;
            }

            logger.LogDebug("✅ Retrieved JSON from database (length: {Length}, sync)", json.Length);

            // Deserialize using Newtonsoft.Json
            var model = JsonConvert.DeserializeObject<CostBreakJSONModel>(json);

            if (model == null)
            {
                logger.LogError("❌ JSON deserialization returned NULL for '{Name}' (sync). JSON: {Json}", costBreakName, json.Substring(0, Math.Min(200, json.Length)));
                return null;
            }

            logger.LogDebug("✅ Successfully loaded CostBreak '{Name}' with {Levels} levels (sync)", model.Name, model.Levels?.Count ?? 0);

            return model;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "❌ Exception while looking up CostBreak model '{CostBreakName}' (sync)", costBreakName);
            return null;
        }
    }

    /// <summary>
    /// Returns every stored model in key order. A timeout or a failure of the query itself yields
    /// an empty list, while a bad row only drops that one row.
    /// </summary>
    public async Task<List<CostBreakJSONModel>> GetCostBreakJSONModelsAsync()
    {
        // Acquire shared lock for read operation (CostBreaks are stored in non-price-type tables)
        var lockResult = await semaphoreRepository.TryWaitAsync(
            CostBreakLockKey,
            SqlOperationType.Read,
            "GetCostBreakJSONModelsAsync");

        using (lockResult)
        {
            if (!lockResult.Acquired)
            {
                logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for GetAll");
                return new List<CostBreakJSONModel>();
            }

            try
            {
                logger.LogDebug("📋 Loading all CostBreak models");

                string sql = @"
                SELECT [Key], Value 
                FROM GlobalFileConfig 
                WHERE Section = 'COSTBREAKVIEW' 
                  AND Name = 'MODELS'
                ORDER BY [Key]";

                var results = await databaseService.QueryAsync<(string Key, string Value)>(sql);

                // Guards against a null query result so the loop below sees an empty sequence and
                // the method returns an empty list.
                if (results == null)
                {
                    results = new List<(string, string)>();
                }

                var models = new List<CostBreakJSONModel>();

                // Each row is deconstructed into key and JSON. For rows A (valid), B (empty Value)
                // and C (malformed), the result holds only A, with a warning logged for B and an
                // error logged for C.
                foreach (var (key, json) in results)
                {
                    if (string.IsNullOrEmpty(json))
                    {
                        logger.LogWarning("⚠️ Empty JSON for CostBreak '{Key}'", key);
                        continue;
                    }

                    try
                    {
                        var model = JsonConvert.DeserializeObject<CostBreakJSONModel>(json);
                        // Rows whose JSON deserializes to null are dropped without a log entry,
                        // unlike empty or malformed rows.
                        if (model != null)
                        {
                            models.Add(model);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(
                            ex,
                            "❌ Failed to deserialize CostBreak '{Key}'",
                            key);

                        // Continue loading other models even if one fails
                    }
                }

                logger.LogInformation("✅ Loaded {Count} CostBreak models", models.Count);

                return models;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "❌ Exception while loading all CostBreak models");
                return new List<CostBreakJSONModel>();
            }
        }
    }

    /// <summary>
    /// Synchronous twin of GetCostBreakJSONModelsAsync with the same key order and the same per-row
    /// skipping, blocking in TryWait and the synchronous Query.
    /// </summary>
    public List<CostBreakJSONModel> GetCostBreakJSONModels()
    {
        // Acquire shared lock for read operation (CostBreaks are stored in non-price-type tables)
        using var lockResult = semaphoreRepository.TryWait(
            CostBreakLockKey,
            SqlOperationType.Read,
            "GetCostBreakJSONModels");

        if (!lockResult.Acquired)
        {
            logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for GetAll (sync)");
            return new List<CostBreakJSONModel>();
        }

        try
        {
            logger.LogDebug("📋 Loading all CostBreak models (sync)");

            string sql = @"
                SELECT [Key], Value 
                FROM GlobalFileConfig 
                WHERE Section = 'COSTBREAKVIEW' 
                  AND Name = 'MODELS'
                ORDER BY [Key]";

            var results = databaseService.Query<(string Key, string Value)>(sql);

            if (results == null)
            {
                results = new List<(string, string)>();
            }

            var models = new List<CostBreakJSONModel>();

            foreach (var (key, json) in results)
            {
                if (string.IsNullOrEmpty(json))
                {
                    logger.LogWarning("⚠️ Empty JSON for CostBreak '{Key}' (sync)", key);
                    continue;
                }

                try
                {
                    var model = JsonConvert.DeserializeObject<CostBreakJSONModel>(json);
                    if (model != null)
                    {
                        models.Add(model);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "❌ Failed to deserialize CostBreak '{Key}' (sync)", key);

                    // Continue loading other models even if one fails
                }
            }

            logger.LogDebug("✅ Loaded {Count} CostBreak models (sync)", models.Count);

            return models;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "❌ Exception while loading all CostBreak models (sync)");
            return new List<CostBreakJSONModel>();
        }
    }

    /// <summary>
    /// Gets all cost break names from the GlobalFileConfig table (lightweight alternative to GetAll)
    /// </summary>
    public async Task<List<string>> GetCostBreakNamesFromGlobalFileAsync()
    {
        // A cache hit returns a copy of the cached list and skips both the semaphore and the
        // database, so a caller that edits its result does not change the cache.
        lock (_namesCacheLock)
        {
            if (_namesCache != null)
            {
                return [.. _namesCache];
            }
        }

        // Acquire shared lock for read operation (CostBreaks are stored in non-price-type tables)
        var lockResult = await semaphoreRepository.TryWaitAsync(
            CostBreakLockKey,
            SqlOperationType.Read,
            "GetCostBreakNamesFromGlobalFileAsync");

        using (lockResult)
        {
            if (!lockResult.Acquired)
            {
                logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for GetNames");
                return new List<string>();
            }

            try
            {
                string sql = @"
                SELECT [Key]
                FROM GlobalFileConfig
                WHERE Section = 'COSTBREAKVIEW'
                  AND Name = 'MODELS'
                ORDER BY [Key]";

                // A null query result becomes an empty list, and that empty list is cached too, so
                // an empty table is not queried again until something drops the cache.
                List<string> names = (await databaseService.QueryAsync<string>(sql))?.ToList() ?? new List<string>();
                // The query ran outside _namesCacheLock, so two callers that miss at the same time
                // can both query, and the later store wins.
                lock (_namesCacheLock)
                {
                    _namesCache = names;
                }
                logger.LogDebug("📋 Retrieved {Count} CostBreak names", names.Count);
                return names;
            }
            catch (Exception ex)
            {
                // On a timeout or an exception nothing is cached, so the next call goes back to
                // the database.
                logger.LogError(ex, "❌ Failed to get CostBreak names");
                return new List<string>();
            }
        }
    }

    /// <summary>
    /// Dropping the field makes the next names call, sync or async, query the table again. The
    /// global file config JSON cache is not touched here.
    /// </summary>
    public void InvalidateNamesCache()
    {
        lock (_namesCacheLock)
        {
            _namesCache = null;
        }
    }

    /// <summary>
    /// Synchronous twin of GetCostBreakNamesFromGlobalFileAsync. It reads and fills the same
    /// _namesCache field, so a list loaded by either version serves both.
    /// </summary>
    public List<string> GetCostBreakNamesFromGlobalFile()
    {
        lock (_namesCacheLock)
        {
            if (_namesCache != null)
            {
                return [.. _namesCache];
            }
        }

        // Acquire shared lock for read operation (CostBreaks are stored in non-price-type tables)
        using var lockResult = semaphoreRepository.TryWait(
            CostBreakLockKey,
            SqlOperationType.Read,
            "GetCostBreakNamesFromGlobalFile");

        if (!lockResult.Acquired)
        {
            logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for GetNames (sync)");
            return new List<string>();
        }

        try
        {
            string sql = @"
                SELECT [Key]
                FROM GlobalFileConfig
                WHERE Section = 'COSTBREAKVIEW'
                  AND Name = 'MODELS'
                ORDER BY [Key]";

            List<string> names = databaseService.Query<string>(sql)?.ToList() ?? new List<string>();
            lock (_namesCacheLock)
            {
                _namesCache = names;
            }
            logger.LogDebug("📋 Retrieved {Count} CostBreak names (sync)", names.Count);
            return names;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "❌ Failed to get CostBreak names (sync)");
            return new List<string>();
        }
    }


    /// <summary>
    /// Saves or updates a cost break model
    /// </summary>
    /// <param name="costBreakName">The name of the cost break (must match model.Name)</param>
    /// <param name="model">The cost break model to save</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> SaveCostBreakAsync(string costBreakName, CostBreakJSONModel model)
    {
        // A missing name or model returns false before the write lock is requested.
        if (string.IsNullOrEmpty(costBreakName) || model == null)
        {
            logger.LogWarning("SaveCostBreakAsync called with invalid parameters");
            return false;
        }

        // Acquire exclusive lock for write operation (CostBreaks are stored in non-price-type tables)
        var lockResult = await semaphoreRepository.TryWaitAsync(
            CostBreakLockKey,
            SqlOperationType.Write,
            "SaveCostBreakAsync",
            costBreakName);

        using (lockResult)
        {
            if (!lockResult.Acquired)
            {
                logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for Save '{Name}'", costBreakName);
                return false;
            }

            try
            {
                // The caller's model object is changed in place. Name is overwritten with
                // costBreakName and LastUpdate is set to local time before serializing, so the
                // stored JSON always names its own row key.
                logger.LogInformation("💾 Saving CostBreak '{Name}'", costBreakName);

                // Ensure the model name matches
                model.Name = costBreakName;

                // Update timestamp
                model.LastUpdate = DateTime.Now;

                // Serialize using Newtonsoft.Json
                string json = JsonConvert.SerializeObject(model, Formatting.None);

                // Check if exists
                string sqlCheck = @"
                SELECT COUNT(1) 
                FROM GlobalFileConfig 
                WHERE Section = 'COSTBREAKVIEW' 
                  AND Name = 'MODELS' 
                  AND [Key] = @Key";

                // The existence check and the write both run under the write lock, so other
                // callers of this class cannot change the row in between. A count of 0 leads to an
                // INSERT with the fixed Section and Name, and 1 or more leads to an UPDATE of the
                // matching rows.
                int exists = await databaseService.QueryFirstOrDefaultAsync<int>(sqlCheck, new { Key = costBreakName });

                string sql;
                if (exists > 0)
                {
                    // Update existing
                    sql = @"
                    UPDATE GlobalFileConfig 
                    SET Value = @Value 
                    WHERE Section = 'COSTBREAKVIEW' 
                      AND Name = 'MODELS' 
                      AND [Key] = @Key";
                }
                else
                {
                    // Insert new
                    sql = @"
                    INSERT INTO GlobalFileConfig (Section, Name, [Key], Value) 
                    VALUES ('COSTBREAKVIEW', 'MODELS', @Key, @Value)";
                }

                int affectedRows = await databaseService.ExecuteAsync(sql, new { Key = costBreakName, Value = json });

                // Only a write that touched a row clears the JSON cache entry and the names cache.
                // With zero rows affected, the method returns false and both caches stay as they
                // were.
                if (affectedRows > 0)
                {
                    logger.LogInformation("✅ Successfully saved CostBreak '{Name}'", costBreakName);
                    globalFileConfigService.ClearJsonCache("COSTBREAKVIEW", "MODELS", costBreakName);
                    lock (_namesCacheLock)
                    {
                        _namesCache = null;
                    }
                    return true;
                }
                else
                {
                    logger.LogError("❌ Failed to save CostBreak '{Name}' - no rows affected", costBreakName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "❌ Exception while saving CostBreak '{Name}'", costBreakName);
                return false;
            }
        }
    }

    /// <summary>
    /// Deletes a cost break by name
    /// </summary>
    /// <param name="costBreakName">The name of the cost break to delete</param>
    /// <returns>True if the cost break was deleted, false otherwise</returns>
    public async Task<bool> DeleteCostBreakAsync(string costBreakName)
    {
        // An empty name returns false before the write lock is requested.
        if (string.IsNullOrEmpty(costBreakName))
        {
            logger.LogWarning("DeleteCostBreakAsync called with null or empty name");
            return false;
        }

        // Acquire exclusive lock for write operation (CostBreaks are stored in non-price-type tables)
        var lockResult = await semaphoreRepository.TryWaitAsync(
            CostBreakLockKey,
            SqlOperationType.Write,
            "DeleteCostBreakAsync",
            costBreakName);

        using (lockResult)
        {
            if (!lockResult.Acquired)
            {
                logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for Delete '{Name}'", costBreakName);
                return false;
            }

            try
            {
                logger.LogInformation("🗑️ Deleting CostBreak '{Name}'", costBreakName);

                string sql = @"
                DELETE FROM GlobalFileConfig 
                WHERE Section = 'COSTBREAKVIEW' 
                  AND Name = 'MODELS' 
                  AND [Key] = @Key";

                int affectedRows = await databaseService.ExecuteAsync(sql, new { Key = costBreakName });

                // A delete that matched nothing is logged as a warning, returns false and leaves
                // both caches untouched.
                if (affectedRows > 0)
                {
                    logger.LogInformation("✅ Successfully deleted CostBreak '{Name}'", costBreakName);
                    globalFileConfigService.ClearJsonCache("COSTBREAKVIEW", "MODELS", costBreakName);
                    lock (_namesCacheLock)
                    {
                        _namesCache = null;
                    }
                    return true;
                }
                else
                {
                    logger.LogWarning("⚠️ CostBreak '{Name}' not found for deletion", costBreakName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "❌ Exception while deleting CostBreak '{Name}'", costBreakName);
                return false;
            }
        }
    }

    /// <summary>
    /// Runs the legacy cleanup once per version. A missing setting reads as 1, which is below 2, so
    /// on the first call the deletes run and 2 is stored. Later calls read 2 and skip straight to
    /// returning true. It does not wait on the cost break semaphore.
    /// </summary>
    public async Task<bool> DoCostBreakGlobalFileConfigCleanup()
    {
        int currentVersion = 2;
        var lastVersion = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.CostBreakCleanupVersion, 1);
        if (lastVersion < currentVersion)
        {
            try
            {
                // remove unused legacy entries from GlobalFileConfig
                await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE Section = 'COSTBREAK' and ([Name] = 'Do Not Use' OR [Name] = 'Standard' OR [Name] = 'StandardCodes' OR [Name] = 'StandardCodesUS');");

                // remove unused legacy entries from GlobalFileConfig
                await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE Section = 'COSTBREAKVIEW' and [Name] = 'LEVELS' And ([Key] = 'Basic-10' OR [Key] = 'Basic-13');");

                // Clear JSON cache to force reload from database
                globalFileConfigService.ClearJsonCache("COSTBREAK", "");
                // The JSON cache entries for both sections touched by the deletes are cleared, and
                // then the names cache is dropped.
                globalFileConfigService.ClearJsonCache("COSTBREAKVIEW", "");

                lock (_namesCacheLock)
                {
                    _namesCache = null; // Invalidate cache
                }
            }
            catch (Exception)
            { }
            // The empty catch means the version is stored even when a delete threw, so a failed
            // cleanup is not retried on later calls. Both paths return true.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.CostBreakCleanupVersion, currentVersion.ToString());
            return true;
        }

        return true;
    }

    /// <summary>
    /// Updates cost break names in the database (fixes naming inconsistencies)
    /// </summary>
    public async Task UpdateCostBreakNamesAsync()
    {
        // Acquire exclusive lock for write operation (CostBreaks are stored in non-price-type tables)
        var lockResult = await semaphoreRepository.TryWaitAsync(
            CostBreakLockKey,
            SqlOperationType.Write,
            "UpdateCostBreakNamesAsync");

        using (lockResult)
        {
            if (!lockResult.Acquired)
            {
                logger.LogWarning("⏱️ Timeout acquiring CostBreak lock for UpdateNames");
                return;
            }

            try
            {
                // The write lock is held for the whole pass, so no lookup or save through this
                // class interleaves with the renaming.
                string sql = @"
                SELECT Section, Name, [Key], Value
                FROM GlobalFileConfig 
                WHERE Section = 'COSTBREAKVIEW' 
                  AND Name = 'MODELS'";

                // A null query result becomes an empty list, so the loop simply does nothing and
                // only the final cache clears run.
                List<GlobalFileConfig> configs = await databaseService.QueryAsync<GlobalFileConfig>(sql)
                    ?? new List<GlobalFileConfig>();

                foreach (GlobalFileConfig config in configs)
                {
                    // Each row has its own try, so a row with unreadable JSON is logged and the
                    // pass moves on to the next row.
                    try
                    {
                        var model = JsonConvert.DeserializeObject<CostBreakJSONModel>(config.Value);

                        // Rows whose JSON has no Name are left as they are.
                        if (model != null && !string.IsNullOrEmpty(model.Name))
                        {
                            // Check for mismatch
                            if (!config.Key.Equals(model.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                // Only names that differ beyond letter case are realigned. For
                                // example, key "Tier-A" with stored Name "TierA" is updated, while
                                // key "TIER" with Name "tier" is skipped.
                                logger.LogInformation("🔄 Updating CostBreak name from '{OldKey}' to '{NewName}'", config.Key, model.Name);

                                // Rewrites every STRATEGIES row whose text contains the model's
                                // stored name as its cost break level token, replacing it with
                                // the row key. Only the whole token ACTIONLEVEL~COSTBREAK<name>|
                                // is swapped, so longer names or other text that merely contains
                                // the name are left alone.
                                string updateStrategiesSql = @"UPDATE GlobalFileConfig 
                              SET Value = REPLACE(Value, 'ACTIONLEVEL~COSTBREAK' + @OldName + '|', 'ACTIONLEVEL~COSTBREAK' + @NewName + '|') 
                              WHERE Section = 'STRATEGIES' 
                                AND Value LIKE '%ACTIONLEVEL~COSTBREAK' + @OldName + '|%'";

                                // This runs before model.Name is overwritten below, because the
                                // old name is read from the model. For the example above, strategy
                                // text containing ACTIONLEVEL~COSTBREAKTierA| becomes
                                // ACTIONLEVEL~COSTBREAKTier-A|.
                                await databaseService.ExecuteAsync(updateStrategiesSql, new { OldName = model.Name, NewName = config.Key });

                                // Update
                                model.Name = config.Key;
                                // The model is re-serialized with the row key as its Name and a
                                // fresh local timestamp, so the row's JSON agrees with its key
                                // from now on.
                                model.LastUpdate = DateTime.Now;
                                config.Value = JsonConvert.SerializeObject(model);

                                string updateSql = @"UPDATE GlobalFileConfig 
                              SET Value = @Value 
                              WHERE Section = @Section 
                                AND Name = @Name 
                                AND [Key] = @Key";

                                // The UPDATE targets the row by the Section, Name and Key values
                                // it was read with, so only this one row's Value changes.
                                await databaseService.ExecuteAsync(updateSql, new
                                {
                                    config.Value,
                                    config.Section,
                                    config.Name,
                                    config.Key
                                });
                                // Only the renamed row's JSON cache entry is cleared here, and the
                                // broader clear after the loop covers the whole MODELS group.
                                globalFileConfigService.ClearJsonCache("COSTBREAKVIEW", "MODELS", config.Key);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "❌ Failed to update CostBreak name for key '{Key}'", config.Key);
                    }
                }

                // Clear cache since names may have changed
                globalFileConfigService.ClearJsonCache("COSTBREAKVIEW", "MODELS");
                // These clears run after every pass that gets past the query, even when no row
                // needed renaming.
                lock (_namesCacheLock)
                {
                    _namesCache = null;
                }
            }
            catch (Exception ex)
            {
                // Failures of the initial query or the final clears are only logged. The method
                // returns nothing, so callers cannot tell whether the pass completed.
                logger.LogError(ex, "❌ Exception during UpdateCostBreakNamesAsync");
            }
        }
    }
}
