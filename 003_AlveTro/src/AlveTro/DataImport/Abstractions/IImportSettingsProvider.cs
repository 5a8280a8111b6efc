/*
 * Reads import settings: the point-of-sale system and primary vendor names, the store number, the
 * RSC, and the configured stores with one primary store. Application settings are read and written
 * by key, in sync and async forms. Dynamic settings are also keyed by an identifier string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.DataImport.Abstractions;

public interface IImportSettingsProvider
{
    PointOfSaleSystemTypeEnum PointOfSaleSystemType { get; }
    string PointOfSaleSystemTypeName { get; }
    PointOfSaleSystem PointOfSaleSystem { get; }
    VendorTypeEnum PrimaryVendorType { get; }
    string PrimaryVendorName { get; }
    string PrimaryVendorNameShort { get; }

    string StoreNumber { get; }

    string RSC { get; }

    List<StoreSettings> Stores { get; }
    StoreSettings PrimaryStore { get; }

    /// <summary>
    /// Getters return the given default's type T; application values are set as strings.
    /// </summary>
    T GetValue<T>(ApplicationSettingKey key, T defaultValue);
    void SetValue(ApplicationSettingKey key, string value);
    Task<T> GetValueAsync<T>(ApplicationSettingKey key, T defaultValue);
    Task SetValueAsync(ApplicationSettingKey key, string value);

    Task<T> GetDynamicValueAsync<T>(DynamicSettingKey key, T defaultValue, string identifier);
    /// <summary>
    /// Unlike application settings, dynamic values are set as typed T values.
    /// </summary>
    Task SetDynamicValueAsync<T>(DynamicSettingKey key, T value, string identifier);
}
