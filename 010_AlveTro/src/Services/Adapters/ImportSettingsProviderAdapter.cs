/*
 * Presents ApplicationSettingsService as IImportSettingsProvider, so import code can read
 * point-of-sale, vendor and store settings and can get or set stored values. Each property is
 * expression-bodied and reads the wrapped service on every access. Nothing is cached here, so a
 * setting changed elsewhere shows up on the next read.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.DataImport.Abstractions;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Adapter that wraps ApplicationSettingsService to implement IImportSettingsProvider.
/// </summary>
public class ImportSettingsProviderAdapter(ApplicationSettingsService applicationSettingsService) : IImportSettingsProvider
{
    public PointOfSaleSystemTypeEnum PointOfSaleSystemType => applicationSettingsService.PointOfSaleSystemType;
    public string PointOfSaleSystemTypeName => applicationSettingsService.PointOfSaleSystemTypeName;
    public PointOfSaleSystem PointOfSaleSystem => applicationSettingsService.PointOfSaleSystem;
    
    public VendorTypeEnum PrimaryVendorType => applicationSettingsService.PrimaryVendorType;
    public string PrimaryVendorName => applicationSettingsService.PrimaryVendorName;
    public string PrimaryVendorNameShort => applicationSettingsService.PrimaryVendorNameShort;
    
    public string StoreNumber => applicationSettingsService.StoreNumber;
    public string RSC => applicationSettingsService.RSC;
    public List<StoreSettings> Stores => applicationSettingsService.Stores;
    public StoreSettings PrimaryStore => applicationSettingsService.PrimaryStore;
    
    /// <summary>
    /// Reading the stored value and converting it to T both happen in the wrapped service;
    /// defaultValue is only passed along.
    /// </summary>
    public T GetValue<T>(ApplicationSettingKey key, T defaultValue)
        => applicationSettingsService.GetValue(key, defaultValue);

    /// <summary>
    /// Writes take a string rather than T, so callers must turn a value into text before storing
    /// it.
    /// </summary>
    public void SetValue(ApplicationSettingKey key, string? value)
        => applicationSettingsService.SetValue(key, value);

    public Task<T> GetValueAsync<T>(ApplicationSettingKey key, T defaultValue)
        => applicationSettingsService.GetValueAsync(key, defaultValue);

    public Task SetValueAsync(ApplicationSettingKey key, string? value)
        => applicationSettingsService.SetValueAsync(key, value);

    /// <summary>
    /// Dynamic settings take an identifier string in addition to the key. The key, the identifier
    /// and the typed value on write are all forwarded unchanged.
    /// </summary>
    public Task<T> GetDynamicValueAsync<T>(DynamicSettingKey key, T defaultValue, string identifier)
        => applicationSettingsService.GetDynamicValueAsync(key, defaultValue, identifier);

    public Task SetDynamicValueAsync<T>(DynamicSettingKey key, T value, string identifier)
        => applicationSettingsService.SetDynamicValueAsync(key, value, identifier);
}
