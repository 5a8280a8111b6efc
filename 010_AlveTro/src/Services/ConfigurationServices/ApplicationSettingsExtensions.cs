/*
 * Wraps a generic key-value settings service in named, typed accessors, one getter/setter pair per
 * ApplicationSettingKey member, with an extra awaitable pair for ten of them. Scalar settings go
 * through GetValue/SetValue with the enum key itself and a per-setting default passed to each
 * read. Structured settings go through GetJson/SetJson, keyed by the enum member's name as a
 * string and passed no default. Each method is a single delegating expression and the class holds
 * no state, so persistence, caching, type conversion and missing-key behaviour all live in the
 * service. Each getter and setter for one key use the same key and type, so a value written by one
 * is read back by the other.
 */
using System;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.ViewModels;

namespace AlveTro.Services.ConfigurationServices;

/// <summary>
/// Every member is an extension method on IApplicationSettingsService, so callers write svc.GetX()
/// instead of naming a key and a type. To add a setting, add the ApplicationSettingKey member and a
/// getter/setter pair that share both the key and the type argument. If a getter read a key with a
/// different type than its setter writes, the conversion would fall to the service. Setters forward
/// their argument unchanged, so no range, null or length check happens at this layer.
/// </summary>
public static class ApplicationSettingsExtensions
{
    /// <summary>
    /// The default handed to GetValue is string.Empty rather than null. So when the service falls
    /// back to the supplied default, a caller that never stored a scheme name receives an empty
    /// string. This key is the first of the ten settings that also have awaitable variants.
    /// </summary>
    public static string GetRoundingSchemeName(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.RoundingSchemeName, string.Empty);
    public static void SetRoundingSchemeName(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.RoundingSchemeName, value);
    /// <summary>
    /// The awaitable pair uses the same key and default as the synchronous pair above it, so a
    /// value written with SetRoundingSchemeName is read back by GetRoundingSchemeNameAsync and the
    /// other way round. These methods are not async, so the service's Task is returned directly and
    /// no state machine is built here. As a result, anything the service throws before returning
    /// its Task surfaces at the call itself rather than at the await.
    /// </summary>
    public static Task<string> GetRoundingSchemeNameAsync(this IApplicationSettingsService svc) => svc.GetValueAsync<string>(ApplicationSettingKey.RoundingSchemeName, string.Empty);
    public static Task SetRoundingSchemeNameAsync(this IApplicationSettingsService svc, string value) => svc.SetValueAsync(ApplicationSettingKey.RoundingSchemeName, value);

    /// <summary>
    /// Index settings like this one default to 0, the first position. Nothing here checks a stored
    /// index against the length of the list it selects from. A caller using it must bound it, for
    /// example treating a stored 5 as out of range when only 3 entries exist.
    /// </summary>
    public static int GetPrintDestinationIndex(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.PrintDestinationIndex, 0);
    public static void SetPrintDestinationIndex(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.PrintDestinationIndex, value);
    public static Task<int> GetPrintDestinationIndexAsync(this IApplicationSettingsService svc) => svc.GetValueAsync<int>(ApplicationSettingKey.PrintDestinationIndex, 0);
    public static Task SetPrintDestinationIndexAsync(this IApplicationSettingsService svc, int value) => svc.SetValueAsync(ApplicationSettingKey.PrintDestinationIndex, value);

    /// <summary>
    /// Defaults to the literal "Simple-10" instead of an empty string. The setter accepts any
    /// string, so a value that matches none of the names a consumer expects is still stored as
    /// given.
    /// </summary>
    public static string GetCostBreakTypeSelected(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.CostBreakTypeSelected, "Simple-10");
    public static void SetCostBreakTypeSelected(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.CostBreakTypeSelected, value);
    /// <summary>
    /// Same key and same "Simple-10" default as the synchronous getter. If one default literal is
    /// changed without the other, the two read paths disagree for a store that has nothing saved.
    /// </summary>
    public static Task<string> GetCostBreakTypeSelectedAsync(this IApplicationSettingsService svc) => svc.GetValueAsync<string>(ApplicationSettingKey.CostBreakTypeSelected, "Simple-10");
    public static Task SetCostBreakTypeSelectedAsync(this IApplicationSettingsService svc, string value) => svc.SetValueAsync(ApplicationSettingKey.CostBreakTypeSelected, value);

    /// <summary>
    /// Stored as an int with default 0, like the other selection indices. The awaitable pair below
    /// uses the same key, so both styles see one value.
    /// </summary>
    public static int GetMinMaxPriceLevelSelected(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.MinMaxPriceLevelSelected, 0);
    public static void SetMinMaxPriceLevelSelected(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.MinMaxPriceLevelSelected, value);
    public static Task<int> GetMinMaxPriceLevelSelectedAsync(this IApplicationSettingsService svc) => svc.GetValueAsync<int>(ApplicationSettingKey.MinMaxPriceLevelSelected, 0);
    public static Task SetMinMaxPriceLevelSelectedAsync(this IApplicationSettingsService svc, int value) => svc.SetValueAsync(ApplicationSettingKey.MinMaxPriceLevelSelected, value);

    /// <summary>
    /// Another zero-based index with default 0. Its synchronous and awaitable pairs share the key,
    /// so either may be used for reading or writing.
    /// </summary>
    public static int GetProfitAnalyzerFiltersSelectedIndex(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.ProfitAnalyzerFiltersSelectedIndex, 0);
    public static void SetProfitAnalyzerFiltersSelectedIndex(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.ProfitAnalyzerFiltersSelectedIndex, value);
    public static Task<int> GetProfitAnalyzerFiltersSelectedIndexAsync(this IApplicationSettingsService svc) => svc.GetValueAsync<int>(ApplicationSettingKey.ProfitAnalyzerFiltersSelectedIndex, 0);
    public static Task SetProfitAnalyzerFiltersSelectedIndexAsync(this IApplicationSettingsService svc, int value) => svc.SetValueAsync(ApplicationSettingKey.ProfitAnalyzerFiltersSelectedIndex, value);

    /// <summary>
    /// Structured values take a different route. The enum member is turned into its name with
    /// ToString, and GetJson receives that string rather than the enum, with no default argument.
    /// For this key the string is "ActiveSortSequence", so renaming the enum member changes the
    /// stored key, and data saved under the old name is no longer found here. What is returned for
    /// a key never written depends on GetJson.
    /// </summary>
    public static SortSequence GetActiveSortSequence(this IApplicationSettingsService svc) => svc.GetJson<SortSequence>(ApplicationSettingKey.ActiveSortSequence.ToString());
    /// <summary>
    /// SetJson receives the whole SortSequence object. How it is serialised, and whether a null
    /// value is written or refused, is up to the service.
    /// </summary>
    public static void SetActiveSortSequence(this IApplicationSettingsService svc, SortSequence value) => svc.SetJson(ApplicationSettingKey.ActiveSortSequence.ToString(), value);
    public static Task<SortSequence> GetActiveSortSequenceAsync(this IApplicationSettingsService svc) => svc.GetJsonAsync<SortSequence>(ApplicationSettingKey.ActiveSortSequence.ToString());
    public static Task SetActiveSortSequenceAsync(this IApplicationSettingsService svc, SortSequence value) => svc.SetJsonAsync(ApplicationSettingKey.ActiveSortSequence.ToString(), value);

    /// <summary>
    /// The six preset slots are separate keys, PresetSortSequence1 through PresetSortSequence6,
    /// each with its own methods; there is no indexed accessor. Code that picks a slot by number
    /// must map 1 to GetPresetSortSequence1, 2 to GetPresetSortSequence2, and so on through 6. Only
    /// slot 1 also has awaitable variants.
    /// </summary>
    public static SortSequence GetPresetSortSequence1(this IApplicationSettingsService svc) => svc.GetJson<SortSequence>(ApplicationSettingKey.PresetSortSequence1.ToString());
    public static void SetPresetSortSequence1(this IApplicationSettingsService svc, SortSequence value) => svc.SetJson(ApplicationSettingKey.PresetSortSequence1.ToString(), value);
    public static Task<SortSequence> GetPresetSortSequence1Async(this IApplicationSettingsService svc) => svc.GetJsonAsync<SortSequence>(ApplicationSettingKey.PresetSortSequence1.ToString());
    public static Task SetPresetSortSequence1Async(this IApplicationSettingsService svc, SortSequence value) => svc.SetJsonAsync(ApplicationSettingKey.PresetSortSequence1.ToString(), value);

    /// <summary>
    /// Slots 2 to 6 have only synchronous accessors. An async caller that needs one of them calls
    /// these directly.
    /// </summary>
    public static SortSequence GetPresetSortSequence2(this IApplicationSettingsService svc) => svc.GetJson<SortSequence>(ApplicationSettingKey.PresetSortSequence2.ToString());
    public static void SetPresetSortSequence2(this IApplicationSettingsService svc, SortSequence value) => svc.SetJson(ApplicationSettingKey.PresetSortSequence2.ToString(), value);

    public static SortSequence GetPresetSortSequence3(this IApplicationSettingsService svc) => svc.GetJson<SortSequence>(ApplicationSettingKey.PresetSortSequence3.ToString());
    public static void SetPresetSortSequence3(this IApplicationSettingsService svc, SortSequence value) => svc.SetJson(ApplicationSettingKey.PresetSortSequence3.ToString(), value);

    public static SortSequence GetPresetSortSequence4(this IApplicationSettingsService svc) => svc.GetJson<SortSequence>(ApplicationSettingKey.PresetSortSequence4.ToString());
    public static void SetPresetSortSequence4(this IApplicationSettingsService svc, SortSequence value) => svc.SetJson(ApplicationSettingKey.PresetSortSequence4.ToString(), value);

    public static SortSequence GetPresetSortSequence5(this IApplicationSettingsService svc) => svc.GetJson<SortSequence>(ApplicationSettingKey.PresetSortSequence5.ToString());
    public static void SetPresetSortSequence5(this IApplicationSettingsService svc, SortSequence value) => svc.SetJson(ApplicationSettingKey.PresetSortSequence5.ToString(), value);

    public static SortSequence GetPresetSortSequence6(this IApplicationSettingsService svc) => svc.GetJson<SortSequence>(ApplicationSettingKey.PresetSortSequence6.ToString());
    public static void SetPresetSortSequence6(this IApplicationSettingsService svc, SortSequence value) => svc.SetJson(ApplicationSettingKey.PresetSortSequence6.ToString(), value);

    /// <summary>
    /// A zero-based selection index defaulting to 0, with no awaitable counterpart.
    /// </summary>
    public static int GetStoreGroupSelectedPrintIndex(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.StoreGroupSelectedPrintIndex, 0);
    public static void SetStoreGroupSelectedPrintIndex(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.StoreGroupSelectedPrintIndex, value);

    /// <summary>
    /// Most booleans in this class default to false, so a store with nothing saved reads these
    /// options as off. The ones that pass true are the exceptions to keep in mind when changing
    /// defaults.
    /// </summary>
    public static bool GetLabelMasterIncludePrices(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.LabelMasterIncludePrices, false);
    public static void SetLabelMasterIncludePrices(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.LabelMasterIncludePrices, value);

    public static string GetLabelMasterPrintFormat(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.LabelMasterPrintFormat, string.Empty);
    public static void SetLabelMasterPrintFormat(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.LabelMasterPrintFormat, value);

    public static bool GetPrintCreateMailboxBatch(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.PrintCreateMailboxBatch, false);
    public static void SetPrintCreateMailboxBatch(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.PrintCreateMailboxBatch, value);

    /// <summary>
    /// Defaults to the named value "LabelOption1" rather than an empty string. When the service
    /// falls back to the default, consumers receive a non-empty label name before any has been
    /// stored.
    /// </summary>
    public static string GetDefaultLabel(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.DefaultLabel, "LabelOption1");
    public static void SetDefaultLabel(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.DefaultLabel, value);

    /// <summary>
    /// Unlike the index settings, this int defaults to 1, not 0. When the default is used, a caller
    /// that treats 0 as "unset" will not see 0 unless 0 was explicitly stored.
    /// </summary>
    public static int GetDefaultViewVersion(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.DefaultViewVersion, 1);
    public static void SetDefaultViewVersion(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.DefaultViewVersion, value);

    /// <summary>
    /// An index with an awaitable pair, both using this key and the default 0.
    /// </summary>
    public static int GetSkuViewIndex(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.SkuViewIndex, 0);
    public static void SetSkuViewIndex(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.SkuViewIndex, value);
    public static Task<int> GetSkuViewIndexAsync(this IApplicationSettingsService svc) => svc.GetValueAsync<int>(ApplicationSettingKey.SkuViewIndex, 0);
    public static Task SetSkuViewIndexAsync(this IApplicationSettingsService svc, int value) => svc.SetValueAsync(ApplicationSettingKey.SkuViewIndex, value);

    /// <summary>
    /// A pricing flag defaulting to false. It shares nothing with the rounding flag further down
    /// except storage through the same service.
    /// </summary>
    public static bool GetUseAverageCost(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UseAverageCost, false);
    public static void SetUseAverageCost(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UseAverageCost, value);

    public static bool GetSetFuturePriceOnClick(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.SetFuturePriceOnClick, false);
    public static void SetSetFuturePriceOnClick(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.SetFuturePriceOnClick, value);

    /// <summary>
    /// Defaults to false. This flag and the RoundingSchemeName string are separate keys, so storing
    /// a scheme name does not switch this flag on.
    /// </summary>
    public static bool GetApplyRoundingScheme(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ApplyRoundingScheme, false);
    public static void SetApplyRoundingScheme(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ApplyRoundingScheme, value);

    /// <summary>
    /// Defaults to true, so this flag reads true until a false is stored.
    /// </summary>
    public static bool GetShowDataAgingViewAtStartup(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ShowDataAgingViewAtStartup, true);
    public static void SetShowDataAgingViewAtStartup(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ShowDataAgingViewAtStartup, value);

    /// <summary>
    /// Both cost-break checkbox settings, here and below, default to true, so they read as checked
    /// for a store that has never saved them.
    /// </summary>
    public static bool GetCostBreakAutoRebuildChecked(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.CostBreakAutoRebuildChecked, true);
    public static void SetCostBreakAutoRebuildChecked(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.CostBreakAutoRebuildChecked, value);

    public static bool GetCostBreakUpdateSkuDataOnRangeChangeChecked(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.CostBreakUpdateSkuDataOnRangeChangeChecked, true);
    public static void SetCostBreakUpdateSkuDataOnRangeChangeChecked(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.CostBreakUpdateSkuDataOnRangeChangeChecked, value);

    /// <summary>
    /// Another flag that reads true until false is written.
    /// </summary>
    public static bool GetFixTalveliaMi9MinMax(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.FixTalveliaMi9MinMax, true);
    public static void SetFixTalveliaMi9MinMax(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.FixTalveliaMi9MinMax, value);

    public static bool GetAllowFuturePriceEditing(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.AllowFuturePriceEditing, false);
    public static void SetAllowFuturePriceEditing(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.AllowFuturePriceEditing, value);

    public static bool GetBackgroundDataProcessing(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.BackgroundDataProcessing, false);
    public static void SetBackgroundDataProcessing(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.BackgroundDataProcessing, value);

    /// <summary>
    /// This flag defaults to false while AllowFullCloudSync just below defaults to true. With
    /// nothing stored, the pair reads false and true.
    /// </summary>
    public static bool GetUseModernCloudSync(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UseModernCloudSync, false);
    public static void SetUseModernCloudSync(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UseModernCloudSync, value);

    public static bool GetAllowFullCloudSync(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.AllowFullCloudSync, true);
    public static void SetAllowFullCloudSync(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.AllowFullCloudSync, value);

    public static bool GetUseDatabaseScriptLoading(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UseDatabaseScriptLoading, false);
    public static void SetUseDatabaseScriptLoading(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UseDatabaseScriptLoading, value);

    /// <summary>
    /// This flag defaults to true while the hidden-warnings flag just below defaults to false. With
    /// nothing stored, the first reads true and the second false.
    /// </summary>
    public static bool GetShowMicrosoftACEOLEDBWarning(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ShowMicrosoftACEOLEDBWarning, true);
    public static void SetShowMicrosoftACEOLEDBWarning(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ShowMicrosoftACEOLEDBWarning, value);

    public static bool GetOLEDB12WarningsHidden(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.OLEDB12WarningsHidden, false);
    public static void SetOLEDB12WarningsHidden(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.OLEDB12WarningsHidden, value);

    public static bool GetEmployeeEnhancements(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.EmployeeEnhancements, false);
    public static void SetEmployeeEnhancements(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.EmployeeEnhancements, value);

    /// <summary>
    /// One of the flags that default to true rather than false.
    /// </summary>
    public static bool GetLimitDRAVEZABatchSubmission(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.LimitDRAVEZABatchSubmission, true);
    public static void SetLimitDRAVEZABatchSubmission(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.LimitDRAVEZABatchSubmission, value);

    /// <summary>
    /// Defaults to true, so reading it with nothing saved gives true.
    /// </summary>
    public static bool GetLoadSavedSelectionRefreshDataOnLoad(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.LoadSavedSelectionRefreshDataOnLoad, true);
    public static void SetLoadSavedSelectionRefreshDataOnLoad(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.LoadSavedSelectionRefreshDataOnLoad, value);

    public static bool GetProcessMySqlDeletedItems(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ProcessMySqlDeletedItems, false);
    public static void SetProcessMySqlDeletedItems(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ProcessMySqlDeletedItems, value);

    /// <summary>
    /// A plain stored flag defaulting to false. This class only reads and writes it; nothing here
    /// acts on it or clears it after use.
    /// </summary>
    public static bool GetResetDatabase(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ResetDatabase, false);
    public static void SetResetDatabase(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ResetDatabase, value);

    public static bool GetBetaVersion(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.BetaVersion, false);
    public static void SetBetaVersion(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.BetaVersion, value);

    /// <summary>
    /// A stored flag defaulting to false, read and written without any check here.
    /// </summary>
    public static bool GetDemoLicense(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.DemoLicense, false);
    public static void SetDemoLicense(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.DemoLicense, value);

    public static bool GetCovidIsVisible(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.CovidIsVisible, false);
    public static void SetCovidIsVisible(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.CovidIsVisible, value);

    /// <summary>
    /// The three backup enable flags all default to true and are stored under separate keys.
    /// Setting the first to false does not change what the local and cloud getters return.
    /// </summary>
    public static bool GetAutoStrategyBackupEnabled(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.AutoStrategyBackupEnabled, true);
    public static void SetAutoStrategyBackupEnabled(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.AutoStrategyBackupEnabled, value);

    public static bool GetAutoStrategyBackupLocalEnabled(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.AutoStrategyBackupLocalEnabled, true);
    public static void SetAutoStrategyBackupLocalEnabled(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.AutoStrategyBackupLocalEnabled, value);

    public static bool GetAutoStrategyBackupCloudEnabled(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.AutoStrategyBackupCloudEnabled, true);
    public static void SetAutoStrategyBackupCloudEnabled(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.AutoStrategyBackupCloudEnabled, value);

    /// <summary>
    /// Timestamp settings default to DateTime.MinValue, which compares earlier than every other
    /// DateTime. With nothing stored, the current time minus this value is a span covering nearly
    /// the whole DateTime range, so any "at least a day has passed" test on it comes out true.
    /// </summary>
    public static DateTime GetAutoStrategyBackupLastCloudUploadAt(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.AutoStrategyBackupLastCloudUploadAt, DateTime.MinValue);
    public static void SetAutoStrategyBackupLastCloudUploadAt(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.AutoStrategyBackupLastCloudUploadAt, value);

    /// <summary>
    /// This is the only string getter that adds ?? "". Even if GetValue returns null for the key,
    /// the caller receives an empty string; the other string getters return GetValue's result as it
    /// is. Code comparing a new hash against this one therefore sees an empty string when none has
    /// been recorded.
    /// </summary>
    public static string GetAutoStrategyBackupLastCloudUploadHash(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.AutoStrategyBackupLastCloudUploadHash, "") ?? "";
    public static void SetAutoStrategyBackupLastCloudUploadHash(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.AutoStrategyBackupLastCloudUploadHash, value);

    /// <summary>
    /// Compression defaults to true and cloud upload, below, to false. With nothing stored, these
    /// two read true and false.
    /// </summary>
    public static bool GetBackupOptionsCompressBackup(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.BackupOptionsCompressBackup, true);
    public static void SetBackupOptionsCompressBackup(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.BackupOptionsCompressBackup, value);

    public static bool GetBackupOptionsUploadToCloud(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.BackupOptionsUploadToCloud, false);
    public static void SetBackupOptionsUploadToCloud(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.BackupOptionsUploadToCloud, value);

    /// <summary>
    /// The default count is 3. The setter stores any int, including 0 or a negative number, and
    /// consumers decide what such values mean.
    /// </summary>
    public static int GetMaximumDatabaseBackupCount(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.MaximumDatabaseBackupCount, 3);
    public static void SetMaximumDatabaseBackupCount(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.MaximumDatabaseBackupCount, value);

    /// <summary>
    /// Two upload flags, both defaulting to false and stored under separate keys.
    /// </summary>
    public static bool GetUploadSupportData(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UploadSupportData, false);
    public static void SetUploadSupportData(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UploadSupportData, value);

    public static bool GetUploadToSupportDirectory(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UploadToSupportDirectory, false);
    public static void SetUploadToSupportDirectory(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UploadToSupportDirectory, value);

    /// <summary>
    /// One of the few DateTime settings with an awaitable pair. Both paths use the same key and the
    /// DateTime.MinValue default.
    /// </summary>
    public static DateTime GetDatabaseUpdateDaily(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.DatabaseUpdateDaily, DateTime.MinValue);
    public static void SetDatabaseUpdateDaily(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.DatabaseUpdateDaily, value);
    public static Task<DateTime> GetDatabaseUpdateDailyAsync(this IApplicationSettingsService svc) => svc.GetValueAsync<DateTime>(ApplicationSettingKey.DatabaseUpdateDaily, DateTime.MinValue);
    public static Task SetDatabaseUpdateDailyAsync(this IApplicationSettingsService svc, DateTime value) => svc.SetValueAsync(ApplicationSettingKey.DatabaseUpdateDaily, value);

    /// <summary>
    /// Monthly counterpart of the daily timestamp, with a default of DateTime.MinValue and
    /// synchronous accessors only.
    /// </summary>
    public static DateTime GetDatabaseUpdateMonthly(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.DatabaseUpdateMonthly, DateTime.MinValue);
    public static void SetDatabaseUpdateMonthly(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.DatabaseUpdateMonthly, value);
    
    /// <summary>
    /// Both methods call the synchronous GetValue and SetValue and exchange a plain DateTime, not a
    /// Task, so callers use the result directly without awaiting it. The key is
    /// ShrinkDatabaseFiles.
    /// </summary>
    public static DateTime GetShrinkDatabaseFilesAsync(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.ShrinkDatabaseFiles, DateTime.MinValue);
    public static void SetShrinkDatabaseFilesAsync(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.ShrinkDatabaseFiles, value);

    /// <summary>
    /// Another last-run style timestamp defaulting to DateTime.MinValue. The value is stored
    /// exactly as passed, so its kind, local or UTC, is whatever the caller supplied.
    /// </summary>
    public static DateTime GetDRAVEZAMailboxCleanup(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.DRAVEZAMailboxCleanup, DateTime.MinValue);
    public static void SetDRAVEZAMailboxCleanup(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.DRAVEZAMailboxCleanup, value);

    public static DateTime GetCheckForOLEDB12(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.CheckForOLEDB12, DateTime.MinValue);
    public static void SetCheckForOLEDB12(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.CheckForOLEDB12, value);

    public static DateTime GetImportPOSData(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.ImportPOSData, DateTime.MinValue);
    public static void SetImportPOSData(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.ImportPOSData, value);

    /// <summary>
    /// The timestamps from here to CleanupBlobStorage all follow the same pattern:
    /// DateTime.MinValue as default, and a setter that writes any DateTime including MinValue
    /// itself.
    /// </summary>
    public static DateTime GetLastSyncWipe(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.LastSyncWipe, DateTime.MinValue);
    public static void SetLastSyncWipe(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.LastSyncWipe, value);

    public static DateTime GetSyncVendorData(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.SyncVendorData, DateTime.MinValue);
    public static void SetSyncVendorData(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.SyncVendorData, value);

    public static DateTime GetExportMySqlRawDataDate(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.ExportMySqlRawDataDate, DateTime.MinValue);
    public static void SetExportMySqlRawDataDate(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.ExportMySqlRawDataDate, value);

    public static DateTime GetCleanupBlobStorage(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.CleanupBlobStorage, DateTime.MinValue);
    public static void SetCleanupBlobStorage(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.CleanupBlobStorage, value);

    /// <summary>
    /// Defaults to 5 and has no lower bound, so a stored 0 or negative count is returned as stored.
    /// </summary>
    public static int GetSyncDaysBeforeFull(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.SyncDaysBeforeFull, 5);
    public static void SetSyncDaysBeforeFull(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.SyncDaysBeforeFull, value);

    /// <summary>
    /// Defaults to 15. Like the other int settings, it accepts any stored value.
    /// </summary>
    public static int GetPOSDataAgingDays(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.POSDataAgingDays, 15);
    public static void SetPOSDataAgingDays(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.POSDataAgingDays, value);

    /// <summary>
    /// Defaults to 1000, the largest int default in this class.
    /// </summary>
    public static int GetAutoIndexImpactThreshold(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.AutoIndexImpactThreshold, 1000);
    public static void SetAutoIndexImpactThreshold(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.AutoIndexImpactThreshold, value);

    /// <summary>
    /// The migration version is kept as a string and defaults to empty, so an empty result means no
    /// version was stored (when the default is used). Any ordering between version strings is left
    /// to the caller; nothing here parses them.
    /// </summary>
    public static string GetDatabaseMigrationVersion(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.DatabaseMigrationVersion, string.Empty);
    public static void SetDatabaseMigrationVersion(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.DatabaseMigrationVersion, value);

    /// <summary>
    /// The int counters in this group default to 0 and accept any value on write. A stored 2 stays
    /// 2 until a caller writes again, because nothing in this class increments them.
    /// </summary>
    public static int GetCostBreakGlobalFileConfigCleanupVersion(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.CostBreakGlobalFileConfigCleanupVersion, 0);
    public static void SetCostBreakGlobalFileConfigCleanupVersion(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.CostBreakGlobalFileConfigCleanupVersion, value);

    public static int GetCostBreakTablesCreate(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.CostBreakTablesCreate, 0);
    public static void SetCostBreakTablesCreate(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.CostBreakTablesCreate, value);

    public static int GetStoreGroupTablesUpdate(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.StoreGroupTablesUpdate, 0);
    public static void SetStoreGroupTablesUpdate(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.StoreGroupTablesUpdate, value);

    public static int GetSyncTableVersion(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.SyncTableVersion, 0);
    public static void SetSyncTableVersion(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.SyncTableVersion, value);

    /// <summary>
    /// The one-time-step flags in this group default to false. This class only reads and writes
    /// them; it never sets them on its own.
    /// </summary>
    public static bool GetDefaultAppSettingsSet(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.DefaultAppSettingsSet, false);
    public static void SetDefaultAppSettingsSet(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.DefaultAppSettingsSet, value);

    public static bool GetCreatedAlveTroUserInSql(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.CreatedAlveTroUserInSql, false);
    public static void SetCreatedAlveTroUserInSql(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.CreatedAlveTroUserInSql, value);

    public static bool GetGlobalFileConfigOptionsMigrated(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.GlobalFileConfigOptionsMigrated, false);
    public static void SetGlobalFileConfigOptionsMigrated(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.GlobalFileConfigOptionsMigrated, value);

    /// <summary>
    /// License text is stored as a plain string defaulting to empty, with no parsing or checking in
    /// this accessor.
    /// </summary>
    public static string GetSoftwareLicense(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.SoftwareLicense, string.Empty);
    public static void SetSoftwareLicense(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.SoftwareLicense, value);

    /// <summary>
    /// A finalisation timestamp defaulting to DateTime.MinValue. The boolean options that follow
    /// are separate keys, each defaulting to false.
    /// </summary>
    public static DateTime GetDRAVEZAMailboxBatchFinalized(this IApplicationSettingsService svc) => svc.GetValue<DateTime>(ApplicationSettingKey.DRAVEZAMailboxBatchFinalized, DateTime.MinValue);
    public static void SetDRAVEZAMailboxBatchFinalized(this IApplicationSettingsService svc, DateTime value) => svc.SetValue(ApplicationSettingKey.DRAVEZAMailboxBatchFinalized, value);

    public static bool GetDRAVEZAMailBoxFinalizeAfterCreation(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.DRAVEZAMailBoxFinalizeAfterCreation, false);
    public static void SetDRAVEZAMailBoxFinalizeAfterCreation(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.DRAVEZAMailBoxFinalizeAfterCreation, value);

    public static bool GetDRAVEZAMailBoxPrintAfterCreation(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.DRAVEZAMailBoxPrintAfterCreation, false);
    public static void SetDRAVEZAMailBoxPrintAfterCreation(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.DRAVEZAMailBoxPrintAfterCreation, value);

    public static bool GetDRAVEZARecordsToExportAlwaysSelected(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.DRAVEZARecordsToExportAlwaysSelected, false);
    public static void SetDRAVEZARecordsToExportAlwaysSelected(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.DRAVEZARecordsToExportAlwaysSelected, value);

    /// <summary>
    /// A zero-based export selection index defaulting to 0. It is independent of the
    /// always-selected flag above, so both can be stored at once.
    /// </summary>
    public static int GetDRAVEZARecordsToExportSelectedIndex(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.DRAVEZARecordsToExportSelectedIndex, 0);
    public static void SetDRAVEZARecordsToExportSelectedIndex(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.DRAVEZARecordsToExportSelectedIndex, value);

    /// <summary>
    /// The store count defaults to 1 rather than 0, while the store number below is a string
    /// defaulting to empty.
    /// </summary>
    public static int GetMMStoreCount(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.MMStoreCount, 1);
    public static void SetMMStoreCount(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.MMStoreCount, value);

    public static string GetMMStoreNum(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.MMStoreNum, string.Empty);
    public static void SetMMStoreNum(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.MMStoreNum, value);

    /// <summary>
    /// A string defaulting to empty, stored and returned as given.
    /// </summary>
    public static string GetStoreRSC(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.StoreRSC, string.Empty);
    public static void SetStoreRSC(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.StoreRSC, value);

    /// <summary>
    /// The feature switches from here through the direct-connection flags all default to false, so
    /// a store with nothing saved reads every one of them as off.
    /// </summary>
    public static bool GetUseMySqlCompass(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UseMySqlCompass, false);
    public static void SetUseMySqlCompass(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UseMySqlCompass, value);

    public static bool GetUseMySqlStoreGroups(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UseMySqlStoreGroups, false);
    public static void SetUseMySqlStoreGroups(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UseMySqlStoreGroups, value);
    
    public static bool GetEpicorUseStoreMapping(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.EpicorUseStoreMapping, false);
    public static void SetEpicorUseStoreMapping(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.EpicorUseStoreMapping, value);

    public static bool GetEpicorUseBCPImportFiles(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.EpicorUseBCPImportFiles, false);
    public static void SetEpicorUseBCPImportFiles(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.EpicorUseBCPImportFiles, value);

    /// <summary>
    /// An import path defaulting to an empty string rather than a computed folder. This differs
    /// from the directory settings further down, which build a default path.
    /// </summary>
    public static string GetEpicorMySqlStoreManagerImportPath(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.EpicorMySqlStoreManagerImportPath, string.Empty);
    public static void SetEpicorMySqlStoreManagerImportPath(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.EpicorMySqlStoreManagerImportPath, value);

    public static bool GetImportEpicorDataUsingMySqlImportManager(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ImportEpicorDataUsingMySqlImportManager, false);
    public static void SetImportEpicorDataUsingMySqlImportManager(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ImportEpicorDataUsingMySqlImportManager, value);

    public static bool GetExportMySqlRawData(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ExportMySqlRawData, false);
    public static void SetExportMySqlRawData(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ExportMySqlRawData, value);

    public static bool GetUseBistrackDirectSQL(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.UseBistrackDirectSQL, false);
    public static void SetUseBistrackDirectSQL(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.UseBistrackDirectSQL, value);

    public static bool GetBistrackDirectConnectionIsValid(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.BistrackDirectConnectionIsValid, false);
    public static void SetBistrackDirectConnectionIsValid(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.BistrackDirectConnectionIsValid, value);

    /// <summary>
    /// A connection string defaulting to empty. It is stored and returned unchanged, independently
    /// of the validity flag above, so changing one does not update the other.
    /// </summary>
    public static string GetBistrackDirectConnectionString(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.BistrackDirectConnectionString, string.Empty);
    public static void SetBistrackDirectConnectionString(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.BistrackDirectConnectionString, value);
    
    /// <summary>
    /// The integer literals 360 here and 1200 below are converted to double as the defaults for
    /// GetValue&lt;double&gt;. The command timeout after them is an int with a default of 300, so
    /// these three timing settings use two different types.
    /// </summary>
    public static double GetBCPRuntimeSeconds(this IApplicationSettingsService svc) => svc.GetValue<double>(ApplicationSettingKey.BCPRuntimeSeconds, 360);
    public static void SetBCPRuntimeSeconds(this IApplicationSettingsService svc, double value) => svc.SetValue(ApplicationSettingKey.BCPRuntimeSeconds, value);

    public static double GetBCPTimeoutSeconds(this IApplicationSettingsService svc) => svc.GetValue<double>(ApplicationSettingKey.BCPTimeoutSeconds, 1200);
    public static void SetBCPTimeoutSeconds(this IApplicationSettingsService svc, double value) => svc.SetValue(ApplicationSettingKey.BCPTimeoutSeconds, value);

    /// <summary>
    /// An int, unlike the two double timing settings above. A caller that assigns one of those
    /// doubles here must convert it, for example truncating 360.5 to 360.
    /// </summary>
    public static int GetSqlBcpCommandTimeoutSeconds(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.SqlBcpCommandTimeoutSeconds, 300);
    public static void SetSqlBcpCommandTimeoutSeconds(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.SqlBcpCommandTimeoutSeconds, value);

    /// <summary>
    /// The default path comes from calling GetFenteBexubPath("CustomGroups"). That call runs on
    /// every read, because C# evaluates the argument before GetValue is called, even when a stored
    /// directory exists and the default is never used. The setter stores whatever string it is
    /// given.
    /// </summary>
    public static string GetGroupSkuImportDirectory(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.GroupSkuImportDirectory, svc.GetFenteBexubPath("CustomGroups"));
    public static void SetGroupSkuImportDirectory(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.GroupSkuImportDirectory, value);

    /// <summary>
    /// Export and import paths for strategies are separate keys, each defaulting to empty. Setting
    /// one leaves the other unchanged.
    /// </summary>
    public static string GetMinMaxStrategiesExportPath(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.MinMaxStrategiesExportPath, string.Empty);
    public static void SetMinMaxStrategiesExportPath(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.MinMaxStrategiesExportPath, value);

    public static string GetMinMaxStrategiesImportPath(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.MinMaxStrategiesImportPath, string.Empty);
    public static void SetMinMaxStrategiesImportPath(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.MinMaxStrategiesImportPath, value);

    /// <summary>
    /// Same pattern as the group import directory, but the path segment comes from nameof, which
    /// yields the text "CustomExcelImportMaps". Renaming the enum member therefore changes both the
    /// key and the default path segment.
    /// </summary>
    public static string GetCustomExcelImportMaps(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.CustomExcelImportMaps, svc.GetFenteBexubPath(nameof(ApplicationSettingKey.CustomExcelImportMaps)));
    public static void SetCustomExcelImportMaps(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.CustomExcelImportMaps, value);

    /// <summary>
    /// Defaults to the field name "Cost", and the setter accepts any other name unchecked.
    /// </summary>
    public static string GetCostBreakCostFieldName(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.CostBreakCostFieldName, "Cost");
    public static void SetCostBreakCostFieldName(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.CostBreakCostFieldName, value);

    /// <summary>
    /// The decimal defaults are 0.95m here and 0.05m for the setting below. With neither stored,
    /// the lower value 0.05 sits under the upper value 0.95. The setters do not check the order,
    /// though, so storing 0.9 below and 0.1 above is accepted as given.
    /// </summary>
    public static decimal GetExcludeMarginsAbove(this IApplicationSettingsService svc) => svc.GetValue<decimal>(ApplicationSettingKey.ExcludeMarginsAbove, 0.95m);
    public static void SetExcludeMarginsAbove(this IApplicationSettingsService svc, decimal value) => svc.SetValue(ApplicationSettingKey.ExcludeMarginsAbove, value);

    public static decimal GetExcludeMarginsBelow(this IApplicationSettingsService svc) => svc.GetValue<decimal>(ApplicationSettingKey.ExcludeMarginsBelow, 0.05m);
    public static void SetExcludeMarginsBelow(this IApplicationSettingsService svc, decimal value) => svc.SetValue(ApplicationSettingKey.ExcludeMarginsBelow, value);
    
    /// <summary>
    /// Defaults to 0, read and written as a plain int.
    /// </summary>
    public static int GetMaxMainTableStoreNumber(this IApplicationSettingsService svc) => svc.GetValue<int>(ApplicationSettingKey.MaxMainTableStoreNumber, 0);
    public static void SetMaxMainTableStoreNumber(this IApplicationSettingsService svc, int value) => svc.SetValue(ApplicationSettingKey.MaxMainTableStoreNumber, value);

    /// <summary>
    /// A string setting defaulting to empty; any list format inside it is for callers to parse.
    /// </summary>
    public static string GetAlternateVendorsToSync(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.AlternateVendorsToSync, string.Empty);
    public static void SetAlternateVendorsToSync(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.AlternateVendorsToSync, value);

    /// <summary>
    /// This string defaults to empty and is stored as given.
    /// </summary>
    public static string GetAltConn(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.AltConn, string.Empty);
    public static void SetAltConn(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.AltConn, value);

    /// <summary>
    /// Uses the same JSON route as the sort sequences, keyed by the text "BlobAccessDetail", with
    /// both synchronous and awaitable pairs. No default is passed, so the result for a missing key
    /// comes from GetJson.
    /// </summary>
    public static BlobAccessDetailDTO GetBlobAccessDetail(this IApplicationSettingsService svc) => svc.GetJson<BlobAccessDetailDTO>(ApplicationSettingKey.BlobAccessDetail.ToString());
    public static void SetBlobAccessDetail(this IApplicationSettingsService svc, BlobAccessDetailDTO value) => svc.SetJson(ApplicationSettingKey.BlobAccessDetail.ToString(), value);
    public static Task<BlobAccessDetailDTO> GetBlobAccessDetailAsync(this IApplicationSettingsService svc) => svc.GetJsonAsync<BlobAccessDetailDTO>(ApplicationSettingKey.BlobAccessDetail.ToString());
    public static Task SetBlobAccessDetailAsync(this IApplicationSettingsService svc, BlobAccessDetailDTO value) => svc.SetJsonAsync(ApplicationSettingKey.BlobAccessDetail.ToString(), value);

    /// <summary>
    /// DebugLog, DEErrorLog and DebugMode are plain strings defaulting to empty. This class does
    /// not append text, so any concatenation onto an existing log is done by the caller before it
    /// passes the full value.
    /// </summary>
    public static string GetDebugLog(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.DebugLog, string.Empty);
    public static void SetDebugLog(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.DebugLog, value);

    public static string GetDEErrorLog(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.DEErrorLog, string.Empty);
    public static void SetDEErrorLog(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.DEErrorLog, value);

    public static string GetDebugMode(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.DebugMode, string.Empty);
    public static void SetDebugMode(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.DebugMode, value);

    /// <summary>
    /// Stored and returned as a plain string defaulting to empty. This accessor does no encoding or
    /// decoding of its own.
    /// </summary>
    public static string GetEncrypted(this IApplicationSettingsService svc) => svc.GetValue<string>(ApplicationSettingKey.Encrypted, string.Empty);
    public static void SetEncrypted(this IApplicationSettingsService svc, string value) => svc.SetValue(ApplicationSettingKey.Encrypted, value);

    /// <summary>
    /// The final pair, defaulting to false like the other one-time flags and passing its value
    /// straight to SetValue.
    /// </summary>
    public static bool GetImportedAppSettings(this IApplicationSettingsService svc) => svc.GetValue<bool>(ApplicationSettingKey.ImportedAppSettings, false);
    public static void SetImportedAppSettings(this IApplicationSettingsService svc, bool value) => svc.SetValue(ApplicationSettingKey.ImportedAppSettings, value);

}
