/*
 * Keeps rounding schemes in memory and in SQL Server. Each scheme's rules are stored as ROUNDING
 * rows in GlobalFileConfig, and its generated price table is stored as a RoundingScheme header row
 * plus RoundingSchemeDetail rows. Saving, regenerating and validating all take the same path:
 * build RoundingSchemeData from a RoundingSchemeModel, have RoundingEngine generate levels up to
 * an upper limit, rewrite the header sums and the detail rows, rewrite the config rows, then store
 * a checksum. RefreshSchemeCacheAsync is the main entry point: it repairs names, loads and
 * validates every scheme into cachedSchemes, runs one-time migrations and re-selects the active
 * scheme. The cache, the active scheme and the default name are shared state that most changing
 * methods update before raising RoundingSchemeChanged.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using Dapper.FastCrud;
using AlveTro.ClassLibraries.DALREVORounding;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Helper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.Services;

/// <summary>
/// Lookups that read cachedSchemes (RoundingSchemeNames, RoundingSchemes, SchemeNameExists) return
/// empty results until RefreshSchemeCacheAsync or CreateNewSchemeAsync has filled the cache; the
/// model lookups then fall back to the database.
/// </summary>
public class RoundingSchemeService : IRoundingSchemeService
{
    private readonly ILogger<RoundingSchemeService> logger;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly DatabaseService databaseService;
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly IProgressUpdaterService progressUpdater;
    private readonly IKnownRoundingSchemeService knownRoundingSchemeService;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IRoundingSchemeChecksumService roundingSchemeChecksumService;
    /// <summary>
    /// Optional dependency; when it is absent, the null-conditional calls make saves skip the
    /// backup trigger.
    /// </summary>
    private readonly IAutoStrategyBackupService? autoStrategyBackupService;
    /// <summary>
    /// Created in the constructor and owned by this service; all rounding and level generation is
    /// delegated to it.
    /// </summary>
    private readonly RoundingEngine roundingEngine;
    /// <summary>
    /// Set only after the deduplication SQL in UpdateDatabaseAsync succeeds, so a failed run is
    /// attempted again on the next call.
    /// </summary>
    private bool updatedDatabase;
    /// <summary>
    /// Filled lazily by KnowSchemeNamesArray; an empty array means the names have not been resolved
    /// yet.
    /// </summary>
    private string[] knowSchemeNamesArray = Array.Empty<string>();
    /// <summary>
    /// In-memory list of loaded schemes; null means not loaded. RefreshSchemeCacheAsync and
    /// CreateNewSchemeAsync set it to null before reloading, while saves, renames and deletes patch
    /// its entries in place. Name checks against it ignore case.
    /// </summary>
    private List<RoundingSchemeModel>? cachedSchemes;
    /// <summary>
    /// Backing field for ActiveScheme. It normally points at an entry of cachedSchemes, so edits to
    /// that cache entry are visible through the active scheme; RepointActiveSchemeIfSameName
    /// restores that link when a separate copy became active.
    /// </summary>
    private RoundingSchemeModel? _activeScheme;
    /// <summary>
    /// Empty means the value has not yet been read from application settings;
    /// DefaultRoundingSchemeName loads it on first access.
    /// </summary>
    private string defaultRoundingSchemeName = string.Empty;

    /// <summary>
    /// Builds the RoundingEngine from the left-rounding factory delegate and this logger. It keeps
    /// only the first item of the progress updater configuration registered under this class name.
    /// </summary>
    public RoundingSchemeService(
        ILogger<RoundingSchemeService> logger,
        RoundingLeftServiceFactoryDelegate roundingLeftServiceFactoryDelegate,
        DatabaseService databaseService,
        IConnectionStringProvider connectionStringProvider,
        IKnownRoundingSchemeService knownRoundingSchemeService,
        IProgressService progressService,
        ApplicationSettingsService applicationSettingsService,
        IGlobalFileConfigService globalFileConfigService,
        IRoundingSchemeChecksumService roundingSchemeChecksumService,
        IAutoStrategyBackupService? autoStrategyBackupService = null)
    {
        this.autoStrategyBackupService = autoStrategyBackupService;
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;
        roundingEngine = new RoundingEngine(roundingLeftServiceFactoryDelegate, logger);
        this.databaseService = databaseService;
        this.connectionStringProvider = connectionStringProvider;
        this.knownRoundingSchemeService = knownRoundingSchemeService;
        this.globalFileConfigService = globalFileConfigService;
        this.roundingSchemeChecksumService = roundingSchemeChecksumService;
        var progressUpdaterConfiguration = progressService.GetProgressUpdaterConfiguration(nameof(RoundingSchemeService));
        progressUpdater = progressUpdaterConfiguration.Item1;
    }

    /// <summary>
    /// Names of every known scheme type except None, resolved through knownRoundingSchemeService;
    /// empty names are skipped. The array is computed on first access and reused afterwards. If no
    /// name resolves, it stays empty and is recomputed on every access.
    /// </summary>
    public string[] KnowSchemeNamesArray
    {
        get
        {
            if (knowSchemeNamesArray == null || knowSchemeNamesArray.Length == 0)
            {
                var list = new List<string>();
                foreach (KnownSchemeType type in Enum.GetValues(typeof(KnownSchemeType)))
                {
                    if (type == KnownSchemeType.None) continue;

                    string name = knownRoundingSchemeService.KnownRoundingSchemeName(type);
                    if (!string.IsNullOrEmpty(name)) list.Add(name);
                }
                knowSchemeNamesArray = list.ToArray();
            }
            return knowSchemeNamesArray;
        }
    }

    public RoundingSchemeModel ActiveScheme
    {
        // Resolution order: the stored active scheme; otherwise, when the cache holds schemes, the
        // scheme named by DefaultRoundingSchemeName; otherwise the first cached scheme. With an
        // empty or unloaded cache the getter returns null despite the non-nullable type, which is
        // why ActiveSchemeName and GenerateRoundingPointListFromActiveScheme test for null.
        get
        {
            if (_activeScheme != null)
                return _activeScheme;
            
            if (cachedSchemes?.Count > 0)
            {
                // Load from DefaultRoundingSchemeName first
                if (SchemeNameExists(DefaultRoundingSchemeName))
                {
                    // SchemeNameExists has just matched the name in the cache, so GetSchemeModel
                    // returns the cached instance itself rather than a new copy.
                    _activeScheme = GetSchemeModel(DefaultRoundingSchemeName);
                }
                else if (cachedSchemes?.Count > 0)
                {
                    // Fall back to first scheme if default not found
                    _activeScheme = GetSchemeModel(cachedSchemes[0].SchemeName);
                }
            }
            
            return _activeScheme!;
        }
        // Null is ignored, and so is the same reference. Otherwise the value is replaced by the
        // cached entry with the same name (ignoring case) when one exists, so the active scheme
        // shares its state with the cache. Example: active "A", value named "B" with a cached "B":
        // _activeScheme becomes the cached B, the default name becomes "B", and the event is
        // raised with "B".
        set
        {
            if (value != null && _activeScheme != value)
            {
                // "Not Set" is the previous name when nothing was active, so the first assignment
                // counts as a change unless the new scheme carries exactly that name.
                string previousSchemeName = _activeScheme?.SchemeName ?? "Not Set";
                _activeScheme = cachedSchemes?.FirstOrDefault(x => string.Equals(x.SchemeName, value.SchemeName, StringComparison.OrdinalIgnoreCase)) ?? value;
                string receivedSchemeName = _activeScheme?.SchemeName;
                // This check compares names ordinally and with case, while the cache lookup above
                // ignores case.
                if (previousSchemeName != receivedSchemeName)
                {
                    // An empty name on the resolved scheme falls back to the vendor default. The
                    // assignment goes through the DefaultRoundingSchemeName setter, so the choice
                    // is written to application settings before the event fires.
                    DefaultRoundingSchemeName = string.IsNullOrEmpty(receivedSchemeName) ? knownRoundingSchemeService.VendorDefaultRoundingSchemeName : receivedSchemeName;
                    RoundingSchemeChanged?.Invoke(this, new RoundingSchemeChangedEventArgs(DefaultRoundingSchemeName));
                }
            }
        }
    }

    /// <summary>
    /// Makes the given cache entry the active scheme when the current active scheme is a
    /// different object carrying the same scheme name.
    /// </summary>
    private void RepointActiveSchemeIfSameName(RoundingSchemeModel cachedEntry)
    {
        // Called after a save or a regeneration updates a cache entry. An active scheme that was a
        // separate copy, for example a model built from the database, is replaced by that entry so
        // it sees the new rules.
        if (_activeScheme != null && !ReferenceEquals(_activeScheme, cachedEntry)
            && string.Equals(_activeScheme.SchemeName, cachedEntry.SchemeName, StringComparison.OrdinalIgnoreCase))
        {
            _activeScheme = cachedEntry;
        }
    }

    /// <summary>
    /// Stored in application settings as the string form of the bool and read back with false as
    /// the default. Every set raises RoundingSchemeChanged with the active scheme name, even when
    /// the value does not change.
    /// </summary>
    public bool ApplyRoundingScheme
    {
        get => applicationSettingsService.GetValue(ApplicationSettingKey.ApplyRoundingScheme, false);
        set
        {
            applicationSettingsService.SetValue(ApplicationSettingKey.ApplyRoundingScheme, value.ToString());
            RoundingSchemeChanged?.Invoke(this, new RoundingSchemeChangedEventArgs(ActiveSchemeName));
        }
    }

    /// <summary>
    /// Reading this property can trigger the lazy resolution in the ActiveScheme getter.
    /// </summary>
    public string ActiveSchemeName => ActiveScheme?.SchemeName ?? string.Empty;
    public event EventHandler<RoundingSchemeChangedEventArgs>? RoundingSchemeChanged;

    /// <summary>
    /// Looks up the name in the cache first, then in the database, makes the scheme active and
    /// stores the name as the RoundingScheme setting. With isNameOnly true it only confirms that
    /// the scheme exists and changes nothing. Returns false when the scheme is missing or an
    /// exception occurs, and true otherwise.
    /// </summary>
    public async Task<bool> SetActiveSchemeNameAsync(string schemeName, bool isNameOnly = false)
    {
        try
        {
            if (string.IsNullOrEmpty(schemeName))
            {
                // The ActiveScheme setter ignores null, so an empty name returns true and leaves
                // both the current active scheme and the stored setting unchanged.
                ActiveScheme = null!;
                return true;
            }

            var scheme = await GetRoundingSchemeModelAsync(schemeName);
            if (scheme != null)
            {
                if (!isNameOnly)
                {
                    var previousScheme = _activeScheme;
                    ActiveScheme = scheme;
                    // Writes the caller's spelling to the setting that the setter also writes; the
                    // in-memory defaultRoundingSchemeName keeps the resolved spelling.
                    await applicationSettingsService.SetValueAsync(ApplicationSettingKey.RoundingScheme, schemeName);

                    // The setter only raises the event when the name changes; raise it here when
                    // a different instance of the same named scheme was set.
                    if (!ReferenceEquals(previousScheme, scheme)
                        && string.Equals(previousScheme?.SchemeName, scheme.SchemeName, StringComparison.OrdinalIgnoreCase))
                    {
                        RoundingSchemeChanged?.Invoke(this, new RoundingSchemeChangedEventArgs(schemeName, isNameOnly));
                    }
                }
                return true;
            }

            logger.LogWarning("Scheme not found: {SchemeName}", schemeName);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error setting active scheme: {SchemeName}", schemeName);
            return false;
        }
    }

    /// <summary>
    /// Two deletes run in one batch. The first keeps, for each set of identical ROUNDING rows
    /// (Section, Name, Key, Value), the row with the lowest Id; Ids 5 and 9 identical means 9 is
    /// deleted. The second covers the detail rows of every scheme: within one RoundingScheme_ID,
    /// rows with equal FromAmount, ToAmount and SetAmount are reduced to the one with the lowest
    /// LevelIndex, then the lowest ID. Callers pass this SQL through SqlMemoryGrant.Cap with the
    /// server's major version before running it.
    /// </summary>
    public string RemoveDuplicateRoundingSchemesSql => @"
    -- Remove duplicates from GlobalFileConfig
    WITH numbered AS (
        SELECT Id, ROW_NUMBER() OVER (PARTITION BY Section, Name, [Key], Value ORDER BY Id) as rn
        FROM GlobalFileConfig
        WHERE Section = 'ROUNDING'
    )
    DELETE FROM GlobalFileConfig
    WHERE Id IN (SELECT Id FROM numbered WHERE rn > 1);
    
    -- Remove duplicates from RoundingSchemeDetail
    WITH DetailNumbered AS (
        SELECT d.ID, 
               ROW_NUMBER() OVER (
                   PARTITION BY d.RoundingScheme_ID, d.FromAmount, d.ToAmount, d.SetAmount 
                   ORDER BY d.LevelIndex, d.ID
               ) as rn
        FROM RoundingSchemeDetail d
    )
    DELETE FROM RoundingSchemeDetail
    WHERE ID IN (SELECT ID FROM DetailNumbered WHERE rn > 1)";

    /// <summary>
    /// On first read, loads the RoundingScheme setting; if that is empty, it falls back to the
    /// vendor default and writes that back so later reads agree. The setter writes both the field
    /// and the setting without checking that the name exists and without raising an event.
    /// </summary>
    public string DefaultRoundingSchemeName
    {
        get
        {
            if (string.IsNullOrEmpty(defaultRoundingSchemeName))
            {
                defaultRoundingSchemeName = applicationSettingsService.GetValue(ApplicationSettingKey.RoundingScheme, string.Empty);

                if (string.IsNullOrEmpty(defaultRoundingSchemeName))
                {
                    defaultRoundingSchemeName = knownRoundingSchemeService.VendorDefaultRoundingSchemeName;
                    applicationSettingsService.SetValue(ApplicationSettingKey.RoundingScheme, defaultRoundingSchemeName);
                }
            }

            return defaultRoundingSchemeName;
        }
        set
        {
            defaultRoundingSchemeName = value;
            applicationSettingsService.SetValue(ApplicationSettingKey.RoundingScheme, value);
        }
    }

    /// <summary>
    /// Both list properties return new lists, so callers can change the lists without touching the
    /// cache; the scheme objects inside are shared with the cache. An unloaded cache gives an empty
    /// list.
    /// </summary>
    public List<string> RoundingSchemeNames => cachedSchemes?.ToList().Select(x => x.SchemeName).ToList() ?? new List<string>();

    public List<RoundingSchemeModel> RoundingSchemes => cachedSchemes?.ToList() ?? new List<RoundingSchemeModel>();

    public decimal RoundValue(decimal valueToRound, RoundingSchemeData schemeData)
    {
        // Calls the overload below and discards the drivers text and the max value.
        return RoundValue(valueToRound, schemeData, out _, out _);
    }

    public decimal RoundValue(decimal valueToRound, RoundingSchemeData schemeData, out string roundingDrivers, out decimal max)
    {
        // Delegates to RoundingEngine; this service adds no logic around the call.
        return roundingEngine.RoundValue(valueToRound, schemeData, out roundingDrivers, out max);
    }

    public List<RoundingLevel> GenerateRoundingLevelList(RoundingSchemeData schemeData, decimal upperLimit = 1000m)
    {
        var roundingLevels = new List<RoundingLevel>();
        // Runs the engine's level generation synchronously inside RunWithSplash under the title
        // "Building Rounding Points" and returns whatever list the lambda assigned; if the action
        // never runs, the empty list created above is returned. The callback moves the progress
        // bar only when UpdateBar is set but always updates the message. upperLimit is passed to
        // the engine unchanged and defaults to 1000.
        progressUpdater.RunWithSplash(() => roundingLevels = roundingEngine.GenerateRoundingLevelList(schemeData, upperLimit,
            progressInfo =>
            {
                if (progressInfo.UpdateBar)
                {
                    progressUpdater.SetSplashScreenProgress((double)progressInfo.Current, (double)progressInfo.Upper);
                }
                progressUpdater.SetSplashScreenState(progressInfo.Message, "");
            }), "Building Rounding Points");
        return roundingLevels;
    }

    public List<RoundingPoint> GenerateRoundingPointList(RoundingSchemeData schemeData, decimal upperLimit, DatabaseService databaseService)
    {
        // Static schemes have no rules to generate from, so their points come directly from the
        // stored detail rows of every header with that name, ordered by LevelIndex and marked with
        // driver "S". Other schemes regenerate their levels through the engine and map them field
        // by field. This method uses the databaseService argument, not the field.
        if (schemeData.StaticScheme)
        {
            string sql = "SELECT d.* FROM [RoundingSchemeDetail] d INNER JOIN [RoundingScheme] s on s.ID = d.RoundingScheme_ID  WHERE s.SchemeName = @SchemeName ORDER BY LevelIndex";
            // A null query result is replaced by an empty collection, so the check below only has
            // to test the count; no rows gives an empty list.
            var data = databaseService.Query<RoundingSchemeDetail>(sql, new { SchemeName = schemeData.SchemeName }) ?? [];
            if (data != null && data.Count > 0)
            {
                return data.OrderBy(x => x.LevelIndex).Select(x => new RoundingPoint
                {
                    Drivers = "S",
                    FromAmount = x.FromAmount,
                    ToAmount = x.ToAmount,
                    SetTo = x.SetAmount
                }).ToList();
            }
            return new List<RoundingPoint>();
        }
        else
        {
            return GenerateRoundingLevelList(schemeData, upperLimit).Select(x => new RoundingPoint()
            {
                FromAmount = x.FromValue,
                SetTo = x.SetValue,
                ToAmount = x.ToValue,
                Drivers = x.Drivers
            }).ToList();
        }
    }

    public List<RoundingPoint> GenerateRoundingPointListFromActiveScheme(decimal upperLimit)
    {
        // Returns an empty list with a warning when no scheme can be resolved. Increment rules are
        // applied to each point's SetTo after generation, through RoundingEngine.ApplyIncrement,
        // and only when the scheme has increment levels. Neither the stored nor the generated
        // table is changed.
        if (ActiveScheme == null)
        {
            logger.LogWarning("No active scheme available for generating rounding points");
            return new List<RoundingPoint>();
        }

        var schemeData = CreateSchemeDataFromRoundingSchemeModel(ActiveScheme);
        var roundingPoints = GenerateRoundingPointList(schemeData, upperLimit, databaseService);

        // Apply increment rounding if it's defined
        if (schemeData.RoundingIncrement.Count > 0)
        {
            foreach (var point in roundingPoints)
            {
                point.SetTo = RoundingEngine.ApplyIncrement(point.SetTo, schemeData);
            }
        }

        return roundingPoints;
    }

    private RoundingSchemeData CreateSchemeDataFromRoundingSchemeModel(RoundingSchemeModel model)
    {
        // Copies the scheme settings into the engine's input type. Each level list is copied with
        // ToList, so the engine gets new lists that share the same level objects; a null list
        // becomes an empty list.
        var data = new RoundingSchemeData
        {
            SchemeName = model.SchemeName,
            StaticScheme = model.StaticScheme,
            WholeDollarIgnore = model.WholeDollarIgnore,
            RangeRoundingEnabled = model.RangeRoundingEnabled,
            RoundingRight = model.RoundingRight?.ToList() ?? new List<RoundingLevel>(),
            RoundingLeft = model.RoundingLeft?.ToList() ?? new List<RoundingLevel>(),
            RoundingRollBack = model.RoundingRollBack?.ToList() ?? new List<RoundingLevel>(),
            RoundingIncrement = model.RoundingIncrement?.ToList() ?? new List<RoundingLevel>(),
            RoundingRange = model.RoundingRange?.ToList() ?? new List<RoundingLevel>(),
            MaximimRetail = model.MaximimRetail?.ToList() ?? new List<RoundingLevel>()
        };

        return data;
    }

    private void NotifySchemeListChanged(string schemeName = "")
    {
        // Raises RoundingSchemeChanged with an empty scheme name by default;
        // LoadAllSchemesFromGlobalFileConfigAsync calls it after it replaces the cache.
        RoundingSchemeChanged?.Invoke(this, new RoundingSchemeChangedEventArgs(schemeName));
    }

    public RoundingSchemeModel? GetSchemeModel(string schemeName)
    {
        try
        {
            // Returns the cached instance itself when the name is cached, so edits to the result
            // change the cache. Otherwise it builds a separate model from the lowest-ID
            // RoundingScheme header with that name and fills its rules from GlobalFileConfig; that
            // model is not added to the cache. Returns null when no header exists or anything
            // throws.
            if (SchemeNameExists(schemeName))
            {
                return cachedSchemes!.First(x => x.SchemeName.Equals(schemeName, StringComparison.OrdinalIgnoreCase));
            }

            var schemeOld = GetRoundingScheme(schemeName);
            if (schemeOld == null) return null;

            var model = new RoundingSchemeModel
            {
                SchemeName = schemeOld.SchemeName,
                CreateDate = schemeOld.CreateDate,
                LastUpdate = schemeOld.LastUpdate,
                RoundingScheme_ID = schemeOld.ID,
                KnownRoundingScheme = KnowSchemeNamesArray.Contains(schemeName, StringComparer.OrdinalIgnoreCase)
            };
            LoadSchemeConfiguration(model);
            return model;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading scheme model: {SchemeName}", schemeName);
            return null;
        }
    }

    public async Task<RoundingSchemeModel?> GetRoundingSchemeModelAsync(string schemeName)
    {
        try
        {
            // Async version of GetSchemeModel, with the same cache-first order and the same
            // separate model for uncached names. SetActiveSchemeNameAsync relies on getting the
            // cached reference back, because its event check compares references.
            if (SchemeNameExists(schemeName))
            {
                return cachedSchemes?.FirstOrDefault(x => x.SchemeName.Equals(schemeName, StringComparison.OrdinalIgnoreCase));
            }

            var schemeOld = await GetRoundingSchemeAsync(schemeName);
            if (schemeOld == null) return null;

            var model = new RoundingSchemeModel
            {
                SchemeName = schemeOld.SchemeName,
                CreateDate = schemeOld.CreateDate,
                LastUpdate = schemeOld.LastUpdate,
                RoundingScheme_ID = schemeOld.ID,
                KnownRoundingScheme = KnowSchemeNamesArray.Contains(schemeName, StringComparer.OrdinalIgnoreCase)
            };
            await LoadSchemeConfigurationAsync(model);
            return model;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading scheme model: {SchemeName}", schemeName);
            return null;
        }
    }

    private async Task SyncGlobalFileConfigForSchemeAsync(RoundingSchemeModel model)
    {
        try
        {
            // Rewrites every ROUNDING row of the scheme: all rows with the scheme name are deleted
            // first, then one row is inserted per setting. Keys: E holds the enabled-values text,
            // S marks a static scheme with an empty value, R and L levels use from|to keys, and B,
            // I, D and M levels also add the set value. Each value is the level's points joined by
            // '|'. Errors are logged and rethrown, so the callers' catch blocks decide the result.
            await globalFileConfigService.DeleteNameAsync("ROUNDING", model.SchemeName);

            var entries = new List<(string Key, string Value)>();
            if (!string.IsNullOrEmpty(model.EnabledValuesConfigText))
            {
                entries.Add(("E", model.EnabledValuesConfigText));
            }
            if (model.StaticScheme)
            {
                entries.Add(("S", string.Empty));
            }
            foreach (var level in model.RoundingRight ?? new List<RoundingLevel>())
            {
                // Example: a right level from 0.01 to 9.99 with points 0.49 and 0.99 becomes key
                // "R|0.01|9.99" with value "0.49|0.99".
                entries.Add((BuildLevelKey("R", level.FromValue, level.ToValue), JoinPoints(level.Points ?? new List<decimal>())));
            }
            foreach (var level in model.RoundingLeft ?? new List<RoundingLevel>())
            {
                entries.Add((BuildLevelKey("L", level.FromValue, level.ToValue), JoinPoints(level.Points ?? new List<decimal>())));
            }
            foreach (var level in model.RoundingRollBack ?? new List<RoundingLevel>())
            {
                // Example: a rollback level from 10 to 99.99 with set value 5 and no points
                // becomes key "B|10|99.99|5" with an empty value.
                entries.Add((BuildLevelKey("B", level.FromValue, level.ToValue, level.SetValue), JoinPoints(level.Points ?? new List<decimal>())));
            }
            foreach (var level in model.RoundingIncrement ?? new List<RoundingLevel>())
            {
                entries.Add((BuildLevelKey("I", level.FromValue, level.ToValue, level.SetValue), JoinPoints(level.Points ?? new List<decimal>())));
            }
            foreach (var level in model.RoundingRange ?? new List<RoundingLevel>())
            {
                entries.Add((BuildLevelKey("D", level.FromValue, level.ToValue, level.SetValue), JoinPoints(level.Points ?? new List<decimal>())));
            }
            foreach (var level in model.MaximimRetail ?? new List<RoundingLevel>())
            {
                entries.Add((BuildLevelKey("M", level.FromValue, level.ToValue, level.SetValue), JoinPoints(level.Points ?? new List<decimal>())));
            }

            // The delete above has already run, so a model with no settings leaves the scheme with
            // no ROUNDING rows at all.
            if (entries.Count == 0)
                return;

            foreach (var (key, value) in entries)
            {
                // Rows are inserted one statement at a time; an exception stops the loop and is
                // rethrown by the catch below.
                await databaseService.ExecuteAsync(
                    "INSERT INTO GlobalFileConfig ([Section], [Name], [Key], [Value]) VALUES ('ROUNDING', @Name, @Key, @Value)",
                    new { Name = model.SchemeName, Key = key, Value = value });
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error syncing GlobalFileConfig for scheme: {SchemeName}", model.SchemeName);
            throw;
        }
    }

    public async Task<bool> SaveSchemeModelAsync(RoundingSchemeModel schemeModel)
    {
        // Stores a scheme in one of two modes, chosen by whether a RoundingScheme header with this
        // name exists. Both modes regenerate the detail table from the model, rewrite the
        // GlobalFileConfig rows, update the cache and raise RoundingSchemeChanged. Returns false
        // on any exception; on the update path it returns whatever UpdateRoundingSchemeAsync
        // reported.
        try
        {
            var schemeData = CreateSchemeDataFromRoundingSchemeModel(schemeModel);
            var summary = await GetRoundingSchemeSummaryAsync(schemeModel.SchemeName);

            if (summary == null)
            {
                logger.LogInformation("Creating new scheme with full detail records: {SchemeName}", schemeModel.SchemeName);

                // New static schemes are generated up to 1000, other new schemes up to the
                // application's MaximumRetailValue. The value is also stored as the header's
                // UpperLimit, which later regenerations read back through GetUpperLimitAsync.
                var newUpperLimit = schemeModel.StaticScheme ? 1000m : applicationSettingsService.MaximumRetailValue;
                var newLevels = GenerateRoundingLevelList(schemeData, newUpperLimit);

                // The header stores the level count and the sums of from, to and set values;
                // validation later compares these with a fresh generation. Example: levels (0.01,
                // 0.99, 0.99) and (1.00, 1.99, 1.99) give FromSum 1.01, ToSum 2.98 and SetSum
                // 2.98.
                var fromSum = newLevels.Sum(l => l.FromValue);
                var toSum = newLevels.Sum(l => l.ToValue);
                var setSum = newLevels.Sum(l => l.SetValue);

                var schemeOldData = new List<RoundingSchemeOld>(1)
                {
                    new RoundingSchemeOld()
                    {
                        SchemeName = schemeModel.SchemeName,
                        CreateDate = DateTime.Now,
                        LastUpdate = DateTime.Now,
                        Levels = newLevels.Count,
                        FromSum = fromSum,
                        ToSum = toSum,
                        SetSum = setSum,
                        UpperLimit = newUpperLimit
                    }
                };

                await BulkMergeRoundingSchemeAsync(schemeOldData);

                // The ID is obtained by reading the header back by name, which returns the lowest
                // ID when several headers share the name.
                var createdScheme = await GetRoundingSchemeAsync(schemeModel.SchemeName);
                if (createdScheme == null)
                {
                    logger.LogError("Failed to retrieve newly created scheme: {SchemeName}", schemeModel.SchemeName);
                    return false;
                }

                // Checked before inserting: detail rows already attached to a header with the same
                // name are counted here.
                if (await HasDuplicateRoundingPointsAsync(schemeModel.SchemeName))
                {
                    logger.LogWarning("   🗑️  Found duplicates in newly created scheme - cleaning before insert");
                    await RemoveDuplicateRoundingPointsAsync(schemeModel.SchemeName);
                }

                if (newLevels.Count > 0)
                {
                    // LevelIndex is 1-based and follows the generator's order, so the first level
                    // gets 1.
                    var detailRecords = newLevels.Select((level, index) => new RoundingSchemeDetail
                    {
                        RoundingScheme_ID = createdScheme.ID,
                        LevelIndex = index + 1,
                        FromAmount = level.FromValue,
                        ToAmount = level.ToValue,
                        SetAmount = level.SetValue
                    }).ToList();

                    await BulkInsertRoundingSchemeDetailAsync(detailRecords, createdScheme.ID);
                    logger.LogInformation("Created new scheme {SchemeName} with {Count} detail records",
                        schemeModel.SchemeName, detailRecords.Count);

                    if (await HasDuplicateRoundingPointsAsync(schemeModel.SchemeName))
                    {
                        logger.LogError("   ❌ Duplicates detected after insert! Cleaning...");
                        var removedAfterInsert = await RemoveDuplicateRoundingPointsAsync(schemeModel.SchemeName);
                        logger.LogWarning("   🗑️  Removed {Count} duplicate records after insert", removedAfterInsert);
                    }
                }

                // Reached only when everything above succeeded; if the header or detail writes
                // throw, no config rows are written for the new scheme.
                await SyncGlobalFileConfigForSchemeAsync(schemeModel);

                // The model is added only when no cached entry has its name, and the model object
                // itself becomes the cache entry, with the ID and dates taken from the stored
                // header.
                cachedSchemes ??= new List<RoundingSchemeModel>();
                if (!cachedSchemes.Any(x => string.Equals(x.SchemeName, schemeModel.SchemeName, StringComparison.OrdinalIgnoreCase)))
                {
                    schemeModel.RoundingScheme_ID = createdScheme.ID;
                    schemeModel.CreateDate = createdScheme.CreateDate;
                    schemeModel.LastUpdate = createdScheme.LastUpdate;
                    cachedSchemes.Add(schemeModel);
                }

                RoundingSchemeChanged?.Invoke(this, new RoundingSchemeChangedEventArgs(schemeModel.SchemeName));
                autoStrategyBackupService?.TriggerBackup("rounding-save");
                return true;
            }

            logger.LogInformation("Updating existing scheme: {SchemeName}", schemeModel.SchemeName);

            // Update path: duplicates are cleared first, the table is regenerated up to the
            // header's stored UpperLimit (1000 when missing or not positive), and
            // UpdateRoundingSchemeAsync replaces the header and the details.
            if (await HasDuplicateRoundingPointsAsync(schemeModel.SchemeName))
            {
                logger.LogWarning("   🗑️  Found duplicates in existing scheme - cleaning before update");
                var removed = await RemoveDuplicateRoundingPointsAsync(schemeModel.SchemeName);
                logger.LogInformation("   ✅ Removed {Count} duplicate records", removed);
            }

            var upperLimit = await GetUpperLimitAsync(schemeModel.SchemeName);
            var roundingLevels = GenerateRoundingLevelList(schemeData, upperLimit);
            var updated = await UpdateRoundingSchemeAsync(summary, roundingLevels);

            if (await HasDuplicateRoundingPointsAsync(schemeModel.SchemeName))
            {
                logger.LogError("   ❌ Duplicates detected after update! This should not happen.");
                var removedAfterUpdate = await RemoveDuplicateRoundingPointsAsync(schemeModel.SchemeName);
                logger.LogWarning("   🗑️  Removed {Count} duplicate records after update", removedAfterUpdate);
            }

            await SyncGlobalFileConfigForSchemeAsync(schemeModel);

            // The checksum is built from the config rows just written plus the generated levels
            // and the upper limit, so that ValidateSchemeIntegrityAsync can compare against it
            // later. A failed store only logs a warning.
            if (updated)
            {
                const string configSql =
                    "SELECT * FROM GlobalFileConfig WHERE [Section] = 'ROUNDING' AND [Name] = @SchemeName ORDER BY [Key]";
                var configRecords = (await databaseService.QueryAsync<GlobalFileConfig>(
                    configSql, new { SchemeName = schemeModel.SchemeName }, 600, false))?.ToList();
                var checksum = RoundingSchemeHasher.CreateChecksum(
                    schemeModel.SchemeName, configRecords ?? new List<GlobalFileConfig>(), roundingLevels, upperLimit);
                if (!await roundingSchemeChecksumService.StoreChecksumAsync(checksum))
                {
                    logger.LogWarning("⚠️ Failed to save checksum for scheme: {SchemeName}", schemeModel.SchemeName);
                }
            }

            // Copies the saved settings onto the cached entry instead of replacing it, so other
            // holders of that object, including the active scheme, see the new rules. The lists
            // are assigned by reference, so the cache now shares them with schemeModel.
            if (cachedSchemes != null)
            {
                var schemeRecord = cachedSchemes.FirstOrDefault(x => string.Equals(x.SchemeName, schemeModel.SchemeName, StringComparison.OrdinalIgnoreCase));
                if (schemeRecord != null)
                {
                    schemeRecord.EnabledValuesConfigText = schemeModel.EnabledValuesConfigText;
                    schemeRecord.StaticScheme = schemeModel.StaticScheme;
                    schemeRecord.WholeDollarIgnore = schemeModel.WholeDollarIgnore;
                    schemeRecord.RangeRoundingEnabled = schemeModel.RangeRoundingEnabled;
                    schemeRecord.RollbackDigitEnabled = schemeModel.RollbackDigitEnabled;
                    schemeRecord.RoundingRight = schemeModel.RoundingRight;
                    schemeRecord.RoundingLeft = schemeModel.RoundingLeft;
                    schemeRecord.RoundingIncrement = schemeModel.RoundingIncrement;
                    schemeRecord.RoundingRange = schemeModel.RoundingRange;
                    schemeRecord.RoundingRollBack = schemeModel.RoundingRollBack;
                    schemeRecord.MaximimRetail = schemeModel.MaximimRetail;
                    schemeRecord.LastUpdate = DateTime.Now;
                    RepointActiveSchemeIfSameName(schemeRecord);
                }
            }

            RoundingSchemeChanged?.Invoke(this, new RoundingSchemeChangedEventArgs(schemeModel.SchemeName));
            // The backup is triggered only when the detail table was actually rewritten, while the
            // change event above fires either way.
            if (updated)
            {
                autoStrategyBackupService?.TriggerBackup("rounding-save");
            }
            return updated;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving scheme model: {SchemeName}", schemeModel.SchemeName);
            return false;
        }
    }

    public async Task<bool> UpdateSchemeModelAsync(RoundingSchemeModel schemeModel, List<RoundingLevel> roundingLevels)
    {
        try
        {
            // Writes levels supplied by the caller, without regenerating them and without touching
            // GlobalFileConfig. A missing header gives a null summary, which
            // UpdateRoundingSchemeAsync turns into false.
            var summary = await GetRoundingSchemeSummaryAsync(schemeModel.SchemeName);
            return await UpdateRoundingSchemeAsync(summary!, roundingLevels);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating scheme model: {SchemeName}", schemeModel.SchemeName);
            return false;
        }
    }

    private void LoadSchemeConfiguration(RoundingSchemeModel model)
    {
        // Reads the scheme's ROUNDING rows ordered by Key and passes them to
        // RoundingSchemeConfigParser with the current MaximumRetailValue. Errors are logged and
        // swallowed, so the model may come back with only its header fields set.
        try
        {
            const string sql = "SELECT * FROM GlobalFileConfig WHERE [Section] = 'ROUNDING' AND [Name] = @SchemeName ORDER BY [Key]";
            var configRecords = databaseService.Query<GlobalFileConfig>(sql, new { SchemeName = model.SchemeName }, 600, false)?.ToList();
            if (configRecords == null)
            {
                logger.LogWarning("No configuration records found for scheme: {SchemeName}", model.SchemeName);
                return;
            }

            ProcessConfigurationRecords(model, configRecords);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading configuration for scheme: {SchemeName}", model.SchemeName);
        }
    }

    private async Task LoadSchemeConfigurationAsync(RoundingSchemeModel model)
    {
        // Async version of LoadSchemeConfiguration, with the same query, ordering and error
        // handling.
        try
        {
            const string sql = "SELECT * FROM GlobalFileConfig WHERE [Section] = 'ROUNDING' AND [Name] = @SchemeName ORDER BY [Key]";
            var configRecords = (await databaseService.QueryAsync<GlobalFileConfig>(sql, new { SchemeName = model.SchemeName }, 600, false))?.ToList();
            if (configRecords == null)
            {
                logger.LogWarning("No configuration records found for scheme: {SchemeName}", model.SchemeName);
                return;
            }

            ProcessConfigurationRecords(model, configRecords);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading configuration for scheme: {SchemeName}", model.SchemeName);
        }
    }

    private void ProcessConfigurationRecords(RoundingSchemeModel model, List<GlobalFileConfig> configRecords)
    {
        // The one place where parsing is tied to the current MaximumRetailValue; both loaders
        // share it.
        RoundingSchemeConfigParser.PopulateModelFromConfig(model, configRecords, applicationSettingsService.MaximumRetailValue);
    }

    /// <summary>
    /// Validates scheme integrity using a two-layer approach:
    /// Layer 1 (Fast): Check configuration checksum - if match, scheme is unchanged
    /// Layer 2 (Full): Generate points and compare against database
    /// </summary>
    private async Task<SchemeValidationResult> ValidateSchemeIntegrityAsync(
        string schemeName,
        RoundingSchemeModel model)
    {
        try
        {
            // The stored checksum is fetched first because its UpperLimit also drives the full
            // check further down.
            var storedChecksum = await roundingSchemeChecksumService.GetChecksumAsync(schemeName);

            // Load configuration records and compute their hash before the fast-path check.
            var configRecords = await databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT * FROM GlobalFileConfig WHERE [Section] = 'ROUNDING' AND [Name] = @SchemeName ORDER BY [Key]",
                new { SchemeName = schemeName }, 600, false);

            // A scheme with no config rows cannot be regenerated from its rules, so it is reported
            // invalid immediately.
            if (configRecords == null || configRecords.Count == 0)
            {
                return new SchemeValidationResult
                {
                    IsValid = false,
                    Reason = "No configuration records found in GlobalFileConfig",
                    Layer = "Fast-Path"
                };
            }

            var currentConfigHash = RoundingSchemeHasher.CalculateConfigurationHash(configRecords);

            // LAYER 1: Fast path - checksum comparison on the configuration actually in the database
            if (storedChecksum != null && !RoundingSchemeHasher.NeedsRegeneration(storedChecksum, currentConfigHash))
            {
                logger.LogDebug("   ✅ Fast-path validation passed for {SchemeName} - checksum matches", schemeName);
                return new SchemeValidationResult
                {
                    IsValid = true,
                    Reason = "Configuration checksum matches - no changes detected",
                    Layer = "Fast-Path"
                };
            }

            // LAYER 2: Full validation - database content vs the database's own configuration
            var dbSummary = await GetRoundingSchemeSummaryAsync(schemeName);
            // Reaching this point means that no checksum exists or that the configuration has
            // changed since the checksum was stored.
            if (dbSummary == null)
            {
                return new SchemeValidationResult
                {
                    IsValid = false,
                    Reason = "No database summary record found - scheme needs initial creation",
                    Layer = "Database-Check"
                };
            }

            // Duplicate detail rows would distort the count and the sums, so they fail the check
            // before any generation work.
            if (await HasDuplicateRoundingPointsAsync(schemeName))
            {
                return new SchemeValidationResult
                {
                    IsValid = false,
                    Reason = "Duplicate rounding points detected - database corrupted",
                    Layer = "Database-Check"
                };
            }

            // Require a minimum record count before expensive generation
            if (dbSummary.Count < 10)
            {
                // Fewer than 10 stored levels is treated as a broken table, and no generation is
                // done to confirm it.
                return new SchemeValidationResult
                {
                    IsValid = false,
                    Reason = $"Insufficient records in database (Count: {dbSummary.Count})",
                    Layer = "Database-Check"
                };
            }

            // LAYER 3: Generate expected points up to the upper limit recorded with the checksum.
            var upperLimit = storedChecksum?.UpperLimit ?? 1000m;
            // The checksum's limit takes priority; without a checksum, 1000 is used, and a
            // non-positive stored limit falls back to MaximumRetailValue.
            if (upperLimit <= 0) upperLimit = applicationSettingsService.MaximumRetailValue;

            var schemeData = CreateSchemeDataFromRoundingSchemeModel(model);
            var expectedLevels = GenerateRoundingLevelList(schemeData, upperLimit);

            var expectedFromSum = expectedLevels.Sum(l => l.FromValue);
            var expectedToSum = expectedLevels.Sum(l => l.ToValue);
            var expectedSetSum = expectedLevels.Sum(l => l.SetValue);

            // Sums match when they differ by strictly less than 0.01. Example: a stored SetSum of
            // 1234.56 against an expected 1234.555 differs by 0.005 and passes; against 1234.57 it
            // differs by exactly 0.01 and fails. The level count must match exactly.
            const decimal tolerance = 0.01m;
            var fromSumValid = Math.Abs(dbSummary.FromSum - expectedFromSum) < tolerance;
            var toSumValid = Math.Abs(dbSummary.ToSum - expectedToSum) < tolerance;
            var setSumValid = Math.Abs(dbSummary.SetSum - expectedSetSum) < tolerance;
            var countValid = dbSummary.Count == expectedLevels.Count;

            if (!fromSumValid || !toSumValid || !setSumValid || !countValid)
            {
                return new SchemeValidationResult
                {
                    IsValid = false,
                    Reason = $"Full validation failed - FromSum:{fromSumValid}, ToSum:{toSumValid}, SetSum:{setSumValid}, Count:{countValid}",
                    Layer = "Full-Validation"
                };
            }

            // All checks passed - store/update checksum for future fast-path checks
            if (storedChecksum == null || RoundingSchemeHasher.NeedsRegeneration(storedChecksum, currentConfigHash))
            {
                // Written only after the full check has passed, and only when the checksum is
                // missing or out of date, so the next validation of an unchanged configuration can
                // take the fast path.
                var newChecksum = RoundingSchemeHasher.CreateChecksum(
                    schemeName, configRecords, expectedLevels, upperLimit);
                await roundingSchemeChecksumService.StoreChecksumAsync(newChecksum);
                logger.LogInformation("   ✅ Created/updated checksum for {SchemeName}", schemeName);
            }

            return new SchemeValidationResult
            {
                IsValid = true,
                Reason = "Full validation passed - database matches expected values",
                Layer = "Full-Validation"
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error during integrity validation for {SchemeName}", schemeName);
            // Errors are reported as invalid, which makes LoadAllSchemesFromGlobalFileConfigAsync
            // regenerate the scheme.
            return new SchemeValidationResult
            {
                IsValid = false,
                Reason = $"Exception during validation: {ex.Message}",
                Layer = "Error"
            };
        }
    }

    /// <summary>
    /// Helper class to track validation results with detailed reasons
    /// </summary>
    private class SchemeValidationResult
    {
        public bool IsValid { get; set; }
        public string Reason { get; set; } = "";
        /// <summary>
        /// Names the stage that produced the result, such as "Fast-Path", "Database-Check",
        /// "Full-Validation", "Consolidation" or "Error"; it is only logged.
        /// </summary>
        public string Layer { get; set; } = "";
    }

    private async Task<Result<bool>> LoadAllSchemesFromGlobalFileConfigAsync(string specificScheme = "", bool suppressNotification = false)
    {
        // The full load used by RefreshSchemeCacheAsync and CreateNewSchemeAsync. It deduplicates
        // config and detail rows, merges duplicate headers, then loads each distinct ROUNDING
        // name, validates it and regenerates it when invalid, adds the known schemes and replaces
        // cachedSchemes. Only a full load (empty specificScheme) that finds at least one scheme
        // returns success; every other path reaches the throw and returns a failure result,
        // leaving the cache unchanged.
        try
        {
            List<RoundingSchemeModel> schemes = new List<RoundingSchemeModel>();
            // Returns the number of rows deleted by both statements of the batch together.
            var removedDuplicates = await databaseService.ExecuteAsync(SqlMemoryGrant.Cap(RemoveDuplicateRoundingSchemesSql, await databaseService.GetSqlServerMajorVersionAsync()));
            if (removedDuplicates > 0)
            {
                logger.LogInformation("✅ Removed {Count} duplicate records", removedDuplicates);
            }
            await databaseService.ExecuteAsync(@"
            UPDATE GlobalFileConfig 
            SET Name = TRIM(Name) 
            WHERE [Section] = 'ROUNDING' AND [Name] <> TRIM([Name])");

            // Merge RoundingScheme header rows that differ only by surrounding spaces.
            // Returns the names that were consolidated.
            var consolidatedSchemes = await ConsolidateDuplicateSchemeHeadersAsync();

            // DISTINCT over config names, so a scheme that has a header but no ROUNDING rows is
            // not loaded here.
            var schemeNamesSql = "SELECT DISTINCT [Name] FROM GlobalFileConfig WHERE [Section] = 'ROUNDING' ORDER BY [Name]";
            var schemeNames = await databaseService.QueryAsync<string>(schemeNamesSql) ?? new List<string>();

            // Without a specific name, known schemes are left out here and handled by
            // LoadKnownSchemesAsync below; with a specific name, only that name is processed,
            // matched while ignoring case.
            var schemesToValidate = string.IsNullOrEmpty(specificScheme)
                ? schemeNames.Where(x => !KnowSchemeNamesArray.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList()
                : schemeNames.Where(x => x.Equals(specificScheme, StringComparison.OrdinalIgnoreCase)).ToList();

            // Track validation results
            var totalValidated = 0;
            var needsUpdate = 0;
            var validated = 0;
            var failed = 0;

            foreach (var schemeName in schemesToValidate)
            {
                totalValidated++;

                try
                {
                    var model = await GetRoundingSchemeModelAsync(schemeName);
                    if (model != null)
                    {
                        // Schemes loaded here are treated as user schemes, since known ones were
                        // filtered out above unless they were requested by name.
                        model.KnownRoundingScheme = false;

                        SchemeValidationResult validationResult;
                        // consolidatedSchemes ignores case, so a header merge forces regeneration
                        // even when the config name differs from the header name in case.
                        if (consolidatedSchemes.Contains(schemeName))
                        {
                            // A duplicate header was merged into this scheme; rebuild it instead of
                            // validating the existing rows.
                            validationResult = new SchemeValidationResult
                            {
                                IsValid = false,
                                Reason = "Duplicate RoundingScheme header rows were consolidated",
                                Layer = "Consolidation"
                            };
                        }
                        else
                        {
                            validationResult = await ValidateSchemeIntegrityAsync(schemeName, model);
                        }

                        if (!validationResult.IsValid)
                        {
                            needsUpdate++;
                            logger.LogWarning("   ⚠️  Validation FAILED ({Layer}): {Reason}",
                                validationResult.Layer, validationResult.Reason);

                            // Regenerate the scheme
                            await ValidateAndUpdateSchemeAsync(model);

                            // Re-verify after update
                            var verificationResult = await ValidateSchemeIntegrityAsync(schemeName, model);
                            if (!verificationResult.IsValid)
                            {
                                failed++;
                                logger.LogError("   ❌ Scheme {SchemeName} STILL invalid after regeneration: {Reason}",
                                    schemeName, verificationResult.Reason);

                                // Log detailed diagnostics
                                await LogDetailedValidationDiagnosticsAsync(schemeName, model);
                            }
                            else
                            {
                                validated++;
                                logger.LogInformation("   ✅ Scheme {SchemeName} regenerated and validated successfully", schemeName);
                            }
                        }
                        else
                        {
                            validated++;
                            logger.LogDebug("   ✅ Scheme {SchemeName} passed {Layer} validation", schemeName, validationResult.Layer);
                        }

                        // The model is cached whether it validated, was regenerated or still
                        // failed; only schemes whose model could not be loaded are left out.
                        schemes.Add(model);
                    }
                    else
                    {
                        failed++;
                        logger.LogWarning("   ❌ Failed to load scheme model for: {SchemeName}", schemeName);
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    logger.LogError(ex, "   ❌ Error loading scheme: {SchemeName}", schemeName);
                }
            }

            // Log validation summary
            logger.LogInformation("========================================");
            logger.LogInformation("📊 ROUNDING VALIDATION SUMMARY:");
            logger.LogInformation("   Total Processed: {Total}", totalValidated);
            logger.LogInformation("   ✅ Valid/Updated: {Valid}", validated);
            logger.LogInformation("   ⚠️  Needed Update: {NeedsUpdate}", needsUpdate);
            logger.LogInformation("   ❌ Failed: {Failed}", failed);
            logger.LogInformation("========================================");

            if (string.IsNullOrEmpty(specificScheme))
            {
                // Adds the known schemes to the same list, creating or repairing their database
                // rows as needed.
                await LoadKnownSchemesAsync(schemes);
            }

            if (string.IsNullOrEmpty(specificScheme) && schemes.Count > 0)
            {
                // A copy of the local list becomes the cache, so later changes to schemes do not
                // affect it.
                cachedSchemes = schemes.ToList();
                if (!suppressNotification)
                {
                    NotifySchemeListChanged();
                }
                return Result<bool>.Success(true);
            }

            throw new Exception("No schemes found");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting all schemes");
            return Result<bool>.Failure("Error getting all schemes: " + ex.Message);
        }
    }

    /// <summary>
    /// Merges RoundingScheme headers whose names are equal after LTRIM/RTRIM. The lowest ID for
    /// each trimmed name is kept, the detail rows of the others are moved onto it, the other
    /// headers are deleted, and stored names are trimmed. The final SELECT returns one row per
    /// removed header; for example, (A, 3, 8) means header 8 was merged into header 3.
    /// </summary>
    internal const string ConsolidateDuplicateSchemeHeadersSql = @"
    SET NOCOUNT ON;

    WITH Headers AS (
        SELECT ID,
               FIRST_VALUE(LTRIM(RTRIM(SchemeName))) OVER (PARTITION BY LTRIM(RTRIM(SchemeName)) ORDER BY ID) AS Name,
               MIN(ID) OVER (PARTITION BY LTRIM(RTRIM(SchemeName))) AS KeepId
        FROM RoundingScheme
    )
    SELECT Name, KeepId, ID AS RemoveId
    INTO #DuplicateHeaders
    FROM Headers
    WHERE ID <> KeepId;

    UPDATE d
    SET RoundingScheme_ID = x.KeepId
    FROM RoundingSchemeDetail d
    INNER JOIN #DuplicateHeaders x ON x.RemoveId = d.RoundingScheme_ID;

    DELETE s
    FROM RoundingScheme s
    INNER JOIN #DuplicateHeaders x ON x.RemoveId = s.ID;

    -- '<>' ignores trailing spaces exactly like '=', so compare byte lengths to find names that need trimming.
    UPDATE RoundingScheme
    SET SchemeName = LTRIM(RTRIM(SchemeName))
    WHERE DATALENGTH(SchemeName) <> DATALENGTH(LTRIM(RTRIM(SchemeName)));

    SELECT Name, KeepId, RemoveId
    FROM #DuplicateHeaders
    ORDER BY Name, RemoveId;

    DROP TABLE #DuplicateHeaders;";

    /// <summary>
    /// Merges RoundingScheme header rows whose names differ only by surrounding spaces into
    /// the row with the lowest ID, moves their detail rows to it, trims the stored names and
    /// returns the names of the schemes that were merged.
    /// </summary>
    private async Task<HashSet<string>> ConsolidateDuplicateSchemeHeadersAsync()
    {
        // Returns an empty set when nothing was merged or when the SQL failed. Errors are logged
        // and not rethrown, so loading continues. Several removed IDs for one kept header are
        // grouped into one log line, such as "removed 8,12".
        var consolidated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var rows = await databaseService.QueryAsync<(string Name, int KeepId, int RemoveId)>(
                ConsolidateDuplicateSchemeHeadersSql, null, 600);

            if (rows == null || rows.Count == 0)
            {
                return consolidated;
            }

            // Grouping by both the name and the kept ID produces one log entry per merged scheme,
            // with all of its removed IDs.
            foreach (var group in rows.GroupBy(r => (Name: r.Name, KeepId: r.KeepId), r => r.RemoveId))
            {
                consolidated.Add(group.Key.Name);
                logger.LogWarning("🧹 Consolidated duplicate RoundingScheme header(s) for {SchemeName}: kept ID {KeepId}, removed {RemovedIds}",
                    group.Key.Name, group.Key.KeepId, string.Join(",", group));
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error consolidating duplicate RoundingScheme headers");
        }

        return consolidated;
    }

    private async Task LogDetailedValidationDiagnosticsAsync(
        string schemeName,
        RoundingSchemeModel model)
    {
        // Errors are logged and swallowed, so diagnostics cannot stop the loop that called them.
        try
        {
            await GetRoundingSchemeSummaryAsync(schemeName);
            await roundingSchemeChecksumService.GetChecksumAsync(schemeName);

            // Generate what we expect
            var schemeData = CreateSchemeDataFromRoundingSchemeModel(model);
            GenerateRoundingLevelList(schemeData, 1000m);

            var dbMaxQuery = @"
            SELECT COUNT(*) as Cnt, 
                   MIN(FromAmount) as MinFrom,
                   MAX(ToAmount) as MaxTo,
                   SUM(FromAmount) as FromSum,
                   SUM(ToAmount) as ToSum,
                   SUM(SetAmount) as SetSum
            FROM RoundingSchemeDetail d 
            INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID 
            WHERE s.SchemeName = @SchemeName AND d.ToAmount <= 1000";

            await databaseService.QueryFirstOrDefaultAsync<(int, decimal, decimal, decimal, decimal, decimal)>(
                dbMaxQuery, new { SchemeName = schemeName });

            var duplicateQuery = @"
    SELECT d.FromAmount, d.ToAmount, d.SetAmount, COUNT(*) as DuplicateCount
    FROM RoundingSchemeDetail d
    INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID
    WHERE s.SchemeName = @SchemeName
    GROUP BY d.FromAmount, d.ToAmount, d.SetAmount
    HAVING COUNT(*) > 1
    ORDER BY d.FromAmount";

            await databaseService.QueryAsync<(decimal FromAmount, decimal ToAmount, decimal SetAmount, int DuplicateCount)>(
                duplicateQuery, new { SchemeName = schemeName });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error generating detailed diagnostics for {SchemeName}", schemeName);
        }
    }

    /// <summary>
    /// True when the stored rounding table of the scheme named <paramref name="schemeName"/>
    /// needs to be regenerated.
    /// </summary>
    /// <param name="validationLimit">
    /// A non-positive value forces full validation; otherwise only the highest stored point
    /// up to the expected maximum is checked.
    /// </param>
    private async Task<bool> IsSchemeUpdateNeededAsync(string schemeName, decimal validationLimit = 1000m)
    {
        try
        {
            // Order of checks: a blank name never needs an update; a missing header or duplicate
            // points always do; a scheme without config rows does not, since there is nothing to
            // generate from; after that, the limit chooses full or fast validation. Any exception
            // answers true.
            if (string.IsNullOrWhiteSpace(schemeName))
            {
                return false;
            }

            var summary = await GetRoundingSchemeSummaryAsync(schemeName);
            if (summary == null)
            {
                return true;
            }

            if (await HasDuplicateRoundingPointsAsync(schemeName))
            {
                return true;
            }

            var configRecords = await databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT * FROM GlobalFileConfig WHERE [Section] = 'ROUNDING' AND [Name] = @SchemeName",
                new { SchemeName = schemeName }, 600, false);

            if (configRecords == null || configRecords.Count == 0)
            {
                return false;
            }

            if (validationLimit <= 0)
            {
                return await NeedsFullValidationAsync(schemeName, summary);
            }

            return await NeedsFastValidationAsync(schemeName, summary, validationLimit);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error determining if scheme needs update: {SchemeName}", schemeName);
            return true;
        }
    }

    private async Task<bool> NeedsFastValidationAsync(string schemeName, RoundingSchemeSummary summary, decimal limit)
    {
        // Compares only the highest stored ToAmount at or below the expected maximum. Example:
        // with an expected maximum of 999.99, rows up to 999.99 pass; a table ending at 499.99
        // differs by 500 and needs an update; no rows in range also needs an update. Errors answer
        // true.
        try
        {
            var model = await GetRoundingSchemeModelAsync(schemeName);
            if (model == null)
            {
                logger.LogWarning("   ⚠️  Could not load scheme model");
                return true;
            }

            var expectedMaxTo = CalculateExpectedMaxFromConfiguration(model, limit);

            const string maxToSql = @"
        SELECT MAX(ToAmount) as MaxTo
        FROM RoundingSchemeDetail d
        INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID
        WHERE s.SchemeName = @SchemeName AND d.ToAmount <= @Limit";

            var dbMaxTo = await databaseService.QueryFirstOrDefaultAsync<decimal?>(
                maxToSql,
                new { SchemeName = schemeName, Limit = expectedMaxTo });

            if (!dbMaxTo.HasValue)
            {
                logger.LogWarning("   ⚠️  No data found in range (≤{Limit:F2}) - needs update", expectedMaxTo);
                return true;
            }

            const decimal tolerance = 0.01m;
            var maxDifference = Math.Abs(dbMaxTo.Value - expectedMaxTo);
            var needsUpdate = maxDifference > tolerance;

            if (needsUpdate)
            {
                logger.LogInformation("   ⚠️  Fast validation FAILED: DB Max={DbMax:F2}, Expected={ExpectedMax:F2}, Diff={Diff:F2}",
                    dbMaxTo.Value, expectedMaxTo, maxDifference);
            }

            return needsUpdate;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error in fast validation for {SchemeName}", schemeName);
            return true;
        }
    }

    private decimal CalculateExpectedMaxFromConfiguration(RoundingSchemeModel model, decimal fallbackLimit)
    {
        try
        {
            // Takes the largest ToValue across all six level lists. When no list has levels, it
            // uses the smaller of fallbackLimit and MaximumRetailValue; a larger configured
            // maximum is capped at MaximumRetailValue. Example: lists ending at 49.99 and 999.99
            // with MaximumRetailValue 500 give 500; no levels with a fallback of 1000 also gives
            // 500.
            decimal maxValue = 0m;

            if (model.RoundingRight?.Count > 0)
            {
                var rightMax = model.RoundingRight.Max(r => r.ToValue);
                if (rightMax > maxValue) maxValue = rightMax;
            }

            if (model.RoundingLeft?.Count > 0)
            {
                var leftMax = model.RoundingLeft.Max(l => l.ToValue);
                if (leftMax > maxValue) maxValue = leftMax;
            }

            if (model.RoundingRange?.Count > 0)
            {
                var rangeMax = model.RoundingRange.Max(r => r.ToValue);
                if (rangeMax > maxValue) maxValue = rangeMax;
            }

            if (model.RoundingIncrement?.Count > 0)
            {
                var incrementMax = model.RoundingIncrement.Max(i => i.ToValue);
                if (incrementMax > maxValue) maxValue = incrementMax;
            }

            if (model.RoundingRollBack?.Count > 0)
            {
                var rollbackMax = model.RoundingRollBack.Max(rb => rb.ToValue);
                if (rollbackMax > maxValue) maxValue = rollbackMax;
            }

            if (model.MaximimRetail?.Count > 0)
            {
                var maximumRetailMax = model.MaximimRetail.Max(mr => mr.ToValue);
                if (maximumRetailMax > maxValue) maxValue = maximumRetailMax;
            }

            if (maxValue == 0m)
            {
                maxValue = Math.Min(fallbackLimit, applicationSettingsService.MaximumRetailValue);
            }
            else if (maxValue > applicationSettingsService.MaximumRetailValue)
            {
                logger.LogWarning("   ⚠️  Config max {ConfigMax:F2} exceeds MaximumRetailValue {Max:F2}, capping",
                    maxValue, applicationSettingsService.MaximumRetailValue);
                maxValue = applicationSettingsService.MaximumRetailValue;
            }

            return maxValue;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error calculating expected max from configuration");
            return Math.Min(fallbackLimit, applicationSettingsService.MaximumRetailValue);
        }
    }

    private async Task<bool> NeedsFullValidationAsync(string schemeName, RoundingSchemeSummary summary)
    {
        // Uses the same sum-and-count comparison as the full layer of
        // ValidateSchemeIntegrityAsync, but the upper limit comes from the header instead of the
        // checksum, and each failing measure is logged with its difference.
        try
        {
            var roundingSchemeModel = await GetRoundingSchemeModelAsync(schemeName);
            if (roundingSchemeModel == null)
            {
                logger.LogWarning("   ⚠️  Could not load scheme model");
                return true;
            }

            var upperLimit = await GetUpperLimitAsync(roundingSchemeModel.SchemeName);
            if (upperLimit <= 0)
            {
                upperLimit = applicationSettingsService.MaximumRetailValue;
            }

            var schemeData = CreateSchemeDataFromRoundingSchemeModel(roundingSchemeModel);
            var roundingLevels = GenerateRoundingLevelList(schemeData, upperLimit);

            var expectedFromSum = roundingLevels.Sum(l => l.FromValue);
            var expectedToSum = roundingLevels.Sum(l => l.ToValue);
            var expectedSetSum = roundingLevels.Sum(l => l.SetValue);

            const decimal tolerance = 0.01m;

            var fromSumValid = Math.Abs(summary.FromSum - expectedFromSum) < tolerance;
            var toSumValid = Math.Abs(summary.ToSum - expectedToSum) < tolerance;
            var setSumValid = Math.Abs(summary.SetSum - expectedSetSum) < tolerance;
            var countValid = summary.Count == roundingLevels.Count;

            var needsUpdate = !fromSumValid || !toSumValid || !setSumValid || !countValid;

            if (needsUpdate)
            {
                logger.LogInformation("   ⚠️  Full validation FAILED:");
                if (!countValid) logger.LogInformation("      • Count: DB={DbCount} Expected={ExpCount}", summary.Count, roundingLevels.Count);
                if (!fromSumValid) logger.LogInformation("      • FromSum: DB={DbFrom:F2} Expected={ExpFrom:F2} Diff={Diff:F2}", summary.FromSum, expectedFromSum, Math.Abs(summary.FromSum - expectedFromSum));
                if (!toSumValid) logger.LogInformation("      • ToSum: DB={DbTo:F2} Expected={ExpTo:F2} Diff={Diff:F2}", summary.ToSum, expectedToSum, Math.Abs(summary.ToSum - expectedToSum));
                if (!setSumValid) logger.LogInformation("      • SetSum: DB={DbSet:F2} Expected={ExpSet:F2} Diff={Diff:F2}", summary.SetSum, expectedSetSum, Math.Abs(summary.SetSum - expectedSetSum));
            }

            return needsUpdate;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error in full validation for {SchemeName}", schemeName);
            return true;
        }
    }

    private async Task ValidateAndUpdateSchemeAsync(RoundingSchemeModel roundingSchemeModel)
    {
        // Rebuilds the stored table of a scheme from its model: clears duplicate points, loads the
        // rules if none are present, regenerates levels up to the header's upper limit, replaces
        // the header and details, rewrites the config rows, stores a checksum and refreshes the
        // cache entry. A null model throws; a blank name only logs. Other errors are logged and
        // swallowed, so callers learn the outcome only from a later validation.
        ArgumentNullException.ThrowIfNull(roundingSchemeModel);

        if (string.IsNullOrWhiteSpace(roundingSchemeModel.SchemeName))
        {
            logger.LogError("   ❌ ValidateAndUpdateSchemeAsync called with null or empty SchemeName");
            return;
        }

        try
        {
            logger.LogInformation("   🔄 Starting validation and update for: {SchemeName}", roundingSchemeModel.SchemeName);

            // Remove duplicate rounding points before regenerating the scheme
            if (await HasDuplicateRoundingPointsAsync(roundingSchemeModel.SchemeName))
            {
                logger.LogWarning("   🗑️  Removing duplicate rounding points before rebuild...");
                var removed = await RemoveDuplicateRoundingPointsAsync(roundingSchemeModel.SchemeName);
                logger.LogInformation("   ✅ Removed {Count} duplicate records", removed);
            }

            // Load configuration before using it
            if (roundingSchemeModel.RoundingRight == null &&
                roundingSchemeModel.RoundingLeft == null &&
                roundingSchemeModel.RoundingIncrement == null &&
                roundingSchemeModel.RoundingRange == null &&
                roundingSchemeModel.RoundingRollBack == null &&
                roundingSchemeModel.MaximimRetail == null)
            {
                // Runs only when every list is null; a model with some lists set is used as it is.
                await LoadSchemeConfigurationAsync(roundingSchemeModel);
            }

            var schemeData = CreateSchemeDataFromRoundingSchemeModel(roundingSchemeModel);
            var upperLimit = await GetUpperLimitAsync(roundingSchemeModel.SchemeName);

            if (upperLimit <= 0)
            {
                upperLimit = applicationSettingsService.MaximumRetailValue;
            }

            logger.LogInformation("   📊 Generating rounding levels (upper limit: {UpperLimit:F2})...", upperLimit);
            var roundingLevels = GenerateRoundingLevelList(schemeData, upperLimit);
            logger.LogInformation("   ✅ Generated {Count} rounding levels", roundingLevels.Count);

            // A missing header produces a summary with ID 0; UpdateRoundingSchemeAsync then merges
            // a new header and looks its ID up by name.
            var summary = await GetRoundingSchemeSummaryAsync(roundingSchemeModel.SchemeName) ?? new RoundingSchemeSummary(roundingSchemeModel.SchemeName) { ID = 0 };

            logger.LogInformation("   💾 Updating database records...");
            var updated = await UpdateRoundingSchemeAsync(summary, roundingLevels);

            if (!updated)
            {
                logger.LogWarning("   ⚠️  Database update returned false");
            }
            else
            {
                logger.LogInformation("   ✅ Database records updated successfully");
            }

            // Checked after the rewrite. The header count in the log shows whether several headers
            // share the name, because the duplicate queries join on the name rather than on one
            // ID.
            var duplicateGroups = await CountDuplicateRoundingPointGroupsAsync(roundingSchemeModel.SchemeName);
            if (duplicateGroups > 0)
            {
                var schemeHeaders = await databaseService.QueryFirstOrDefaultAsync<int>(
                    "SELECT COUNT(*) FROM RoundingScheme WHERE SchemeName = @SchemeName",
                    new { SchemeName = roundingSchemeModel.SchemeName }, 600);
                logger.LogError(
                    "   ❌ Duplicates still exist after regenerating {SchemeName}: {DuplicateGroups} duplicate group(s), {HeaderRows} header row(s), {Levels} generated levels",
                    roundingSchemeModel.SchemeName, duplicateGroups, schemeHeaders, roundingLevels.Count);
                var removedAfter = await RemoveDuplicateRoundingPointsAsync(roundingSchemeModel.SchemeName);
                logger.LogWarning("   🗑️  Removed {Count} duplicate records after regenerating {SchemeName}", removedAfter, roundingSchemeModel.SchemeName);
            }

            // Rewrite the scheme's configuration records
            await SyncGlobalFileConfigForSchemeAsync(roundingSchemeModel);

            // Create and store checksum so subsequent cold starts can take the fast path
            if (updated)
            {
                // The checksum is stored only when the detail table was rewritten, and it is built
                // from the config rows that were just synced.
                const string configSql =
                    "SELECT * FROM GlobalFileConfig WHERE [Section] = 'ROUNDING' AND [Name] = @SchemeName ORDER BY [Key]";
                var configRecords = (await databaseService.QueryAsync<GlobalFileConfig>(
                    configSql, new { SchemeName = roundingSchemeModel.SchemeName }, 600, false))?.ToList();
                var checksum = RoundingSchemeHasher.CreateChecksum(
                    roundingSchemeModel.SchemeName, configRecords ?? new List<GlobalFileConfig>(), roundingLevels, upperLimit);
                if (!await roundingSchemeChecksumService.StoreChecksumAsync(checksum))
                {
                    logger.LogWarning("   ⚠️  Failed to save checksum for scheme: {SchemeName}", roundingSchemeModel.SchemeName);
                }
            }

            // The same in-place cache update as in SaveSchemeModelAsync, except that null lists
            // become empty lists here.
            if (cachedSchemes != null)
            {
                // Copy the regenerated settings onto the cached entry for this scheme
                var schemeRecord = cachedSchemes.FirstOrDefault(x => string.Equals(x.SchemeName, roundingSchemeModel.SchemeName, StringComparison.OrdinalIgnoreCase));
                if (schemeRecord != null)
                {
                    schemeRecord.EnabledValuesConfigText = roundingSchemeModel.EnabledValuesConfigText;
                    schemeRecord.StaticScheme = roundingSchemeModel.StaticScheme;
                    schemeRecord.WholeDollarIgnore = roundingSchemeModel.WholeDollarIgnore;
                    schemeRecord.RangeRoundingEnabled = roundingSchemeModel.RangeRoundingEnabled;
                    schemeRecord.RollbackDigitEnabled = roundingSchemeModel.RollbackDigitEnabled;
                    schemeRecord.RoundingRight = roundingSchemeModel.RoundingRight ?? new List<RoundingLevel>();
                    schemeRecord.RoundingLeft = roundingSchemeModel.RoundingLeft ?? new List<RoundingLevel>();
                    schemeRecord.RoundingIncrement = roundingSchemeModel.RoundingIncrement ?? new List<RoundingLevel>();
                    schemeRecord.RoundingRange = roundingSchemeModel.RoundingRange ?? new List<RoundingLevel>();
                    schemeRecord.RoundingRollBack = roundingSchemeModel.RoundingRollBack ?? new List<RoundingLevel>();
                    schemeRecord.MaximimRetail = roundingSchemeModel.MaximimRetail ?? new List<RoundingLevel>();
                    schemeRecord.LastUpdate = DateTime.Now;
                    RepointActiveSchemeIfSameName(schemeRecord);
                }
            }

            RoundingSchemeChanged?.Invoke(this, new RoundingSchemeChangedEventArgs(roundingSchemeModel.SchemeName));
            logger.LogInformation("   ✅ Validation and update completed for: {SchemeName}", roundingSchemeModel.SchemeName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error validating/updating rounding scheme: {SchemeName}",
                roundingSchemeModel.SchemeName);
        }
    }

    private async Task<int> RemoveDuplicateRoundingPointsAsync(string schemeName)
    {
        try
        {
            // Deletes within every header that carries the scheme name, partitioning only by the
            // three amounts, so identical rows under two headers with the same name are also
            // reduced to one. The row with the lowest LevelIndex, then the lowest ID, is kept.
            // Example: three rows (1.00, 1.99, 1.99) with LevelIndex 4, 4, 7 and IDs 20, 15, 30
            // keep ID 15 and delete two. Returns the number of deleted rows, or 0 on error.
            var removalSql = @"
            WITH RankedRecords AS (
                SELECT d.ID,
                       ROW_NUMBER() OVER (
                           PARTITION BY d.FromAmount, d.ToAmount, d.SetAmount 
                           ORDER BY d.LevelIndex, d.ID
                       ) as RowNum
                FROM RoundingSchemeDetail d
                INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID
                WHERE s.SchemeName = @SchemeName
            )
            DELETE FROM RoundingSchemeDetail
            WHERE ID IN (
                SELECT ID FROM RankedRecords WHERE RowNum > 1
            )";

            var removedCount = await databaseService.ExecuteAsync(removalSql, new { SchemeName = schemeName });

            if (removedCount > 0)
            {
                logger.LogWarning("   🗑️  Removed {Count} duplicate rounding point records for scheme: {SchemeName}",
                    removedCount, schemeName);
            }

            return removedCount;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error removing duplicate rounding points: {SchemeName}", schemeName);
            return 0;
        }
    }

    private async Task<int> CountDuplicateRoundingPointGroupsAsync(string schemeName)
    {
        try
        {
            // Counts groups, not rows: three identical rows make one group. Errors return 0, which
            // HasDuplicateRoundingPointsAsync reads as no duplicates.
            var checkSql = @"
            SELECT COUNT(*) as DuplicateCount
            FROM (
                SELECT d.FromAmount, d.ToAmount, d.SetAmount, COUNT(*) as Cnt
                FROM RoundingSchemeDetail d
                INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID
                WHERE s.SchemeName = @SchemeName
                GROUP BY d.FromAmount, d.ToAmount, d.SetAmount
                HAVING COUNT(*) > 1
            ) Duplicates";

            return await databaseService.QueryFirstOrDefaultAsync<int>(checkSql, new { SchemeName = schemeName });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "   ❌ Error checking for duplicate rounding points: {SchemeName}", schemeName);
            return 0;
        }
    }

    private async Task<bool> HasDuplicateRoundingPointsAsync(string schemeName)
    {
        var duplicateGroups = await CountDuplicateRoundingPointGroupsAsync(schemeName);
        if (duplicateGroups > 0)
        {
            logger.LogWarning("   ⚠️  Found {Count} duplicate rounding point groups for scheme: {SchemeName}",
                duplicateGroups, schemeName);
            return true;
        }

        return false;
    }

    public async Task<bool> CopySchemeAsync(string oldSchemeName, string newSchemeName)
    {
        // The copy always becomes a dynamic scheme (StaticScheme false), even when the source is
        // static. It is saved through SaveSchemeModelAsync, which creates it when no header has
        // the new name and overwrites the header that does. Level lists are new lists that share
        // the source's level objects; a null list on the source makes ToList throw, and the catch
        // returns false.
        try
        {
            var oldScheme = await GetRoundingSchemeModelAsync(oldSchemeName);
            if (oldScheme == null) return false;

            var newScheme = new RoundingSchemeModel
            {
                SchemeName = newSchemeName,
                CreateDate = DateTime.Now,
                LastUpdate = DateTime.Now,
                KnownRoundingScheme = false,
                StaticScheme = false,
                WholeDollarIgnore = oldScheme.WholeDollarIgnore,
                RangeRoundingEnabled = oldScheme.RangeRoundingEnabled,
                RollbackDigitEnabled = oldScheme.RollbackDigitEnabled,
                EnabledValuesConfigText = oldScheme.EnabledValuesConfigText,
                RoundingRight = oldScheme.RoundingRight.ToList(),
                RoundingLeft = oldScheme.RoundingLeft.ToList(),
                RoundingRollBack = oldScheme.RoundingRollBack.ToList(),
                RoundingIncrement = oldScheme.RoundingIncrement.ToList(),
                RoundingRange = oldScheme.RoundingRange.ToList(),
                MaximimRetail = oldScheme.MaximimRetail.ToList()
            };

            return await SaveSchemeModelAsync(newScheme);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error copying scheme from {OldName} to {NewName}", oldSchemeName, newSchemeName);
            return false;
        }
    }

    public async Task<RoundingSchemeModel?> CreateStaticSchemeAsync(string schemeName)
    {
        // Creates an empty static scheme and makes it the default before the cache is rebuilt, so
        // the final activation inside RefreshSchemeCacheAsync already targets it; it is then
        // activated explicitly. After a successful reload the cache holds a reloaded instance, so
        // the returned model is not the cached or active object.
        try
        {
            if (string.IsNullOrWhiteSpace(schemeName))
            {
                logger.LogWarning("Attempted to create a static scheme with an empty name");
                return null;
            }

            var newModel = new RoundingSchemeModel
            {
                SchemeName = schemeName,
                CreateDate = DateTime.Now,
                LastUpdate = DateTime.Now,
                KnownRoundingScheme = false,
                StaticScheme = true,
                WholeDollarIgnore = false,
                RangeRoundingEnabled = false,
                RollbackDigitEnabled = false,
                EnabledValuesConfigText = string.Empty,
                RoundingRight = new List<RoundingLevel>(),
                RoundingLeft = new List<RoundingLevel>(),
                RoundingRollBack = new List<RoundingLevel>(),
                RoundingIncrement = new List<RoundingLevel>(),
                RoundingRange = new List<RoundingLevel>(),
                MaximimRetail = new List<RoundingLevel>()
            };

            if (!await SaveSchemeModelAsync(newModel))
            {
                logger.LogWarning("Failed to save new static rounding scheme: {SchemeName}", schemeName);
                return null;
            }

            DefaultRoundingSchemeName = schemeName;
            await RefreshSchemeCacheAsync();
            await SetActiveSchemeNameAsync(schemeName);
            logger.LogInformation("Created new static rounding scheme: {SchemeName}", schemeName);
            return newModel;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating static rounding scheme: {SchemeName}", schemeName);
            return null;
        }
    }

    public async Task<RoundingSchemeModel?> CreateNewSchemeAsync(string schemeName)
    {
        // Same flow as CreateStaticSchemeAsync for a dynamic scheme, but it reloads the cache
        // directly with notification suppressed. That skips the name repair and one-time
        // migrations that RefreshSchemeCacheAsync runs. It does not set DefaultRoundingSchemeName
        // first; activation updates the default itself when the name changes.
        try
        {
            if (string.IsNullOrWhiteSpace(schemeName))
            {
                logger.LogWarning("Attempted to create a new scheme with an empty name");
                return null;
            }

            var newModel = new RoundingSchemeModel
            {
                SchemeName = schemeName,
                CreateDate = DateTime.Now,
                LastUpdate = DateTime.Now,
                KnownRoundingScheme = false,
                StaticScheme = false,
                WholeDollarIgnore = false,
                RangeRoundingEnabled = false,
                RollbackDigitEnabled = false,
                EnabledValuesConfigText = string.Empty,
                RoundingRight = new List<RoundingLevel>(),
                RoundingLeft = new List<RoundingLevel>(),
                RoundingRollBack = new List<RoundingLevel>(),
                RoundingIncrement = new List<RoundingLevel>(),
                RoundingRange = new List<RoundingLevel>(),
                MaximimRetail = new List<RoundingLevel>()
            };

            if (!await SaveSchemeModelAsync(newModel))
            {
                logger.LogWarning("Failed to save new rounding scheme: {SchemeName}", schemeName);
                return null;
            }

            cachedSchemes = null;
            await LoadAllSchemesFromGlobalFileConfigAsync(suppressNotification: true);
            await SetActiveSchemeNameAsync(schemeName);
            logger.LogInformation("Created new rounding scheme: {SchemeName}", schemeName);
            return newModel;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating new rounding scheme: {SchemeName}", schemeName);
            return null;
        }
    }

    public async Task<bool> RenameSchemeAsync(string oldSchemeName, string newSchemeName)
    {
        // The rename rejects a target name already in the cache (ignoring case) but does not check
        // the database. All references are renamed in one SQL batch. Only on success are the cache
        // entry and the default name updated; the cache is then rebuilt anyway, which replaces the
        // patched entry.
        try
        {
            var oldScheme = await GetRoundingSchemeModelAsync(oldSchemeName);
            if (oldScheme == null) return false;

            if (SchemeNameExists(newSchemeName))
            {
                logger.LogWarning("Rename target already exists: {NewName}", newSchemeName);
                return false;
            }

            var renamed = await RenameEverywhereAsync(oldSchemeName, newSchemeName);
            if (!renamed.IsSuccess)
                return false;

            if (cachedSchemes != null)
            {
                var schemeInCache = cachedSchemes.FirstOrDefault(x => string.Equals(x.SchemeName, oldSchemeName, StringComparison.OrdinalIgnoreCase));
                if (schemeInCache != null)
                {
                    schemeInCache.SchemeName = newSchemeName;
                    schemeInCache.LastUpdate = DateTime.Now;
                }
            }

            if (string.Equals(DefaultRoundingSchemeName, oldSchemeName, StringComparison.OrdinalIgnoreCase))
            {
                DefaultRoundingSchemeName = newSchemeName;
            }

            await RefreshSchemeCacheAsync();
            logger.LogInformation("Renamed rounding scheme from {OldName} to {NewName}", oldSchemeName, newSchemeName);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error renaming scheme from {OldName} to {NewName}", oldSchemeName, newSchemeName);
            return false;
        }
    }

    #region Helper Methods

    private async Task<bool> ValidateSchemeDetailsAsync(string schemeName, int schemeId)
    {
        // Quick checks on a header's detail rows: at least one row, a smallest FromAmount of no
        // more than 0.02, and at least 10 rows. Example: 500 rows starting at 0.01 pass; rows
        // starting at 0.05 fail. Errors count as failure, which leads
        // ValidateAndEnsureKnownSchemeInDatabaseAsync to regenerate.
        try
        {
            const string detailCountSql = "SELECT COUNT(*) FROM RoundingSchemeDetail WHERE RoundingScheme_ID = @schemeId";
            var detailCount = await databaseService.QueryFirstOrDefaultAsync<int>(detailCountSql, new { schemeId });

            if (detailCount == 0)
            {
                logger.LogWarning("No detail records found for scheme {SchemeName} (ID: {SchemeId})", schemeName, schemeId);
                return false;
            }

            // Additional validation for known schemes
            const string rangeValidationSql = @"
            SELECT 
                MIN(FromAmount) as MinFrom,
                MAX(ToAmount) as MaxTo,
                COUNT(*) as RecordCount
            FROM RoundingSchemeDetail 
            WHERE RoundingScheme_ID = @schemeId";

            var (minFrom, maxTo, recordCount) = await databaseService.QueryFirstOrDefaultAsync<(decimal, decimal, int)>(
                rangeValidationSql, new { schemeId });

            if (minFrom > 0.02m) // Should start at 0.01
            {
                logger.LogWarning("Scheme {SchemeName} detail records don't start at expected value (MinFrom: {MinFrom})", schemeName, minFrom);
                return false;
            }

            if (recordCount < 10) // Should have at least 10 records for a reasonable range
            {
                logger.LogWarning("Scheme {SchemeName} has insufficient detail records ({Count})", schemeName, recordCount);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error validating scheme details for {SchemeName} (ID: {SchemeId})", schemeName, schemeId);
            return false;
        }
    }

    private async Task<Result<int>> RenameEverywhereAsync(string oldSchemeName, string newSchemeName)
    {
        // The parameters are passed by name (Old, New, Now) to the shared rename batch; a failed
        // result is logged and returned unchanged.
        var renamed = await databaseService.ExecuteNonQueryAsync(RoundingSchemeRenameSql.RenameAllReferences,
            new Dictionary<string, object?>
            {
                ["Old"] = oldSchemeName,
                ["New"] = newSchemeName,
                ["Now"] = DateTime.Now
            });

        if (!renamed.IsSuccess)
            logger.LogError("Renaming rounding scheme {OldName} to {NewName} failed and was rolled back",
                oldSchemeName, newSchemeName);

        return renamed;
    }

    /// <summary>
    /// Renames every rounding scheme whose name contains an apostrophe, including names
    /// referenced from `ROUNDING~name` tokens, to a free apostrophe-free name via
    /// RenameEverywhereAsync, and moves the default scheme setting along with it.
    /// </summary>
    private async Task RepairApostropheSchemeNamesAsync()
    {
        try
        {
            // The source query returns both raw names and rule texts. Texts containing ROUNDING~
            // tokens add the names that RoundingTokenNames returns for them; any other string
            // counts only if it contains an apostrophe. The set ignores case, so each affected
            // name is renamed once.
            var namePool = (await databaseService.QueryAsync<string>(RoundingSchemeRenameSql.ApostropheNameSourcesSql)) ?? new List<string>();

            var affected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ruleText in namePool)
            {
                if (ruleText.Contains("ROUNDING~", StringComparison.OrdinalIgnoreCase))
                {
                    affected.UnionWith(RoundingSchemeRenameSql.RoundingTokenNames(ruleText));
                }
                else if (ruleText.Contains('\''))
                {
                    affected.Add(ruleText);
                }
            }

            if (affected.Count == 0)
                return;

            // Read once before the loop, so the comparison below uses the default name as it was
            // before any rename.
            var defaultName = DefaultRoundingSchemeName;

            foreach (var oldName in affected)
            {
                // The scheme's own header IDs let FirstFreeName treat a candidate as taken only
                // when a different header already uses that name.
                var ownIds = (await databaseService.QueryAsync<int>("SELECT ID FROM RoundingScheme WHERE SchemeName = @Name", new { Name = oldName })) ?? new List<int>();
                string newName = RoundingSchemeRenameSql.FirstFreeName(
                    RoundingSchemeRenameSql.StripApostrophes(oldName),
                    candidate => databaseService.Query<int>("SELECT ID FROM RoundingScheme WHERE SchemeName = @Name", new { Name = candidate })?.Any(id => !ownIds.Contains(id)) == true);

                var renamed = await RenameEverywhereAsync(oldName, newName);
                // Only a successful rename moves the default; a failed one is logged by
                // RenameEverywhereAsync and the old name stays in place.
                if (renamed.IsSuccess)
                {
                    logger.LogWarning("MM-1861: renamed rounding scheme '{OldName}' to '{NewName}' (an apostrophe breaks the SQL that applies it)", oldName, newName);

                    if (string.Equals(defaultName, oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        DefaultRoundingSchemeName = newName;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MM-1861: failed to repair rounding scheme names containing an apostrophe");
        }
    }

    private async Task RemoveSchemeFromGlobalFileConfigAsync(string schemeName)
    {
        // Clears the scheme's ROUNDING rows and its SCHEME_INACTIVE_ key in any section, and cuts
        // the ACTIONROUNDING~ and PRICINGROUNDING~ tokens for this name out of STRATEGIES values.
        // Errors are rethrown, so DeleteSchemeByNameAsync returns false.
        try
        {
            // Delete scheme configuration
            await globalFileConfigService.DeleteNameAsync("ROUNDING", schemeName);

            // Delete INACTIVE markers
            var inactiveKey = $"SCHEME_INACTIVE_{schemeName}";
            await databaseService.ExecuteAsync("DELETE FROM GlobalFileConfig WHERE [Key] = @Key", new { Key = inactiveKey });

            // Remove references in STRATEGIES section
            await databaseService.ExecuteAsync(
                "UPDATE GlobalFileConfig SET [Value] = REPLACE([Value], @ActionToken, '') WHERE [Section] = 'STRATEGIES' AND [Value] LIKE @LikeAction",
                new { ActionToken = $"ACTIONROUNDING~{schemeName}", LikeAction = $"%ACTIONROUNDING~{schemeName}%" });

            await databaseService.ExecuteAsync(
                "UPDATE GlobalFileConfig SET [Value] = REPLACE([Value], @PricingToken, '') WHERE [Section] = 'STRATEGIES' AND [Value] LIKE @LikePricing",
                new { PricingToken = $"PRICINGROUNDING~{schemeName}", LikePricing = $"%PRICINGROUNDING~{schemeName}%" });

            logger.LogInformation("Removed GlobalFileConfig entries and references for scheme: {SchemeName}", schemeName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error removing scheme from GlobalFileConfig: {SchemeName}", schemeName);
            throw;
        }
    }


    #endregion

    #region Scheme Maintenance and Lookup Methods

    public async Task<bool> DeleteSchemeByNameAsync(string schemeName)
    {
        // Order: header and detail rows, config rows and strategy references, the stored checksum,
        // then the default name and the cache. A missing header only logs a warning and the method
        // still returns true. A failure in the config or checksum steps returns false after the
        // earlier steps have already run.
        try
        {
            if (!await DeleteSchemeFromDatabaseAsync(schemeName))
                logger.LogWarning("No RoundingScheme database record found to delete for: {SchemeName}", schemeName);

            await RemoveSchemeFromGlobalFileConfigAsync(schemeName);
            await roundingSchemeChecksumService.DeleteChecksumAsync(schemeName);

            if (string.Equals(DefaultRoundingSchemeName, schemeName, StringComparison.OrdinalIgnoreCase))
            {
                DefaultRoundingSchemeName = knownRoundingSchemeService.VendorDefaultRoundingSchemeName;
                logger.LogInformation("Reset default rounding scheme from deleted '{DeletedScheme}' to '{NewDefault}'", schemeName, DefaultRoundingSchemeName);
            }

            cachedSchemes?.RemoveAll(x => string.Equals(x.SchemeName, schemeName, StringComparison.OrdinalIgnoreCase));

            logger.LogInformation("Successfully deleted rounding scheme: {SchemeName}", schemeName);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting scheme: {SchemeName}", schemeName);
            return false;
        }
    }

    public async Task<Result<bool>> RefreshSchemeCacheAsync()
    {
        // Setting the cache to null first means readers see no schemes until the load finishes,
        // and a failed load leaves the cache null.
        cachedSchemes = null;
        // Names are repaired before loading so the cache is built with the new names. The
        // migrations read cachedSchemes, so they run after the load. Activation comes last so
        // listeners get the default scheme from the fresh cache. The load result is returned even
        // when later steps fail, because those steps log and swallow their errors.
        await RepairApostropheSchemeNamesAsync();
        var loadSuccess = await LoadAllSchemesFromGlobalFileConfigAsync();

        // One-time repairs of increment rules, then a one-time parity check of the stored tables.
        await RegenerateBakedIncrementSchemesOnceAsync();
        await RemoveErroneousIncrementRowsOnceAsync();
        await VerifyRoundingTableParityOnceAsync();

        // Re-set active scheme to current default to trigger notification with fresh data
        await SetActiveSchemeNameAsync(DefaultRoundingSchemeName);

        return loadSuccess;
    }

    /// <summary>
    /// Runs once (gated by an ApplicationSettings marker): clears the increment rules of every
    /// non-known scheme that has an increment row whose set value equals the maximum retail
    /// value, saves the scheme again, and records the names of the corrected schemes that are
    /// referenced by strategies, custom groups or SKU exceptions.
    /// </summary>
    private async Task RemoveErroneousIncrementRowsOnceAsync()
    {
        try
        {
            // The marker is written at the end only if no exception escapes, so a failed pass runs
            // again on the next refresh.
            if (applicationSettingsService.GetValue("ErroneousIncrementRemoved_v1", false)) return;

            // An increment row whose set value equals the maximum retail value marks the erroneous rule.
            var sentinel = applicationSettingsService.MaximumRetailValue;
            // Example: with MaximumRetailValue 9999.99, a user scheme holding an increment level
            // whose SetValue is 9999.99 is selected; known schemes are never selected.
            List<RoundingSchemeModel> erroneousDynamic = (cachedSchemes ?? new List<RoundingSchemeModel>())
                .Where(s => !s.KnownRoundingScheme
                    && s.RoundingIncrement.Any(x => x.SetValue == sentinel)).ToList();

            List<string> correctedInUse = new();
            foreach (var scheme in erroneousDynamic)
            {
                // Check usage before the increment rules are cleared.
                bool inUse = IsRoundingSchemeInUse(scheme.SchemeName);

                // Clearing changes the cached model directly, and SaveSchemeModelAsync then
                // regenerates its table and config rows from the cleared rules.
                scheme.RoundingIncrement.Clear();
                await SaveSchemeModelAsync(scheme);
                logger.LogInformation("MM-1274: removed erroneous increment rule from scheme {Scheme} (inUse={InUse})",
                    scheme.SchemeName, inUse);
                if (inUse) correctedInUse.Add(scheme.SchemeName);
            }

            // Stored as names joined by '|', for example "A|B", and written only when at least one
            // corrected scheme was in use.
            if (correctedInUse.Count > 0)
                await applicationSettingsService.SetValueAsync("ErroneousIncrementCorrectedSchemes",
                    string.Join("|", correctedInUse));

            await applicationSettingsService.SetValueAsync("ErroneousIncrementRemoved_v1", true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MM-1274: failed to remove erroneous increment rows");
        }
    }

    /// <summary>
    /// True when any strategy, custom group or SKU exception still references the scheme
    /// (ACTIONROUNDING~name).
    /// </summary>
    private bool IsRoundingSchemeInUse(string schemeName)
    {
        try
        {
            // LIKE with % on both sides finds the token anywhere in the text. Hits from the three
            // sources are added together; an error answers false, so the scheme counts as unused.
            var pattern = $"%ACTIONROUNDING~{schemeName}%";
            var reportHits = databaseService.Find<GlobalFileConfig>(x => x.Where($"Section='STRATEGIES' AND Value Like @Pattern").WithParameters(new { Pattern = pattern })).Count();
            var groupHits = databaseService.Query<CustomGroup>("SELECT * FROM CustomGroups WHERE RuleText Like @Pattern",
                new { Pattern = pattern }, 600)?.Count ?? 0;
            var exceptionHits = databaseService.Query<SkuLevelException>("SELECT * FROM SkuExceptions WHERE RuleText Like @Pattern",
                new { Pattern = pattern }, 600)?.Count ?? 0;
            return reportHits + groupHits + exceptionHits > 0;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "IsRoundingSchemeInUse check failed for {Scheme}", schemeName);
            return false;
        }
    }

    /// <summary>
    /// Runs once (gated by an ApplicationSettings marker): for every non-static scheme,
    /// compares a freshly generated level list with the stored RoundingSchemeDetail rows and
    /// logs whether they are identical, plus the first differing row.
    /// </summary>
    private async Task VerifyRoundingTableParityOnceAsync()
    {
        try
        {
            if (applicationSettingsService.GetValue("RoundingParityVerified_v1", false)) return;

            int identicalCount = 0;
            int differingCount = 0;
            foreach (var scheme in (cachedSchemes ?? new List<RoundingSchemeModel>())
                .Where(s => !s.StaticScheme))
            {
                try
                {
                    var upperLimit = await GetUpperLimitAsync(scheme.SchemeName);
                    if (upperLimit <= 0) upperLimit = 1000m;
                    var data = CreateSchemeDataFromRoundingSchemeModel(scheme);
                    // Both sides are ordered by from amount, so rows are compared by position.
                    // Example: fresh (0.01/0.99/0.99) against stored (0.01/0.99/0.89) at row 0
                    // logs DIFFERS with firstDiffRow=0; a row-count mismatch logs DIFFERS without
                    // a row.
                    var fresh = GenerateRoundingLevelList(data, upperLimit).OrderBy(x => x.FromValue).ToList();
                    var stored = (await databaseService.QueryAsync<RoundingSchemeDetail>(
                        "SELECT d.FromAmount, d.ToAmount, d.SetAmount FROM RoundingSchemeDetail d INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID WHERE s.SchemeName = @SchemeName ORDER BY d.FromAmount",
                        new { SchemeName = scheme.SchemeName })) ?? new List<RoundingSchemeDetail>();

                    bool identical = fresh.Count == stored.Count;
                    int firstDiff = -1;
                    if (identical)
                    {
                        for (int i = 0; i < stored.Count; i++)
                        {
                            if (fresh[i].FromValue != stored[i].FromAmount
                                || fresh[i].ToValue != stored[i].ToAmount
                                || fresh[i].SetValue != stored[i].SetAmount)
                            {
                                identical = false;
                                firstDiff = i;
                                break;
                            }
                        }
                    }
                    // Only adds a tag to the log line; as in
                    // RegenerateBakedIncrementSchemesOnceAsync, a set value of 99999.99 does not
                    // count.
                    bool incrementScheme = data.RoundingIncrement.Any(x => x.SetValue > 0 && x.SetValue != 99999.99m);
                    if (identical) identicalCount++; else differingCount++;
                    logger.LogInformation("MM-1274 parity {Scheme}: {Result} (fresh {F} vs stored {S} rows){Inc}{Diff}",
                        scheme.SchemeName, identical ? "IDENTICAL" : "DIFFERS", fresh.Count, stored.Count,
                        incrementScheme ? " [increment]" : string.Empty,
                        firstDiff >= 0
                            ? $" firstDiffRow={firstDiff} fresh=({fresh[firstDiff].FromValue}/{fresh[firstDiff].ToValue}/{fresh[firstDiff].SetValue}) stored=({stored[firstDiff].FromAmount}/{stored[firstDiff].ToAmount}/{stored[firstDiff].SetAmount})"
                            : string.Empty);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "MM-1274 parity check failed for scheme {Scheme}", scheme.SchemeName);
                }
            }
            logger.LogInformation("MM-1274 parity summary: {Identical} identical, {Differing} differing",
                identicalCount, differingCount);

            // The marker is written even when schemes differ, since this pass only logs and
            // changes no data.
            await applicationSettingsService.SetValueAsync("RoundingParityVerified_v1", true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MM-1274 parity verification failed");
        }
    }

    /// <summary>
    /// Runs once (gated by an ApplicationSettings marker): saves every non-known scheme that
    /// has a positive increment set value again, so its RoundingSchemeDetail table is
    /// regenerated.
    /// </summary>
    private async Task RegenerateBakedIncrementSchemesOnceAsync()
    {
        try
        {
            if (applicationSettingsService.GetValue("RoundingIncrementUnbaked_v1", false)) return;

            // Selects user schemes with an increment level whose set value is positive and not
            // 99999.99. Saving each one goes through the update path of SaveSchemeModelAsync and
            // rewrites its detail table.
            var affected = (cachedSchemes ?? new List<RoundingSchemeModel>())
                .Where(s => !s.KnownRoundingScheme
                    && s.RoundingIncrement.Any(x => x.SetValue > 0 && x.SetValue != 99999.99m)).ToList();

            foreach (var scheme in affected)
            {
                logger.LogInformation("MM-1274 migration: regenerating rounding table for increment scheme {Scheme}", scheme.SchemeName);
                await SaveSchemeModelAsync(scheme);
            }

            await applicationSettingsService.SetValueAsync("RoundingIncrementUnbaked_v1", true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MM-1274 migration: failed to regenerate baked increment scheme tables");
        }
    }

    private async Task LoadKnownSchemesAsync(List<RoundingSchemeModel> schemes)
    {
        // Walks every known scheme type except None. A known scheme already loaded from config is
        // flagged and its database rows are checked. One missing from the list is taken from
        // knownRoundingSchemeService, checked into the database and appended, so the caller's list
        // grows. An error for one type is logged and the loop continues.
        foreach (KnownSchemeType knownSchemeType in Enum.GetValues(typeof(KnownSchemeType)).Cast<KnownSchemeType>().Where(x => x != KnownSchemeType.None))
        {
            try
            {
                string name = knownRoundingSchemeService.KnownRoundingSchemeName(knownSchemeType);
                if (!string.IsNullOrEmpty(name))
                {
                    // Matched while ignoring case, so a config scheme spelled differently still
                    // counts as the known scheme.
                    var scheme = schemes.FirstOrDefault(x => x.SchemeName.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (scheme == null)
                    {
                        // Known scheme not found in configuration - create it
                        var knownScheme = knownRoundingSchemeService.KnownRoundingScheme(knownSchemeType);
                        if (knownScheme != null)
                        {
                            knownScheme.KnownRoundingScheme = true;
                            await ValidateAndEnsureKnownSchemeInDatabaseAsync(knownScheme);
                            schemes.Add(knownScheme);
                        }
                    }
                    else
                    {
                        scheme.KnownRoundingScheme = true;
                        await ValidateAndEnsureKnownSchemeInDatabaseAsync(scheme);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading known scheme: {SchemeType}", knownSchemeType);
            }
        }
    }

    private async Task ValidateAndEnsureKnownSchemeInDatabaseAsync(RoundingSchemeModel knownScheme)
    {
        try
        {
            // Check if scheme header exists in database
            var schemeOld = await GetRoundingSchemeAsync(knownScheme.SchemeName);
            if (schemeOld == null)
            {
                await CreateKnownSchemeInDatabaseAsync(knownScheme);
                return;
            }

            knownScheme.RoundingScheme_ID = schemeOld.ID;

            // Validate that detail records exist and are correct
            if (!await ValidateSchemeDetailsAsync(knownScheme.SchemeName, schemeOld.ID))
            {
                logger.LogWarning("Known scheme {SchemeName} missing detail records - regenerating", knownScheme.SchemeName);
                await RegenerateKnownSchemeDetailsAsync(knownScheme);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error validating known scheme in database: {SchemeName}", knownScheme.SchemeName);
        }
    }

    private async Task CreateKnownSchemeInDatabaseAsync(RoundingSchemeModel knownScheme)
    {

        try
        {
            // Generate rounding levels
            var schemeData = CreateSchemeDataFromRoundingSchemeModel(knownScheme);
            // Known schemes are generated up to 10000. The header's UpperLimit is the largest
            // generated ToValue, or 1000 when nothing was generated, and GetUpperLimitAsync
            // returns it for later regenerations.
            var roundingLevels = GenerateRoundingLevelList(schemeData, 10000m);

            // Calculate summary values
            var fromSum = roundingLevels.Sum(l => l.FromValue);
            var toSum = roundingLevels.Sum(l => l.ToValue);
            var setSum = roundingLevels.Sum(l => l.SetValue);

            knownScheme.CreateDate = DateTime.Now;
            knownScheme.LastUpdate = DateTime.Now;

            // First create the scheme header
            var schemeOldData = new List<RoundingSchemeOld>(1)
            {
                new RoundingSchemeOld()
                {
                    SchemeName = knownScheme.SchemeName,
                    CreateDate = knownScheme.CreateDate,
                    LastUpdate = knownScheme.LastUpdate,
                    Levels = roundingLevels.Count,
                    FromSum = fromSum,
                    ToSum = toSum,
                    SetSum = setSum,
                    UpperLimit = roundingLevels.Count>0? roundingLevels.Max(l => l.ToValue): 1000m
                }
            };

            await BulkMergeRoundingSchemeAsync(schemeOldData);

            // Get the created scheme to get its ID
            var createdScheme = await GetRoundingSchemeAsync(knownScheme.SchemeName);

            if (createdScheme != null)
            {
                // The model takes the ID and dates from the stored header, so later regenerations
                // address the right header.
                knownScheme.RoundingScheme_ID = createdScheme.ID;
                knownScheme.CreateDate = createdScheme.CreateDate;
                knownScheme.LastUpdate = createdScheme.LastUpdate;


                var detailRecords = roundingLevels.Select((level, index) => new RoundingSchemeDetail
                {
                    RoundingScheme_ID = createdScheme.ID,
                    LevelIndex = index + 1,
                    FromAmount = level.FromValue,
                    ToAmount = level.ToValue,
                    SetAmount = level.SetValue
                }).ToList();

                await BulkInsertRoundingSchemeDetailAsync(detailRecords, createdScheme.ID);
                logger.LogInformation("Created known scheme {SchemeName} in database with {Count} detail records",
                    knownScheme.SchemeName, detailRecords.Count);
            }
            else
            {
                logger.LogError("Failed to retrieve created known scheme: {SchemeName}", knownScheme.SchemeName);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating known scheme in database: {SchemeName}", knownScheme.SchemeName);
        }
    }

    private async Task RegenerateKnownSchemeDetailsAsync(RoundingSchemeModel knownScheme)
    {
        try
        {
            // Regenerates up to the header's stored upper limit, deletes the old details before
            // inserting the new ones, then merges the header with the existing ID and the new
            // sums. If the insert throws after the delete, the catch logs it, and the next load's
            // ValidateSchemeDetailsAsync finds no rows and regenerates again.
            var schemeData = CreateSchemeDataFromRoundingSchemeModel(knownScheme);
            var upperLimit = await GetUpperLimitAsync(knownScheme.SchemeName);
            var roundingLevels = GenerateRoundingLevelList(schemeData, upperLimit);

            // Delete existing detail records
            await DeleteSchemeDetailsAsync(knownScheme.RoundingScheme_ID);

            // Create new detail records
            var detailRecords = roundingLevels.Select((level, index) => new RoundingSchemeDetail
            {
                RoundingScheme_ID = knownScheme.RoundingScheme_ID,
                LevelIndex = index + 1,
                FromAmount = level.FromValue,
                ToAmount = level.ToValue,
                SetAmount = level.SetValue
            }).ToList();

            await BulkInsertRoundingSchemeDetailAsync(detailRecords, knownScheme.RoundingScheme_ID);

            // Update summary
            var fromSum = roundingLevels.Sum(l => l.FromValue);
            var toSum = roundingLevels.Sum(l => l.ToValue);
            var setSum = roundingLevels.Sum(l => l.SetValue);

            knownScheme.LastUpdate = DateTime.Now;

            var schemeOldData = new List<RoundingSchemeOld>(1)
            {
                new RoundingSchemeOld()
                {
                    ID = knownScheme.RoundingScheme_ID,
                    SchemeName = knownScheme.SchemeName,
                    CreateDate = knownScheme.CreateDate,
                    LastUpdate = knownScheme.LastUpdate,
                    Levels = roundingLevels.Count,
                    FromSum = fromSum,
                    ToSum = toSum,
                    SetSum = setSum,
                    UpperLimit = roundingLevels.Count>0? roundingLevels.Max(l => l.ToValue): 1000m
                }
            };

            await BulkMergeRoundingSchemeAsync(schemeOldData);

            // Get updated summary for UI consistency
            var summary = await GetRoundingSchemeAsync(knownScheme.SchemeName);
            if (summary != null)
            {
                knownScheme.CreateDate = summary.CreateDate;
                knownScheme.LastUpdate = summary.LastUpdate;
            }

            logger.LogInformation("Successfully regenerated {Count} detail records for known scheme: {SchemeName}",
                detailRecords.Count, knownScheme.SchemeName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error regenerating details for known scheme: {SchemeName}", knownScheme.SchemeName);
        }
    }


    public bool DeleteSchemeFromDatabase(string schemeName)
    {
        // Deletes the details before the headers and matches on the name, so every header with
        // that name is removed. Returns true only when at least one header row was deleted; errors
        // give false.
        try
        {
            // Delete detail records first
            const string deleteDetailsSql = @"DELETE d FROM RoundingSchemeDetail d 
                                   INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID 
                                   WHERE s.SchemeName = @schemeName";

            databaseService.Execute(deleteDetailsSql, new { schemeName });

            // Delete scheme record
            const string deleteSchemeSql = "DELETE FROM RoundingScheme WHERE SchemeName = @schemeName";
            var rowsAffected = databaseService.Execute(deleteSchemeSql, new { schemeName });

            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting scheme {SchemeName} from database", schemeName);
            return false;
        }
    }

    public async Task<bool> DeleteSchemeFromDatabaseAsync(string schemeName)
    {
        // Async version of DeleteSchemeFromDatabase, with the same order and result.
        try
        {
            // Delete detail records first
            const string deleteDetailsSql = @"DELETE d FROM RoundingSchemeDetail d 
                                   INNER JOIN RoundingScheme s ON s.ID = d.RoundingScheme_ID 
                                   WHERE s.SchemeName = @schemeName";

            await databaseService.ExecuteAsync(deleteDetailsSql, new { schemeName });

            // Delete scheme record
            const string deleteSchemeSql = "DELETE FROM RoundingScheme WHERE SchemeName = @schemeName";
            var rowsAffected = await databaseService.ExecuteAsync(deleteSchemeSql, new { schemeName });

            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting scheme {SchemeName} from database", schemeName);
            return false;
        }
    }


    public RoundingSchemeOld? GetRoundingScheme(string schemeName)
    {
        try
        {
            // When several headers share a name, ORDER BY ID makes the lowest ID win. Returns null
            // when no header exists or on error.
            var sql = "SELECT * FROM RoundingScheme WHERE SchemeName = @schemeName ORDER BY ID";
            return databaseService.QueryFirstOrDefault<RoundingSchemeOld>(sql, new { schemeName });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme {SchemeName}", schemeName);
            return null;
        }
    }


    public async Task<RoundingSchemeOld?> GetRoundingSchemeAsync(string schemeName)
    {
        try
        {
            var sql = "SELECT * FROM RoundingScheme WHERE SchemeName = @schemeName ORDER BY ID";
            return await databaseService.QueryFirstOrDefaultAsync<RoundingSchemeOld>(sql, new { schemeName });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme {SchemeName}", schemeName);
            return null;
        }
    }

    public List<RoundingSchemeOld> GetRoundingSchemeList()
    {
        try
        {
            // Reads the headers from the database, not the cache, and returns an empty list on
            // error.
            var sql = "SELECT * FROM RoundingScheme ORDER BY SchemeName";
            return databaseService.Query<RoundingSchemeOld>(sql) ?? new List<RoundingSchemeOld>();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme list");
            return [];
        }
    }

    public async Task<List<RoundingSchemeOld>> GetRoundingSchemeListAsync()
    {
        try
        {
            var sql = "SELECT * FROM RoundingScheme ORDER BY SchemeName";
            return await databaseService.QueryAsync<RoundingSchemeOld>(sql) ?? new List<RoundingSchemeOld>();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme list");
            return new List<RoundingSchemeOld>();
        }
    }

    public List<string> GetRoundingSchemeNameList()
    {
        try
        {
            // DISTINCT names from the headers, unlike RoundingSchemeNames, which reads the cache.
            var sql = "SELECT DISTINCT SchemeName FROM RoundingScheme ORDER BY SchemeName";
            return databaseService.Query<string>(sql) ?? new List<string>();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme name list");
            return new List<string>();
        }
    }

    public async Task<List<string>> GetRoundingSchemeNameListAsync()
    {
        try
        {
            var sql = "SELECT DISTINCT SchemeName FROM RoundingScheme ORDER BY SchemeName";
            return await databaseService.QueryAsync<string>(sql) ?? new List<string>();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme name list");
            return new List<string>();
        }
    }

    public RoundingSchemeSummary? GetRoundingSchemeSummary(string schemeName)
    {
        try
        {
            // Maps the header's stored level count and sums; the Total and Sum properties carry
            // the same values. Null when no header exists.
            var schemeOld = GetRoundingScheme(schemeName);
            if (schemeOld == null) return null;

            return new RoundingSchemeSummary(schemeName)
            {
                ID = schemeOld.ID,
                Count = schemeOld.Levels,
                FromTotal = schemeOld.FromSum,
                ToTotal = schemeOld.ToSum,
                SetTotal = schemeOld.SetSum,
                FromSum = schemeOld.FromSum,
                ToSum = schemeOld.ToSum,
                SetSum = schemeOld.SetSum
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme summary {SchemeName}", schemeName);
            return null;
        }
    }

    public async Task<RoundingSchemeSummary?> GetRoundingSchemeSummaryAsync(string schemeName)
    {
        try
        {
            var schemeOld = await GetRoundingSchemeAsync(schemeName);
            if (schemeOld == null) return null;

            // The summary takes the name as stored in the header, which can differ from the
            // requested spelling.
            return new RoundingSchemeSummary(schemeOld?.SchemeName??schemeName)
            {
                ID = schemeOld.ID,
                Count = schemeOld.Levels,
                FromTotal = schemeOld.FromSum,
                ToTotal = schemeOld.ToSum,
                SetTotal = schemeOld.SetSum,
                FromSum = schemeOld.FromSum,
                ToSum = schemeOld.ToSum,
                SetSum = schemeOld.SetSum
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting rounding scheme summary {SchemeName}", schemeName);
            return null;
        }
    }

    public decimal GetUpperLimit(string schemeName)
    {
        try
        {
            var schemeOld = GetRoundingScheme(schemeName);
            if (schemeOld == null) return 1000m;

            // The stored UpperLimit when it is positive; otherwise, or with no header or an error,
            // 1000. Example: a header with UpperLimit 0 gives 1000.
            return schemeOld.UpperLimit > 0 ? schemeOld.UpperLimit : 1000m;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting upper limit for scheme {SchemeName}", schemeName);
            return 1000m;
        }
    }

    public async Task<decimal> GetUpperLimitAsync(string schemeName)
    {
        try
        {
            var schemeOld = await GetRoundingSchemeAsync(schemeName);
            if (schemeOld == null) return 1000m;

            return schemeOld.UpperLimit > 0 ? schemeOld.UpperLimit : 1000m;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting upper limit for scheme {SchemeName}", schemeName);
            return 1000m;
        }
    }

    public bool RemoveDuplicateEntries(List<GlobalFileConfig> roundingInfo)
    {
        try
        {
            // Removes, in place, later entries whose Section, Name and Value match an earlier
            // entry; Key is not part of the signature. Example: (ROUNDING, A, key R|1|2, 0.99) and
            // (ROUNDING, A, key L|1|2, 0.99) share a signature, so the second is removed. Null or
            // empty input returns true unchanged.
            if (roundingInfo == null || roundingInfo.Count == 0)
                return true;

            var signatures = new HashSet<string>();
            var duplicates = new List<GlobalFileConfig>();

            foreach (var item in roundingInfo)
            {
                var signature = $"{item.Section}|{item.Name}|{item.Value}";
                if (!signatures.Add(signature))
                {
                    duplicates.Add(item);
                }
            }

            foreach (var duplicate in duplicates)
            {
                roundingInfo.Remove(duplicate);
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error removing duplicate entries");
            return false;
        }
    }

    public async Task<bool> RemoveDuplicateEntriesAsync(List<GlobalFileConfig> roundingInfo)
    {
        // Runs the synchronous version on the thread pool, so the list is changed on that thread.
        return await Task.Run(() => RemoveDuplicateEntries(roundingInfo));
    }

    public async Task UpdateDatabaseAsync()
    {
        try
        {
            // Runs the deduplication batch at most once per service instance. The flag is set only
            // after success, and errors are logged and rethrown.
            if (updatedDatabase)
            {
                return;
            }

            await databaseService.ExecuteAsync(
                SqlMemoryGrant.Cap(RemoveDuplicateRoundingSchemesSql, await databaseService.GetSqlServerMajorVersionAsync()));
            updatedDatabase = true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating database deduplication");
            throw;
        }
    }
    /// <summary>
    /// Updates rounding scheme - only call this when you KNOW changes were made
    /// </summary>
    public async Task<bool> UpdateRoundingSchemeAsync(
        RoundingSchemeSummary roundingSchemeSummary,
        List<RoundingLevel> roundingLevels)
    {
        try
        {
            // Null inputs return false. Steps: merge the header with the new count, sums and
            // UpperLimit (the largest ToValue, or 1000 with no levels); resolve the ID; delete all
            // detail rows for that ID; bulk-insert the new rows with 1-based LevelIndex.
            // CreateDate is also set to now on every update. Returns false when no ID is found,
            // and on any exception.
            if (roundingSchemeSummary == null || roundingLevels == null)
                return false;

            var fromSum = roundingLevels.Sum(l => l.FromValue);
            var toSum = roundingLevels.Sum(l => l.ToValue);
            var setSum = roundingLevels.Sum(l => l.SetValue);

            // Update scheme summary
            var schemeOldData = new List<RoundingSchemeOld>(1)
            {
                new RoundingSchemeOld()
                {
                    ID = roundingSchemeSummary.ID,
                    SchemeName = roundingSchemeSummary.SchemeName,
                    CreateDate = DateTime.Now,
                    LastUpdate = DateTime.Now,
                    Levels = roundingLevels.Count,
                    FromSum = fromSum,
                    ToSum = toSum,
                    SetSum = setSum,
                    UpperLimit = roundingLevels.Count>0? roundingLevels.Max(l => l.ToValue): 1000m
                }
            };

            await BulkMergeRoundingSchemeAsync(schemeOldData);

            // Get scheme ID if not already set
            int schemeId = roundingSchemeSummary.ID > 0
                ? roundingSchemeSummary.ID
                : await GetSchemeIdByNameAsync(roundingSchemeSummary.SchemeName);

            // ID 0 comes from summaries built for missing headers; the merge above has just
            // written a header, so the lookup by name finds it.
            if (schemeId > 0)
            {
                // Delete existing detail records
                await DeleteSchemeDetailsAsync(schemeId);

                // Create new detail records
                var detailRecords = roundingLevels.Select((level, index) => new RoundingSchemeDetail
                {
                    RoundingScheme_ID = schemeId,
                    LevelIndex = index + 1,
                    FromAmount = level.FromValue,
                    ToAmount = level.ToValue,
                    SetAmount = level.SetValue
                }).ToList();

                await BulkInsertRoundingSchemeDetailAsync(detailRecords, schemeId);
                logger.LogInformation("Successfully updated scheme and saved {Count} detail records for: {SchemeName}",
                    detailRecords.Count, roundingSchemeSummary.SchemeName);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating rounding scheme {SchemeName}", roundingSchemeSummary?.SchemeName);
            return false;
        }
    }


    #endregion

    #region Database Performance Methods

    private async Task BulkInsertRoundingSchemeDetailAsync(IEnumerable<RoundingSchemeDetail> detailData, int roundingSchemeId)
    {
        try
        {
            // Opens its own SqlConnection from the active connection string instead of using
            // databaseService, with a one-hour batch timeout. Both catch blocks log and rethrow,
            // so callers see the failure; roundingSchemeId is used only in the log.
            int timeout = 3600;

            using var db = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await db.OpenAsync();

                using var bulk = new Z.BulkOperations.BulkOperation<RoundingSchemeDetail>(db);
                try
                {
                    bulk.BatchTimeout = timeout;
                    bulk.DestinationTableName = "RoundingSchemeDetail";
                    bulk.AllowDuplicateKeys = true;

                    await bulk.BulkInsertAsync(detailData);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error bulk inserting RoundingSchemeDetail for scheme ID: {SchemeId}", roundingSchemeId);
                    throw;
                }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error opening connection for RoundingSchemeDetail bulk insert");
            throw;
        }
    }

    private async Task BulkMergeRoundingSchemeAsync(IEnumerable<RoundingSchemeOld> schemeData)
    {
        try
        {
            // Same connection and timeout pattern as the detail insert, but it merges
            // RoundingScheme header rows, so one call both creates new headers and updates
            // existing ones.
            int timeout = 3600;

            using var db = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await db.OpenAsync();

                using var bulk = new Z.BulkOperations.BulkOperation<RoundingSchemeOld>(db);
                try
                {
                    bulk.BatchTimeout = timeout;
                    bulk.DestinationTableName = "RoundingScheme";
                    bulk.AllowDuplicateKeys = true;

                    await bulk.BulkMergeAsync(schemeData);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error bulk merging RoundingScheme records");
                    throw;
                }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error opening connection for RoundingScheme bulk merge");
            throw;
        }
    }


    /// <summary>
    /// Get scheme ID by name - used for detail record operations
    /// </summary>
    private async Task<int> GetSchemeIdByNameAsync(string schemeName)
    {
        try
        {
            var scheme = await GetRoundingSchemeAsync(schemeName);
            // 0 means no header; UpdateRoundingSchemeAsync treats it as not found.
            return scheme?.ID ?? 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting scheme ID for {SchemeName}", schemeName);
            return 0;
        }
    }

    /// <summary>
    /// Delete all detail records for a scheme
    /// </summary>
    private async Task DeleteSchemeDetailsAsync(int schemeId)
    {
        try
        {
            var sql = "DELETE FROM RoundingSchemeDetail WHERE RoundingScheme_ID = @schemeId";
            await databaseService.ExecuteAsync(sql, new { schemeId });

            logger.LogInformation("Deleted existing detail records for scheme ID: {SchemeId}", schemeId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting scheme details for ID: {SchemeId}", schemeId);
            // Rethrown so that callers stop before inserting new rows on top of old ones.
            throw;
        }
    }

    public bool SchemeNameExists(string name)
    {
        // Checks only the in-memory cache, ignoring case. It returns false for every name while
        // the cache is null, which sends GetSchemeModel and GetRoundingSchemeModelAsync to the
        // database.
        return RoundingSchemeNames.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the GlobalFileConfig key for a rounding level: the indicator, the from and to
    /// values and, when given, the set value, separated by '|' and formatted with "G".
    /// </summary>
    internal static string BuildLevelKey(string indicator, decimal from, decimal to, decimal? set = null)
    {
        // Example: indicator "I", from 1.00m, to 9.99m and set 0.5m give "I|1.00|9.99|0.5".
        // Decimal "G" keeps the trailing zeros of the stored scale and formats with the current
        // culture.
        if (set.HasValue)
            return $"{indicator}|{from:G}|{to:G}|{set.Value:G}";
        return $"{indicator}|{from:G}|{to:G}";
    }

    internal static string JoinPoints(IEnumerable<decimal> points)
    {
        // Example: points 0.49m and 0.99m give "0.49|0.99"; no points give an empty string.
        return string.Join("|", points.Select(x => x.ToString("G")));
    }

    #endregion
}
