using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace AlveTro.Common.Services;

/// <summary>
/// The application-wide settings of the active database (dbo.ApplicationSettings), cached in memory.
/// A setting's row is keyed by the enum or property name; values are stored with the shared
/// <see cref="ApplicationSettingsConventions"/> (text plus ValueType tag).
/// </summary>
public class ApplicationSettingsService : IApplicationSettingsService
{
    /// <summary>The "create new" entry that lists of named items (cost breaks, store groups) put first.</summary>
    public const string NewText = "(Create New...)";

    /// <summary>
    /// Newest first on purpose. Fill lets later rows overwrite earlier ones, so for a name stored
    /// twice the lowest id is the one cached. Reversing the order would switch which duplicate is
    /// read.
    /// </summary>
    private const string SelectAllSql = "SELECT Setting, Value, ValueType FROM dbo.ApplicationSettings ORDER BY ApplicationSettingId DESC;";

    /// <summary>
    /// Idempotent. It runs before every full load, so a new database gets an empty table instead of
    /// a failing SELECT.
    /// </summary>
    private const string EnsureTableSql = @"
IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'ApplicationSettings')
BEGIN
    CREATE TABLE ApplicationSettings (
        ApplicationSettingId INT IDENTITY(1,1) PRIMARY KEY,
        Setting NVARCHAR(200) NOT NULL,
        Value NVARCHAR(MAX),
        ValueType NVARCHAR(50),
        CreateDate DATETIME DEFAULT GETDATE(),
        LastUpdate DATETIME DEFAULT GETDATE()
    );
END";

    private readonly ILogger<ApplicationSettingsService> logger;
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly IDatabaseConnectionService databaseConnectionService;

    // Setting name -> (stored text, ValueType tag); names compare like SQL Server's default collation.
    private readonly ConcurrentDictionary<string, (string Value, string ValueType)> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One permit shared by the sync and async loads. The semaphore is not reentrant: anything
    /// called while it is held must not call EnsureLoaded or InitializeAsync, or it will wait
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim loadLock = new(1, 1);

    // A license set for this session only replaces the stored one until the next reload.
    private ApplicationLicenseSettings? sessionLicense;

    public ApplicationSettingsService(
        ILogger<ApplicationSettingsService> logger,
        IConnectionStringProvider connectionStringProvider,
        IDatabaseConnectionService databaseConnectionService)
    {
        this.logger = logger;
        this.connectionStringProvider = connectionStringProvider;
        this.databaseConnectionService = databaseConnectionService;
    }

    public bool IsInitialized { get; private set; }

    #region Loading

    /// <summary>
    /// Always reloads, even when the cache is already filled. With no active connection string it
    /// marks itself initialized with an empty cache, so every read returns its default until
    /// ReinitializeAsync is called.
    /// </summary>
    public async Task InitializeAsync()
    {
        await loadLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await EnsureTableExistsAsync().ConfigureAwait(false);
            await using var connection = await OpenAsync().ConfigureAwait(false);
            var rows = connection == null
                ? Enumerable.Empty<SettingRow>()
                : await connection.QueryAsync<SettingRow>(SelectAllSql).ConfigureAwait(false);
            Fill(rows);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown. If the failure came before Fill, IsInitialized keeps
            // its old value, so a later EnsureInitializedAsync retries the load.
            logger?.LogError(ex, "Loading the application settings failed");
        }
        finally
        {
            loadLock.Release();
        }
    }

    /// <summary>
    /// The flag is checked without the lock. Two callers arriving together may both reload, one
    /// after the other.
    /// </summary>
    public async Task EnsureInitializedAsync()
    {
        if (!IsInitialized)
        {
            await InitializeAsync().ConfigureAwait(false);
        }
    }

    public async Task EnsureTableExistsAsync()
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        if (connection != null)
        {
            await connection.ExecuteAsync(EnsureTableSql).ConfigureAwait(false);
        }
    }

    public Task ReinitializeAsync()
    {
        // Clearing the flag first makes sync readers that arrive during the reload block on the
        // lock until Fill is done.
        IsInitialized = false;
        return InitializeAsync();
    }

    /// <summary>Reloads every setting from the database.</summary>
    public Task RefreshSettingsAsync() => ReinitializeAsync();

    /// <summary>Reads a setting straight from the database, bypassing the cache.</summary>
    public async Task<string> GetSettingDirectAsync(ApplicationSettingKey key)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        // Returns null when no database is active. A later row set by another process is seen here
        // even though the cache still holds the old value.
        return connection == null ? null : await ApplicationSettingsStore.ReadRawAsync(connection, key.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Double-checked: the unlocked test keeps the common path lock-free, and the second test stops
    /// a waiter from reloading what the first holder just loaded. Wait() blocks the calling thread,
    /// including the UI thread, for the whole load.
    /// </summary>
    private void EnsureLoaded()
    {
        if (IsInitialized)
        {
            return;
        }

        loadLock.Wait();
        try
        {
            if (IsInitialized)
            {
                return;
            }

            using var connection = Open();
            if (connection != null)
            {
                connection.Execute(EnsureTableSql);
                Fill(connection.Query<SettingRow>(SelectAllSql));
            }
            else
            {
                // No database: mark the cache loaded and empty, so reads return defaults instead
                // of trying to connect on every call.
                Fill(Enumerable.Empty<SettingRow>());
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Loading the application settings failed");
        }
        finally
        {
            loadLock.Release();
        }
    }

    private void Fill(IEnumerable<SettingRow> rows)
    {
        // Only this clear removes settings deleted in the database since the last load.
        cache.Clear();
        // A reload drops the session-only license, so the stored one applies again.
        sessionLicense = null;
        // Rows come newest id first; the lowest id wins, the same row ApplicationSettingsStore reads.
        foreach (var row in rows)
        {
            // Rows without a name cannot be looked up, so they are skipped.
            if (!string.IsNullOrEmpty(row.Setting))
            {
                cache[row.Setting] = (row.Value, row.ValueType);
            }
        }

        // Set only after the cache is filled. A reader that sees true never reads a half-built
        // cache from this load.
        IsInitialized = true;
    }

    /// <summary>
    /// Null means no database is active, and callers treat that as "nothing to read or write". An
    /// open that fails throws to the caller.
    /// </summary>
    private SqlConnection? Open()
    {
        var connectionString = connectionStringProvider?.ActiveConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        var connection = new SqlConnection(connectionString);
        connection.Open();
        return connection;
    }

    private async Task<SqlConnection?> OpenAsync()
    {
        var connectionString = connectionStringProvider?.ActiveConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        var connection = new SqlConnection(connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        return connection;
    }

    private sealed class SettingRow
    {
        public string Setting { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
    }

    #endregion

    #region Typed access

    /// <summary>
    /// The key is the enum member's name, so renaming a member leaves its stored row unread.
    /// </summary>
    public T GetValue<T>(ApplicationSettingKey key, T defaultValue = default) => GetValue(key.ToString(), defaultValue);

    public Task<T> GetValueAsync<T>(ApplicationSettingKey key, T defaultValue = default) => GetValueAsync(key.ToString(), defaultValue);

    public void SetValue<T>(ApplicationSettingKey key, T value) => SetValue(key.ToString(), value);

    public Task SetValueAsync<T>(ApplicationSettingKey key, T value) => SetValueAsync(key.ToString(), value);

    public T GetValue<T>(string key, T defaultValue = default)
    {
        EnsureLoaded();
        return ConvertCached(key, defaultValue);
    }

    public async Task<T> GetValueAsync<T>(string key, T defaultValue = default)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        return ConvertCached(key, defaultValue);
    }

    /// <summary>
    /// The cache is updated before the database write. If the write fails, the new value is kept in
    /// memory for this session and the failure is only logged.
    /// </summary>
    public void SetValue<T>(string key, T value)
    {
        EnsureLoaded();
        var (text, valueType) = ApplicationSettingsConventions.Serialize(value);
        cache[key] = (text, valueType);
        try
        {
            using var connection = Open();
            if (connection != null)
            {
                // Blocks the calling thread until the async write completes.
                ApplicationSettingsStore.WriteRawAsync(connection, key, text, valueType).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Saving application setting {Setting} failed", key);
        }
    }

    public Task SetValueAsync<T>(string key, T value)
    {
        var (text, valueType) = ApplicationSettingsConventions.Serialize(value);
        return SetStoredValueAsync(key, text, valueType);
    }

    /// <summary>
    /// Stores text under the given data type; with needsEncryption the ValueType is tagged
    /// "encrypted:" + dataType, the convention for values that are to be kept encrypted.
    /// </summary>
    public Task SetValueAsync(string setting, string value, string dataType, bool needsEncryption) =>
        SetStoredValueAsync(setting, value, ApplicationSettingsConventions.ValueTypeFor(dataType, needsEncryption));

    private async Task SetStoredValueAsync(string key, string text, string valueType)
    {
        // Load before touching the cache. A first load run after the write below would clear that
        // write from the cache.
        await EnsureInitializedAsync().ConfigureAwait(false);
        cache[key] = (text, valueType);
        try
        {
            await using var connection = await OpenAsync().ConfigureAwait(false);
            if (connection != null)
            {
                await ApplicationSettingsStore.WriteRawAsync(connection, key, text, valueType).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Saving application setting {Setting} failed", key);
        }
    }

    private T ConvertCached<T>(string key, T defaultValue)
    {
        // A missing row and empty text both give the default, as in ApplicationSettingsStore.
        return cache.TryGetValue(key, out var stored) && !string.IsNullOrEmpty(stored.Value)
            ? ApplicationSettingsConventions.Convert(stored.Value, defaultValue, logger)
            : defaultValue;
    }

    public Task<string?> GetStringAsync(string key, string? defaultValue = null) => GetValueAsync(key, defaultValue);

    public Task<int> GetIntAsync(string key, int defaultValue = 0) => GetValueAsync(key, defaultValue);

    public Task<bool> GetBoolAsync(string key, bool defaultValue = false) => GetValueAsync(key, defaultValue);

    public Task<double> GetDoubleAsync(string key, double defaultValue = 0) => GetValueAsync(key, defaultValue);

    /// <summary>
    /// A null default becomes DateTime.MinValue.
    /// </summary>
    public Task<DateTime> GetDateTimeAsync(string key, DateTime? defaultValue = null) => GetValueAsync(key, defaultValue ?? DateTime.MinValue);

    public Task SetDateTimeAsync(string key, DateTime value) => SetValueAsync(key, value);

    public async Task<T?> GetEnumAsync<T>(string key, T? defaultValue = null) where T : struct, Enum
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        return GetEnum(key, defaultValue);
    }

    public DateTime GetDateTime(string key, DateTime? defaultValue = null) => GetValue(key, defaultValue ?? DateTime.MinValue);

    public void SetDateTime(string key, DateTime value) => SetValue(key, value);

    public async Task<T?> GetJsonAsync<T>(string key)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        return GetJson<T>(key);
    }

    public string GetString(string key, string? defaultValue = null) => GetValue(key, defaultValue);

    public int GetInt(string key, int defaultValue = 0) => GetValue(key, defaultValue);

    public bool GetBool(string key, bool defaultValue = false) => GetValue(key, defaultValue);

    public T? GetEnum<T>(string key, T? defaultValue = null) where T : struct, Enum
    {
        EnsureLoaded();
        // Case-insensitive and ignoring ValueType. Enum.TryParse also accepts numeric text, so "7"
        // parses even when 7 is not a defined member.
        return cache.TryGetValue(key, out var stored) && Enum.TryParse(stored.Value, true, out T parsed) ? parsed : defaultValue;
    }

    public T? GetJson<T>(string key)
    {
        EnsureLoaded();
        // Missing, empty or whitespace text gives default(T). Text that is not valid JSON for T is
        // logged as a warning and also gives default(T).
        if (!cache.TryGetValue(key, out var stored) || string.IsNullOrWhiteSpace(stored.Value))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(stored.Value);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Application setting {Setting} does not hold {Type} JSON", key, typeof(T).Name);
            return default;
        }
    }

    public Task SetBoolAsync(string key, bool value) => SetValueAsync(key, value);

    public Task SetIntAsync(string key, int value) => SetValueAsync(key, value);

    public Task SetDoubleAsync(string key, double value) => SetValueAsync(key, value);

    public Task SetEnumAsync<TEnum>(string key, TEnum value) where TEnum : struct, Enum => SetValueAsync(key, value);

    public Task SetJsonAsync<T>(string key, T value) => SetRawJsonAsync(key, JsonSerializer.Serialize(value));

    public void SetBool(string key, bool value) => SetValue(key, value);

    public void SetInt(string key, int value) => SetValue(key, value);

    public void SetDouble(string key, double value) => SetValue(key, value);

    public void SetEnum<TEnum>(string key, TEnum value) where TEnum : struct, Enum => SetValue(key, value);

    public void SetJson<T>(string key, T value)
    {
        EnsureLoaded();
        var json = JsonSerializer.Serialize(value);
        // The "json" tag is the ValueType recorded for values written by this method and by
        // SetRawJsonAsync.
        cache[key] = (json, "json");
        try
        {
            using var connection = Open();
            if (connection != null)
            {
                ApplicationSettingsStore.WriteRawAsync(connection, key, json, "json").GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Saving application setting {Setting} failed", key);
        }
    }

    private async Task SetRawJsonAsync(string key, string json)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        cache[key] = (json, "json");
        try
        {
            await using var connection = await OpenAsync().ConfigureAwait(false);
            if (connection != null)
            {
                await ApplicationSettingsStore.WriteRawAsync(connection, key, json, "json").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Saving application setting {Setting} failed", key);
        }
    }

    #endregion

    #region Timed options

    public bool OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey key, TimeSpan interval) => OptionNeedsToRunAfterIntervalExceeds(key.ToString(), interval);

    /// <summary>
    /// True when the option last ran more than <paramref name="interval"/> ago (or never); the run
    /// time is then recorded as now, so the next call waits another interval.
    /// </summary>
    public bool OptionNeedsToRunAfterIntervalExceeds(string key, TimeSpan interval)
    {
        // A setting that was never recorded reads as DateTime.MinValue, so the first call always
        // returns true.
        var lastRun = GetValue(key, DateTime.MinValue);
        // Local time on both sides. For example, with a 1-day interval, a last run 25 hours ago
        // returns true and records now, while 23 hours ago or exactly 24 hours returns false.
        if (DateTime.Now - lastRun <= interval)
        {
            return false;
        }

        SetValue(key, DateTime.Now);
        return true;
    }

    public Task<bool> OptionNeedsToRunAfterIntervalExceedsAsync(ApplicationSettingKey key, TimeSpan interval) => OptionNeedsToRunAfterIntervalExceedsAsync(key.ToString(), interval);

    public async Task<bool> OptionNeedsToRunAfterIntervalExceedsAsync(string key, TimeSpan interval)
    {
        var lastRun = await GetValueAsync(key, DateTime.MinValue).ConfigureAwait(false);
        if (DateTime.Now - lastRun <= interval)
        {
            return false;
        }

        await SetValueAsync(key, DateTime.Now).ConfigureAwait(false);
        return true;
    }

    #endregion

    #region Dynamic settings

    public string BuildDynamicKey(DynamicSettingKey key, params string[] descriptors) => ApplicationSettingsConventions.BuildDynamicKey(key, descriptors, logger);

    public T GetDynamicValue<T>(DynamicSettingKey key, T defaultValue, params string[] descriptors) => GetValue(BuildDynamicKey(key, descriptors), defaultValue);

    public Task<T> GetDynamicValueAsync<T>(DynamicSettingKey key, T defaultValue, params string[] descriptors) => GetValueAsync(BuildDynamicKey(key, descriptors), defaultValue);

    public void SetDynamicValue<T>(DynamicSettingKey key, T value, params string[] descriptors) => SetValue(BuildDynamicKey(key, descriptors), value);

    public Task SetDynamicValueAsync<T>(DynamicSettingKey key, T value, params string[] descriptors) => SetValueAsync(BuildDynamicKey(key, descriptors), value);

    public T GetDynamicJson<T>(DynamicSettingKey key, params string[] descriptors) => GetJson<T>(BuildDynamicKey(key, descriptors));

    public Task<T> GetDynamicJsonAsync<T>(DynamicSettingKey key, params string[] descriptors) => GetJsonAsync<T>(BuildDynamicKey(key, descriptors));

    public void SetDynamicJson<T>(DynamicSettingKey key, T value, params string[] descriptors) => SetJson(BuildDynamicKey(key, descriptors), value);

    public Task SetDynamicJsonAsync<T>(DynamicSettingKey key, T value, params string[] descriptors) => SetJsonAsync(BuildDynamicKey(key, descriptors), value);

    public Task<bool> DynamicOptionNeedsToRunAfterIntervalExceedsAsync(DynamicSettingKey key, TimeSpan interval, params string[] descriptors) =>
        OptionNeedsToRunAfterIntervalExceedsAsync(BuildDynamicKey(key, descriptors), interval);

    #endregion

    #region Database connections

    public List<DatabaseMenuItem> GetDatabaseMenuItems() => databaseConnectionService.GetDatabaseMenuItems();

    public async Task<List<SqlServer>> GetSqlServersAsync() => (await databaseConnectionService.LoadAsync().ConfigureAwait(false))?.SqlServers ?? new List<SqlServer>();

    /// <summary>One key per server and database, whatever the case, for de-duplicating menu items.</summary>
    public string DatabaseMenuItemKey(DatabaseMenuItem item) =>
        $"{item?.ServerName}|{item?.DatabaseName}".ToUpperInvariant();

    #endregion

    #region Store, vendor and point of sale

    public string StoreNumber { get => GetValue(nameof(StoreNumber), string.Empty); set => SetValue(nameof(StoreNumber), value); }

    public string StoreName { get => GetValue(nameof(StoreName), string.Empty); set => SetValue(nameof(StoreName), value); }

    public string RSC { get => GetValue(nameof(RSC), string.Empty); set => SetValue(nameof(RSC), value); }

    public bool UseStoreGrouping => GetValue(nameof(UseStoreGrouping), false);

    /// <summary>
    /// Deserialized again on every read, so changes to the returned list are not kept until the
    /// list is written back with SetJson.
    /// </summary>
    public List<StoreSettings> Stores => GetJson<List<StoreSettings>>(nameof(Stores)) ?? new List<StoreSettings>();

    public StoreSettings? PrimaryStore => Stores.FirstOrDefault(s => s.Primary);

    /// <summary>The configured stores' numbers, or the single store number when no store list is kept.</summary>
    public List<string> StoreNumberList
    {
        get
        {
            // Blank numbers are dropped and duplicates removed; the comparison is case-sensitive,
            // so "a1" and "A1" both stay.
            var numbers = Stores.Select(s => s.StoreNumber).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            if (numbers.Count == 0 && !string.IsNullOrWhiteSpace(StoreNumber))
            {
                numbers.Add(StoreNumber);
            }

            return numbers;
        }
    }

    /// <summary>The vendor, stored by its <see cref="VendorTypeEnum"/> name.</summary>
    public LorraBexVendor LorraBexVendor
    {
        get => new LorraBexVendor(GetValue(nameof(LorraBexVendor), string.Empty));
        // A null vendor is stored as Unknown.
        set => SetValue(nameof(LorraBexVendor), (value?.VendorType ?? VendorTypeEnum.Unknown).ToString());
    }

    public LorraBexVendor PrimaryVendor => LorraBexVendor;

    public VendorTypeEnum PrimaryVendorType => LorraBexVendor.VendorType;

    public int PrimaryVendorId => LorraBexVendor.VendorId;

    public string PrimaryVendorName => LorraBexVendor.Name;

    public string PrimaryVendorNameShort => LorraBexVendor.NameShort;

    /// <summary>When vendor data last finished syncing.</summary>
    public DateTime VendorLastUpdate => GetValue(ApplicationSettingKey.LastVendorDataSyncDate, new DateTime());

    /// <summary>The point-of-sale system, stored by its <see cref="PointOfSaleSystemTypeEnum"/> name.</summary>
    public PointOfSaleSystem PointOfSaleSystem
    {
        // A new object on every read, built from two settings. Changing LastPOSDataUpdate on it is
        // never saved.
        get => new PointOfSaleSystem(GetValue(nameof(PointOfSaleSystem), string.Empty))
        {
            LastPOSDataUpdate = GetValue(ApplicationSettingKey.POSImportEnd, new DateTime()),
        };
        set => SetValue(nameof(PointOfSaleSystem), (value?.PointOfSaleSystemType ?? PointOfSaleSystemTypeEnum.Unknown).ToString());
    }

    public PointOfSaleSystemTypeEnum PointOfSaleSystemType => PointOfSaleSystem.PointOfSaleSystemType;

    public string PointOfSaleSystemTypeName => PointOfSaleSystem.PointOfSaleSystemTypeName;

    /// <summary>Store number, vendor and point of sale are all set.</summary>
    public bool HasValidBasicInformationSettings =>
        !string.IsNullOrWhiteSpace(StoreNumber)
        && PrimaryVendorId > 0
        && PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Unknown;

    public PriceLevelModelEnum PriceLevelConfiguration => this.GetEffectivePriceLevelModel();

    /// <summary>
    /// Makes the store, vendor and RSC the primary ones, in the single settings and in the store list.
    /// </summary>
    public async Task<bool> UpdatePrimaryStoreAsync(string storeNumber, int vendorId, string rscCode)
    {
        try
        {
            await EnsureInitializedAsync().ConfigureAwait(false);
            await SetValueAsync(nameof(StoreNumber), storeNumber).ConfigureAwait(false);
            // The vendor is stored by enum name, so vendorId must be a VendorTypeEnum value. An
            // undefined id, for example 999, is stored as the text "999".
            await SetValueAsync(nameof(LorraBexVendor), ((VendorTypeEnum)vendorId).ToString()).ConfigureAwait(false);
            await SetValueAsync(nameof(RSC), rscCode).ConfigureAwait(false);

            // A private copy, which is why the whole list is written back at the end.
            var stores = Stores;
            foreach (var store in stores)
            {
                store.Primary = false;
            }

            // Matched on store number and vendor together; the same number under another vendor
            // gets a new entry.
            var primary = stores.FirstOrDefault(s => s.StoreNumber == storeNumber && s.VendorId == vendorId);
            if (primary == null)
            {
                primary = new StoreSettings { StoreNumber = storeNumber, VendorId = vendorId };
                stores.Add(primary);
            }

            primary.Primary = true;
            primary.RSC = rscCode;
            // Each write logs its own failure instead of throwing, so true means the cache was
            // updated, not necessarily the database.
            await SetJsonAsync(nameof(Stores), stores).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Updating the primary store to {StoreNumber} failed", storeNumber);
            return false;
        }
    }

    #endregion

    #region Contacts and organization

    public List<ContactSettings> Contacts => GetJson<List<ContactSettings>>(nameof(Contacts)) ?? new List<ContactSettings>();

    public string ContactName { get => GetValue(nameof(ContactName), string.Empty); set => SetValue(nameof(ContactName), value); }

    public string ContactFirstName { get => GetValue(nameof(ContactFirstName), string.Empty); set => SetValue(nameof(ContactFirstName), value); }

    public string ContactLastName { get => GetValue(nameof(ContactLastName), string.Empty); set => SetValue(nameof(ContactLastName), value); }

    public string ContactEmail { get => GetValue(nameof(ContactEmail), string.Empty); set => SetValue(nameof(ContactEmail), value); }

    public string ContactPhone { get => GetValue(nameof(ContactPhone), string.Empty); set => SetValue(nameof(ContactPhone), value); }

    public OrganizationSettings? OrganizationSettings
    {
        get => GetJson<OrganizationSettings>(nameof(OrganizationSettings));
        set => SetJson(nameof(OrganizationSettings), value);
    }

    #endregion

    #region License

    /// <summary>
    /// The stored license, or the session-only one while it is set. Assigning stores it.
    /// </summary>
    public ApplicationLicenseSettings ApplicationLicense
    {
        // Precedence: the session license, then the stored one, then an empty license, never null.
        get => sessionLicense ?? GetJson<ApplicationLicenseSettings>(nameof(ApplicationLicense)) ?? new ApplicationLicenseSettings();
        set
        {
            // Storing a license ends any session-only override.
            sessionLicense = null;
            SetJson(nameof(ApplicationLicense), value);
        }
    }

    /// <summary>Uses a license for this session without storing it.</summary>
    public void SetApplicationLicenseForSessionOnly(ApplicationLicenseSettings license)
    {
        // Load first. A first load afterwards would run Fill and clear the license set here.
        EnsureLoaded();
        sessionLicense = license;
    }

    /// <summary>The number of stores the license allows.</summary>
    public int StoreCountLimit => ApplicationLicense.StoreCount;

    /// <summary>
    /// Kept in memory only, never stored in the database.
    /// </summary>
    public bool IsOfflineLicenseMode { get; set; }

    public int OfflineLicenseDaysRemaining { get; set; }

    public void SetOfflineLicenseMode(bool isOffline, int daysRemaining)
    {
        IsOfflineLicenseMode = isOffline;
        OfflineLicenseDaysRemaining = daysRemaining;
    }

    /// <summary>The stored administrator password; null when none is stored, so nothing matches it.</summary>
    public string AdminPassword => GetValue<string>(nameof(AdminPassword), null);

    #endregion

    #region Machine and application

    /// <summary>This machine's identity, created and stored on first use.</summary>
    public ComputerSettings ComputerSettings
    {
        get
        {
            // A missing or unreadable value is replaced by new settings and stored at once, so
            // later reads return the same identity. If the database write fails, the cache still
            // holds it for this session.
            var settings = GetJson<ComputerSettings>(nameof(ComputerSettings));
            if (settings == null)
            {
                settings = new ComputerSettings();
                SetJson(nameof(ComputerSettings), settings);
            }

            return settings;
        }
    }

    public string PCGUID => ComputerSettings.GUID;

    public string PCName => Environment.MachineName;

    public string UserName => Environment.UserName;

    public bool IsSupportMachine { get => GetValue(nameof(IsSupportMachine), false); set => SetValue(nameof(IsSupportMachine), value); }

    public string ActiveThemeName { get => GetValue(nameof(ActiveThemeName), string.Empty); set => SetValue(nameof(ActiveThemeName), value); }

    public string ActiveSelectionBoxViewName { get => GetValue(nameof(ActiveSelectionBoxViewName), string.Empty); set => SetValue(nameof(ActiveSelectionBoxViewName), value); }

    public string ActiveColumnViewName { get => GetValue(nameof(ActiveColumnViewName), string.Empty); set => SetValue(nameof(ActiveColumnViewName), value); }

    /// <summary>A database named on the command line; kept for this session only.</summary>
    public string CommandLineDatabaseName { get; set; } = string.Empty;

    /// <summary>
    /// 99999.99 is the value used when none is stored.
    /// </summary>
    public decimal MaximumRetailValue { get => GetValue(nameof(MaximumRetailValue), 99999.99m); set => SetValue(nameof(MaximumRetailValue), value); }

    public DateTime LastUpdated => GetValue(nameof(LastUpdated), DateTime.MinValue);

    public DateTime LastUsed { get => GetValue(nameof(LastUsed), DateTime.MinValue); set => SetValue(nameof(LastUsed), value); }

    public string FrameworkDescription => RuntimeInformation.FrameworkDescription;

    public string FrameworkName => AppContext.TargetFrameworkName ?? string.Empty;

    /// <summary>The running application's version.</summary>
    public string MMVersion => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;

    public string LOCALPATH => this.GetAlveTroFolder();

    public string ALTSKUIsMasterSKU => GetValue(nameof(ALTSKUIsMasterSKU), string.Empty);

    #endregion
}
