using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
namespace AlveTro.Common.Services;

/// <summary>
/// Configuration rows keyed by section, name and key; the list filters treat an empty string as
/// "any".
/// </summary>
public interface IGlobalFileConfigService
{
    /// <summary>
    /// Adds or updates a GlobalFileConfig record
    /// </summary>
    bool AddOrUpdate(GlobalFileConfig g);
    /// <summary>
    /// Inserts the row when no match exists and updates it otherwise.
    /// </summary>
    Task<bool> AddOrUpdateAsync(GlobalFileConfig g);

    /// <summary>
    /// Removes a single key; DeleteName and DeleteSection remove progressively wider sets of rows.
    /// </summary>
    bool DeleteKey(string section, string name, string key);
    Task<bool> DeleteKeyAsync(string section, string name, string key);

    /// <summary>
    /// Deletes all records for specified name within a section
    /// </summary>
    void DeleteName(string section, string name);

    /// <summary>
    /// Deletes all records for specified name within a section
    /// </summary>
    Task DeleteNameAsync(string section, string name);

    /// <summary>
    /// Deletes all options with the specified name
    /// </summary>
    bool DeleteOption(string optionName);
    /// <summary>
    /// Removes every row for optionName, not only the first match.
    /// </summary>
    Task<bool> DeleteOptionAsync(string optionName);

    /// <summary>
    /// Deletes multiple options by name
    /// </summary>
    void DeleteOptions(string[] str);
    /// <summary>
    /// Deletes each option name in the array in turn.
    /// </summary>
    Task DeleteOptionsAsync(string[] str);

    /// <summary>
    /// Deletes all records for specified section
    /// </summary>
    void DeleteSection(string section);

    /// <summary>
    /// Deletes all records for specified section
    /// </summary>
    Task DeleteSectionAsync(string section);

    /// <summary>
    /// Gets the first value of a specific key or returns empty string
    /// </summary>
    string GetFirstValue(string section, string name, string key, bool removeDuplicates, string defaultValue = "");

    /// <summary>
    /// Gets a specific configuration record
    /// </summary>
    GlobalFileConfig? GetGlobalFileConfig(string section, string name, string key);
    /// <summary>
    /// Returns null when no row matches.
    /// </summary>
    Task<GlobalFileConfig?> GetGlobalFileConfigAsync(string section, string name, string key);

    /// <summary>
    /// Gets filtered list of GlobalFileConfig records
    /// </summary>
    List<GlobalFileConfig> GetGlobalFileConfigList(string section = "", string name = "", string key = "");
    /// <summary>
    /// Empty arguments widen the filter, so calling with no arguments returns every row.
    /// </summary>
    Task<List<GlobalFileConfig>> GetGlobalFileConfigListAsync(string section = "", string name = "", string key = "");

    /// <summary>
    /// Deserializes a JSON configuration item
    /// OBSOLETE: Use GetGlobalFileConfigItemPlusJson instead
    /// </summary>
    [Obsolete("Use GetGlobalFileConfigItemPlusJson<T> instead. It returns JsonItemResult<T> with both Config and Value.", error: true)]
    T? GetJsonItem<T>(string section, string name, string key, T? defaultValue = default, int cacheSeconds = 0);
    [Obsolete("Use GetGlobalFileConfigItemPlusJsonAsync<T> instead. It returns JsonItemResult<T> with both Config and Value.", error: true)]
    Task<T?> GetJsonItemAsync<T>(string section, string name, string key, T? defaultValue = default, int cacheSeconds = 0);

    [Obsolete("Use GetGlobalFileConfigItemListPlusJson<T> instead. It returns List<JsonItemResult<T>> with both Config and Value.", error: true)]
    List<T?> GetJsonItemList<T>(string section, string name, int cacheSeconds = 0);
    [Obsolete("Use GetGlobalFileConfigItemListPlusJsonAsync<T> instead. It returns List<JsonItemResult<T>> with both Config and Value.", error: true)]
    Task<List<T?>> GetJsonItemListAsync<T>(string section, string name, int cacheSeconds = 0);


    /// <summary>
    /// Returns BOTH the GlobalFileConfig record and its deserialized value in one result.
    /// Callers that need the underlying config row (e.g. NameIndex for ordering) should prefer this.
    /// </summary>
    JsonItemResult<T> GetGlobalFileConfigItemPlusJson<T>(string section, string name, string key, int cacheSeconds = 0);
    Task<JsonItemResult<T>> GetGlobalFileConfigItemPlusJsonAsync<T>(string section, string name, string key, int cacheSeconds = 0);
    List<JsonItemResult<T>> GetGlobalFileConfigItemListPlusJson<T>(string section, string name, int cacheSeconds = 0);
    Task<List<JsonItemResult<T>>> GetGlobalFileConfigItemListPlusJsonAsync<T>(string section, string name, int cacheSeconds = 0);
    /// <summary>
    /// Same rows as GetGlobalFileConfigItemListPlusJson, intended for callers whose load must not
    /// silently fall back.
    /// </summary>
    List<JsonItemResult<T>> GetGlobalFileConfigItemListPlusJsonCritical<T>(string section, string name, int cacheSeconds = 0);

    /// <summary>
    /// Gets a dictionary of key-value pairs for a section/name combination
    /// </summary>
    Dictionary<string, T?> GetKeyValueList<T>(string section, string name, T? defaultValue = default, int cacheSeconds = 0);
    Task<Dictionary<string, T?>> GetKeyValueListAsync<T>(string section, string name, T? defaultValue = default, int cacheSeconds = 0);

    /// <summary>
    /// Gets a list of key-value pairs for ordered unique pairs
    /// </summary>
    List<KeyValuePair<string,string?>> GetKeyValuePairList(string section, string name, int cacheSeconds = 0);
    Task<List<KeyValuePair<string, string?>>> GetKeyValuePairListAsync(string section, string name, int cacheSeconds = 0);

    /// <summary>
    /// Gets distinct name list for a section
    /// </summary>
    List<string> GetNameListForSection(string section, int cacheSeconds = 0);
    Task<List<string>> GetNameListForSectionAsync(string section, int cacheSeconds = 0);

    /// <summary>
    /// Gets the value for a specific option
    /// </summary>
    T? GetOptionValue<T>(string optionName, T defaultValue = default);
    Task<T?> GetOptionValueAsync<T>(string optionName, T? defaultValue = default);

    /// <summary>
    /// Gets the option value as a TimeSpan since it was last updated
    /// </summary>
    TimeSpan GetTimeSpanSince(string optionName, DateTime? defaultValue = null);
    Task<TimeSpan> GetTimeSpanSinceAsync(string optionName, DateTime? defaultValue = null);

    /// <summary>
    /// Gets a specific value with type conversion
    /// </summary>
    T? GetValue<T>(string section, string name, string key, T? defaultValue = default, int cacheSeconds = 0);
    Task<T?> GetValueAsync<T>(string section, string name, string key, T? defaultValue = default, int cacheSeconds = 0);
    string GetValueWhere(string section, string name, string key, string defaultValue = "", int cacheSeconds = 0);

    /// <summary>
    /// Gets the version for an option
    /// </summary>
    int GetVersion(string optionName);

    /// <summary>
    /// value is measured in units of optionRunInterval, so Hours with 6 means run again once six
    /// hours have passed.
    /// </summary>
    bool OptionNeedsToRunAfterIntervalExceeds(string optionName, TimedOptionIncrement optionRunInterval, double value);
    Task<bool> OptionNeedsToRunAfterIntervalExceedsAsync(string optionName, TimedOptionIncrement optionRunInterval, double value);

    bool SetJsonValue<T>(string section, string name, string key, T item);
    Task<bool> SetJsonValueAsync<T>(string section, string name, string key, T item);

    /// <summary>
    /// Sets the last-time timestamp for an option
    /// </summary>
    bool SetLastTime(string optionName, DateTime? defaultValue = null);
    Task<bool> SetLastTimeAsync(string optionName, DateTime? defaultValue = null);

    /// <summary>
    /// Sets an option value and updates its timestamp
    /// </summary>
    bool SetOptionValue(string optionName, string value);
    Task<bool> SetOptionValueAsync(string optionName, string value);

    /// <summary>
    /// Sets a specific value with type-safe handling
    /// </summary>
    bool SetValue(string section, string name, string key, string value);
    Task<bool> SetValueAsync(string section, string name, string key, string value);

    /// <summary>
    /// Sets the version for an option
    /// </summary>
    bool SetVersion(string optionName, int version);

    /// <summary>
    /// Clears all JSON deserialization cache (useful when configuration changes)
    /// </summary>
    void ClearJsonCache();

    /// <summary>
    /// Clears JSON cache for specific configuration
    /// </summary>
    void ClearJsonCache(string section, string name);

    /// <summary>
    /// Clears JSON cache for specific key
    /// </summary>
    void ClearJsonCache(string section, string name, string key);

    /// <summary>
    /// Reset all cached properties for testing/refresh purposes
    /// </summary>
    void ResetCachedProperties();

    string ActiveStrategyName { get; set; }

    /// <summary>
    /// Saved backup directory path.
    /// </summary>
    string BackupDirectory { get; set; }
}
