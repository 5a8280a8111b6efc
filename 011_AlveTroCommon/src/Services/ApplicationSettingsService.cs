/*
 * Declares the application settings contract and two SQL enums. Values are read and written by
 * ApplicationSettingKey or by string key, with sync and async forms, generic and typed overloads
 * (string, int, bool, double, DateTime, enum, JSON), and defaults when a caller omits one. Dynamic
 * keys combine a DynamicSettingKey with descriptor strings, and interval checks take a key and a
 * TimeSpan. Initialization members sit beside read-only and settable properties for stores,
 * contacts, license, computer, point-of-sale system and vendor.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using static System.Net.WebRequestMethods;

namespace AlveTro.Common.Services;

public interface IApplicationSettingsService
{
    bool HasValidBasicInformationSettings { get; }
    decimal MaximumRetailValue { get; set; }
    string AdminPassword { get; }
    string ActiveThemeName { get; set; }
    string CommandLineDatabaseName { get; set; }
    List<StoreSettings> Stores { get; }
    List<ContactSettings> Contacts { get; }
    DateTime LastUpdated { get; }
    DateTime LastUsed { get; set; }
    string PointOfSaleSystemTypeName { get; }

    string RSC
    {
        get; set;
    }
    string ActiveSelectionBoxViewName { get; set; }
    string ActiveColumnViewName { get; set; }
    int StoreCountLimit { get; }

    bool IsOfflineLicenseMode { get; set; }
    int OfflineLicenseDaysRemaining { get; set; }
    string FrameworkDescription { get; }
    string FrameworkName { get; }
    List<string> StoreNumberList { get; }

    Task InitializeAsync();

    Task EnsureInitializedAsync();

    Task EnsureTableExistsAsync();

    Task ReinitializeAsync();

    /// <summary>
    /// When omitted, defaultValue is default(T): null for reference types, 0 for numeric types and
    /// false for bool.
    /// </summary>
    T GetValue<T>(ApplicationSettingKey key, T defaultValue = default);

    Task<T> GetValueAsync<T>(ApplicationSettingKey key, T defaultValue = default);

    void SetValue<T>(ApplicationSettingKey key, T value);
    Task SetValueAsync<T>(ApplicationSettingKey key, T value);
    /// <summary>
    /// These string-key overloads have the same signatures as the ApplicationSettingKey overloads
    /// above, with the key passed as a string.
    /// </summary>
    T GetValue<T>(string key, T defaultValue = default);
    Task<T> GetValueAsync<T>(string key, T defaultValue = default);
    void SetValue<T>(string key, T value);
    Task SetValueAsync<T>(string key, T value);
    Task<string?> GetStringAsync(string key, string? defaultValue = null);
    Task<int> GetIntAsync(string key, int defaultValue = 0);
    Task<bool> GetBoolAsync(string key, bool defaultValue = false);
    Task<double> GetDoubleAsync(string key, double defaultValue = 0);
    /// <summary>
    /// An optional DateTime parameter can only have default(DateTime) as a constant, so the default
    /// is a nullable DateTime that stays null when omitted.
    /// </summary>
    Task<DateTime> GetDateTimeAsync(string key, DateTime? defaultValue = null);
    Task SetDateTimeAsync(string key, DateTime value);
    /// <summary>
    /// T is constrained to struct, so T? is Nullable&lt;T&gt;. That makes null a usable default
    /// that differs from every enum member, including the zero one.
    /// </summary>
    Task<T?> GetEnumAsync<T>(string key, T? defaultValue = null) where T : struct, Enum;
    DateTime GetDateTime(string key, DateTime? defaultValue = null);
    void SetDateTime(string key, DateTime value);
    /// <summary>
    /// T is unconstrained here, so T? only annotates reference types; for a value type T the return
    /// type is plain T and cannot be null.
    /// </summary>
    Task<T?> GetJsonAsync<T>(string key);
    string GetString(string key, string? defaultValue = null);
    int GetInt(string key, int defaultValue = 0);
    bool GetBool(string key, bool defaultValue = false);
    T? GetEnum<T>(string key, T? defaultValue = null) where T : struct, Enum;
    T? GetJson<T>(string key);
    Task SetBoolAsync(string key, bool value);
    Task SetIntAsync(string key, int value);
    Task SetDoubleAsync(string key, double value);
    Task SetEnumAsync<TEnum>(string key, TEnum value) where TEnum : struct, Enum;
    Task SetJsonAsync<T>(string key, T value);
    void SetBool(string key, bool value);
    void SetInt(string key, int value);
    void SetDouble(string key, double value);
    void SetEnum<TEnum>(string key, TEnum value) where TEnum : struct, Enum;
    void SetJson<T>(string key, T value);

    // Option retrieval methods
    bool OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey key, TimeSpan interval);

    bool OptionNeedsToRunAfterIntervalExceeds(string key, TimeSpan interval);

    // Async versions
    Task<bool> OptionNeedsToRunAfterIntervalExceedsAsync(ApplicationSettingKey key, TimeSpan interval);
    Task<bool> OptionNeedsToRunAfterIntervalExceedsAsync(string key, TimeSpan interval);

    // Dynamic Settings Support
    string BuildDynamicKey(DynamicSettingKey key, params string[] descriptors);
    /// <summary>
    /// descriptors is a params array that follows the required default, so a call reads
    /// GetDynamicValue(key, 0, a, b), with a and b passed as descriptors.
    /// </summary>
    T GetDynamicValue<T>(DynamicSettingKey key, T defaultValue, params string[] descriptors);
    Task<T> GetDynamicValueAsync<T>(DynamicSettingKey key, T defaultValue, params string[] descriptors);
    void SetDynamicValue<T>(DynamicSettingKey key, T value, params string[] descriptors);
    Task SetDynamicValueAsync<T>(DynamicSettingKey key, T value, params string[] descriptors);

    // Dynamic JSON Support  
    T GetDynamicJson<T>(DynamicSettingKey key, params string[] descriptors);
    Task<T> GetDynamicJsonAsync<T>(DynamicSettingKey key, params string[] descriptors);
    void SetDynamicJson<T>(DynamicSettingKey key, T value, params string[] descriptors);
    Task SetDynamicJsonAsync<T>(DynamicSettingKey key, T value, params string[] descriptors);

    // Dynamic Timed Options Support
    Task<bool> DynamicOptionNeedsToRunAfterIntervalExceedsAsync(DynamicSettingKey key, TimeSpan interval, params string[] descriptors);


    // Database integration methods
    List<DatabaseMenuItem> GetDatabaseMenuItems();
    Task<List<SqlServer>> GetSqlServersAsync();

    /// <summary>
    /// Takes the offline flag and the day count together; IsOfflineLicenseMode and
    /// OfflineLicenseDaysRemaining also carry setters of their own.
    /// </summary>
    void SetOfflineLicenseMode(bool isOffline, int daysRemaining);

    string PCGUID { get; }
    string PCName { get; }
    PointOfSaleSystem PointOfSaleSystem { get; set; }
    PointOfSaleSystemTypeEnum PointOfSaleSystemType { get; }
    LorraBexVendor LorraBexVendor { get; set; }
    ApplicationLicenseSettings ApplicationLicense { get; }
    ComputerSettings ComputerSettings { get; }
    bool IsInitialized { get; }
    bool IsSupportMachine { get; set; }
    int PrimaryVendorId { get; }
    string StoreNumber { get; set; }
    string StoreName { get; set; }
    string ContactName { get; set; }
    string ContactFirstName { get; set; }
    string ContactLastName { get; set; }
    string ContactEmail { get; set; }
    string PrimaryVendorNameShort { get; }
    string PrimaryVendorName { get; }

    /// <summary>
    /// This is the only member of the interface that takes a vendor id; PrimaryVendorId and both
    /// vendor name properties have no setter.
    /// </summary>
    Task<bool> UpdatePrimaryStoreAsync(string storeNumber, int vendorId, string rscCode);
}

/// <summary>
/// Minimum is 0, so default(SqlOperationType) is Minimum; the member named Default is 11, not the
/// zero value.
/// </summary>
public enum SqlOperationType
{
    Minimum,
    QuickQuery,
    StandardQuery,
    DataModification,
    IndexOperation,
    SchemaOperation,
    TableRename,
    BatchOperation,
    ScriptExecution,
    TimeoutManagement,
    DataUpdate,
    Default,
    DROP,
    Read,
    SelectOrHinting,
    SqlTimeout,
    Write,
}

/// <summary>
/// None is 0, so an unset value reads as None; OutOfMemory (1) and Memory (5) are separate values
/// and never compare equal.
/// </summary>
public enum SqlResourceFailureKind
{
    None,
    OutOfMemory,
    LogFull,
    DataFileFull,
    ExpressSizeLimit,
    Memory,
}
