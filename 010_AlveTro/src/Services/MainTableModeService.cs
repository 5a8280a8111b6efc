using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.CloudSync.Services;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services.SingleMainTable;
using AlveTro.Services.ConfigurationServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Outcome of switching the main-table processing mode: the format's main
/// tables are rebuilt by the builder, then the superseded tables of the
/// other format are dropped (e.g. single mode builds one consolidated main
/// table and drops the per-store main tables).
/// </summary>
public record MainTableModeSwitchResult(
    bool Success,
    IReadOnlyList<string> TablesDropped,
    long RowsBuilt,
    string Message);

/// <summary>
/// Switches between one consolidated main table and per-store main tables, and adds a missing grain
/// when store grouping changes in single-table mode.
/// </summary>
public class MainTableModeService : IMainTableModeService
{
    private readonly ILogger<MainTableModeService> _logger;
    private readonly DatabaseService _databaseService;
    private readonly ApplicationSettingsService _appSettings;
    private readonly ISingleMainTableBuilderResolver _builderResolver;
    private readonly IMMVendorDataBuilder _mmVendorDataBuilder;
    private readonly IConnectionStringProvider _connectionStringProvider;

    public MainTableModeService(
        ILogger<MainTableModeService> logger,
        DatabaseService databaseService,
        ApplicationSettingsService applicationSettingsService,
        ISingleMainTableBuilderResolver builderResolver,
        IMMVendorDataBuilder mmVendorDataBuilder,
        IConnectionStringProvider connectionStringProvider)
    {
        _logger = logger;
        _databaseService = databaseService;
        _appSettings = applicationSettingsService;
        _builderResolver = builderResolver;
        _mmVendorDataBuilder = mmVendorDataBuilder;
        _connectionStringProvider = connectionStringProvider;
    }

    /// <summary>
    /// Builds (or refreshes) the MM vendor-data view when the primary vendor
    /// uses the DRAVEZA catalog. No-op otherwise. <paramref name="onStatus"/>
    /// feeds the status text.
    /// </summary>
    private async Task EnsureVendorDataViewAsync(Action<string>? onStatus)
    {
        if (!_appSettings.PrimaryVendorType.UsesDravezaCatalog())
            return;

        await _mmVendorDataBuilder.BuildMMVendorDataViewAsync(
            _connectionStringProvider.ActiveConnectionString,
            s => onStatus?.Invoke(s),
            _appSettings.GetMMVendorDataViewOptions());
    }

    private PointOfSaleSystemTypeEnum Pos => _appSettings.PointOfSaleSystemType;

    /// <summary>
    /// Checks the MySQL flag as well as the point of sale system, while SwitchModeAsync checks only
    /// the point of sale system.
    /// </summary>
    public bool IsAvailableForCurrentPos =>
        SingleMainTablePolicy.IsSupported(Pos, _databaseService.UseMySqlCompass)
        && _builderResolver.ForPos(Pos) is not null;

    public string? ProgressSourceName => _builderResolver.ForPos(Pos)?.ProgressSourceName;

    /// <summary>
    /// With targetSingleTable true this returns every per-store main table; with false it returns
    /// the consolidated one. The result feeds both the drop list and the partial-target cleanup.
    /// </summary>
    public async Task<List<string>> GetTablesThatWouldBeDroppedAsync(bool targetSingleTable)
    {
        // Main tables whose format differs from the target format
        var allTables = await _databaseService.QueryAsync<string>(
            "SELECT name FROM sys.tables WHERE type = N'U' AND name LIKE '%[_]mainTable' ORDER BY name;") ?? new List<string>();

        // The LIKE pattern escapes the underscore, so only names ending in a literal "_mainTable"
        // are matched.
        return allTables.Where(t =>
            SingleMainTablePolicy.IsSingleMainTable(t) != targetSingleTable).ToList();
    }

    public async Task<MainTableModeSwitchResult> SwitchModeAsync(
        bool targetSingleTable,
        Action<string>? onStatus = null,
        Action<int, int>? onProgress = null)
    {
        var targetName = targetSingleTable ? "single-table" : "multi-table";

        if (!SingleMainTablePolicy.IsSupported(Pos))
        {
            return new MainTableModeSwitchResult(false, Array.Empty<string>(), 0,
                $"Single main table processing is not yet available for the {Pos} point of sale system.");
        }

        var builder = _builderResolver.ForPos(Pos);
        if (builder is null)
        {
            _logger.LogError("Main-table mode switch: {Pos} is in the rollout list but has no ISingleMainTableBuilder registered.", Pos);
            return new MainTableModeSwitchResult(false, Array.Empty<string>(), 0,
                $"No main-table builder is registered for {Pos}. The processing mode was not changed.");
        }

        // The drop list is taken before the build, so tables the builder creates are never in it.
        var superseded = await GetTablesThatWouldBeDroppedAsync(targetSingleTable);
        var modeApplied = false;
        long rowsBuilt = 0;
        var dropped = new List<string>();

        try
        {
            _logger.LogInformation(
                "Main-table mode switch to {Target} starting for {Pos}. {Count} table(s) will be superseded: {Tables}",
                targetName, Pos, superseded.Count, string.Join(", ", superseded));

            const int totalPhases = 3;
            onProgress?.Invoke(0, totalPhases);
            onStatus?.Invoke(targetSingleTable
                ? "Building the single main table. This can take several minutes..."
                : "Rebuilding the per-store main tables...");

            // Vendor formats build the MM vendor-data view first
            await EnsureVendorDataViewAsync(onStatus);

            // PHASE 1 — BUILD. Superseded tables are untouched until this
            // succeeds.
            var build = await builder.BuildAsync(targetSingleTable);
            // A failed build returns before the mode flag changes or any old table is dropped, so
            // the previous format stays usable.
            if (!build.IsSuccess)
            {
                // BUILD FAILED. Best-effort cleanup of any target-shape
                // table the builder may have left behind.
                _logger.LogError(build.Error,
                    "Main-table mode switch to {Target} FAILED during the build. Setting and existing tables left unchanged.",
                    targetName);
                // Calling this with the target format drops every table of that format, including
                // any that existed before the switch started.
                await DropPartialTargetShapeAsync(targetSingleTable);
                return new MainTableModeSwitchResult(false, Array.Empty<string>(), 0,
                    $"The rebuild failed, so the processing mode was NOT changed and your existing main tables were left in place.\n\n{build.ErrorMessage}");
            }

            rowsBuilt = build.Value?.RowsBuilt ?? 0;

            // PHASE 2 — APPLY THE MODE to the runtime so nothing downstream
            // selects the soon-dropped old tables.
            onProgress?.Invoke(1, totalPhases);
            onStatus?.Invoke("Saving processing mode...");

            // The flag and caches change before the old tables are dropped, so no later query
            // selects a table that is about to be removed.
            _databaseService.UseSingleMainTable = targetSingleTable;
            modeApplied = true;
            _databaseService.ResetCachesForDatabaseChange();

            // Stray store-fitting lists would mislead every per-store reader
            await _databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));

            // PHASE 3 — CLEANUP. Old tables are expendable.
            onProgress?.Invoke(2, totalPhases);
            onStatus?.Invoke($"Removing {superseded.Count} superseded main table(s)...");

            foreach (var table in superseded)
            {
                // Tables are dropped one at a time. If a drop throws, the catch below keeps the
                // newly built tables and reports that the mode was changed.
                await _databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(table));
                dropped.Add(table);
                _logger.LogInformation("Main-table mode switch: dropped superseded [{Table}]", table);
            }

            onProgress?.Invoke(3, totalPhases);

            var summary = $"Switched to {targetName} processing. {rowsBuilt:N0} rows built. Pricing work was reset — re-run your strategies.";
            _logger.LogInformation(
                "Main-table mode switch to {Target} complete for {Pos}. {Rows:N0} rows built, {Dropped} table(s) dropped.",
                targetName, Pos, rowsBuilt, dropped.Count);
            onStatus?.Invoke(summary);

            return new MainTableModeSwitchResult(true, dropped, rowsBuilt, summary);
        }
        catch (Exception ex)
        {
            // A failure after the mode flag was set keeps the new mode and its built tables.
            if (modeApplied)
            {
                _logger.LogError(ex, "Main-table mode switch to {Target}: mode applied, but cleanup of superseded tables did not finish.", targetName);
                return new MainTableModeSwitchResult(true, dropped, rowsBuilt,
                    $"Switched to {targetName} processing. {rowsBuilt:N0} rows built, but removing the superseded main tables did not finish.\n\n{ex.Message}");
            }
            _logger.LogError(ex, "Main-table mode switch to {Target} FAILED. Setting and existing tables left unchanged.", targetName);
            // Best-effort cleanup of any target-shape table a late-stage
            // failure may have left behind
            await DropPartialTargetShapeAsync(targetSingleTable);
            return new MainTableModeSwitchResult(false, Array.Empty<string>(), 0,
                $"Switching to {targetName} processing failed, so the mode was NOT changed and your existing main tables were left in place.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Returns null when no work is needed: either the multi-table mode is on or the active grain
    /// already has rows. A non-null result means a build was attempted.
    /// </summary>
    public async Task<MainTableModeSwitchResult?> EnsureActiveGrainPresentAsync(
        Action<string>? onStatus = null,
        Action<int, int>? onProgress = null)
    {
        // Only single-table mode keeps both grains in one table, so a grouping change can leave
        // the active grain empty only there.
        if (!_databaseService.UseSingleMainTable)
            return null;

        // The setting may have been flipped on a settings tab that doesn't
        // refresh the runtime copies; never build against a stale setting
        var grouping = _appSettings.GetValue(ApplicationSettingKey.UseStoreGrouping, false);
        if (_databaseService.UseStoreGrouping != grouping)
            _databaseService.UseStoreGrouping = grouping;

        // Naming never changes here: single-table is ONE consolidated table
        var table = _databaseService.SingleMainTableName;
        var grainFilter = SingleMainTablePolicy.GrainScopeSql(grouping);

        // OBJECT_ID is checked first so that a missing table gives 0 rather than an error from
        // EXISTS.
        var hasGrain = await _databaseService.ExecuteScalarAsync<int>(
            $"IF OBJECT_ID(N'[dbo].[{table}]', N'U') IS NULL SELECT 0 " +
            $"ELSE SELECT CASE WHEN EXISTS(SELECT 1 FROM [dbo].[{table}] WHERE {grainFilter}) THEN 1 ELSE 0 END");
        if (hasGrain == 1)
            return null; // already built — normal fast-path startup

        // The builder is resolved only after the fast path, so normal startup with rows present
        // never needs one.
        var builder = _builderResolver.ForPos(Pos);
        if (builder is null)
        {
            var regs = Array.Empty<string>();
            long regSkipped = 0;
            return new MainTableModeSwitchResult(false, regs, regSkipped,
                $"No main-table builder is registered for {Pos}; the {(grouping ? "store group" : "per-store")} rows could not be built.");
        }

        var grainName = grouping ? "store group" : "per-store";
        try
        {
            _logger.LogInformation(
                "Single-table mode: the {Grain} grain is missing from [{Table}] after a grouping change — building it.",
                grainName, table);

            onProgress?.Invoke(0, 2);
            onStatus?.Invoke($"Building the {grainName} rows of the main table. This can take several minutes...");

            await EnsureVendorDataViewAsync(onStatus);

            // Add the missing grain into the existing table
            var build = await builder.RebuildGrainAsync(grouping);
            if (!build.IsSuccess)
            {
                _logger.LogError(build.Error, "Building the {Grain} grain FAILED.", grainName);
                var failedRegs = Array.Empty<string>();
                long failedSkipped = 0;
                return new MainTableModeSwitchResult(false, failedRegs, failedSkipped,
                    $"Building the {grainName} rows failed. Turn store grouping back {(grouping ? "off" : "on")} or run an import.\n\n{build.ErrorMessage}");
            }

            onProgress?.Invoke(1, 2);
            onStatus?.Invoke("Updating selection lists...");

            _databaseService.ResetCachesForDatabaseChange();
            // Cached lookups and stored selection lists were built from the old grain, so both are
            // cleared after new rows arrive.
            await _databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));

            onProgress?.Invoke(2, 2);
            var  rowsAdded = build.Value?.RowsBuilt ?? 0;
            return new MainTableModeSwitchResult(true, Array.Empty<string>(), rowsAdded,
                $"Built the {grainName} rows of the main table ({rowsAdded:N0} rows). Pricing work for that grain was reset — re-run your strategies.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Building the {Grain} grain FAILED.", grainName);
            var exRegs = Array.Empty<string>();
            long exSkipped = 0;
            return new MainTableModeSwitchResult(false, exRegs, exSkipped,
                $"Building the {grainName} rows failed. Turn store grouping back {(grouping ? "off" : "on")} or run an import.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// Removes a partially-shaped set of the TARGET format that a failed
    /// switch may have left behind. Runs only after the mode switch has
    /// failed.
    /// </summary>
    private async Task DropPartialTargetShapeAsync(bool targetSingleTable)
    {
        try
        {
            // The flag is inverted, so this returns tables of the target format, the ones a failed
            // build may have created.
            var tables = await GetTablesThatWouldBeDroppedAsync(!targetSingleTable);
            foreach (var table in tables)
            {
                await _databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(table));
                _logger.LogInformation("Main-table mode switch: removed partial [{Table}] after a failed build.", table);
            }
        }
        catch (Exception ex)
        {
            // Cleanup failures are only logged, so the caller's failure result and message still
            // reach the user.
            _logger.LogWarning(ex, "Could not remove the partial target-shape table(s) after a failed mode switch.");
        }
    }
}
