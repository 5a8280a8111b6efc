/*
 * Validates AlveTro databases, pulls store details out of database names, loads reference data
 * (vendors, POS systems, RSCs) and discovers SQL Server instances for the setup screen. Reference
 * data comes from the API when the internet is reachable, then from the file cache for any
 * collection still empty, then from enums for vendors and POS systems. Vendors, PosSystem and
 * _allRscs are shared: the API loaders fill them, and the cache loader fills only the ones still
 * empty. Name parsing and RSC filtering then match against them, so they need to be loaded first.
 * Server discovery merges found instances into AvailableServers and picks a selection from them.
 */
using System;
using System.Linq;
using Dapper;
using DevExpress.Mvvm;
using DevExpress.XtraPrinting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Data;
using AlveTro.Data.Entities.Models;
using AlveTro.Startup.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Net.Http;
using System.Threading.Tasks;

namespace AlveTro.Startup.ViewModels;

public partial class DatabaseSetupViewModel : INotifyPropertyChanged
{
    #region Helper Methods

    /// <summary>
    /// Validates that a database contains the required AlveTro tables.
    /// </summary>
    internal async Task<bool> ValidateDatabaseStructureAsync(SqlConnection connection, string databaseName)
    {
        // The query runs against the connection's current database, so the connection must already
        // point at the database being checked; databaseName is only used in the log. The query has
        // no schema filter, so a matching table name in any schema counts.
        var existingTables = (await connection.QueryAsync<string>(@"
            SELECT TABLE_NAME
            FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_NAME IN ('GlobalFileConfig', 'About')")).ToList();

        // Names are compared case-insensitively, so a table reported as "about" still counts as
        // present.
        bool hasGlobalFileConfig = existingTables.Contains("GlobalFileConfig", StringComparer.OrdinalIgnoreCase);
        bool hasAboutTable = existingTables.Contains("About", StringComparer.OrdinalIgnoreCase);

        // The wording depends on which tables are missing: if neither is found, missingTables is
        // "GlobalFileConfig and About tables"; if only About is found, it is "GlobalFileConfig
        // table".
        if (!hasGlobalFileConfig || !hasAboutTable)
        {
            // Not a valid AlveTro database - clear all relevant fields
            string missingTables = !hasGlobalFileConfig && !hasAboutTable
                ? "GlobalFileConfig and About tables"
                : !hasGlobalFileConfig ? "GlobalFileConfig table" : "About table";

            // Clear validation status and fields
            IsExistingDatabaseWithCredentials = false;
            // Two different texts are set: one for the database configuration area and one for the
            // general status line, which IsStatusError marks as an error.
            DatabaseConfigStatusMessage = $"This is not a valid AlveTro database. Missing {missingTables}.";
            StatusMessage = $"This database is not in the correct format. Missing {missingTables}.";
            IsStatusError = true;

            // Clear fields that were auto-populated from database name
            SelectedExistingDatabase = null;
            // Together with clearing SelectedExistingDatabase, this removes values filled in from
            // the rejected database, so they don't linger beside the error.
            LastRunDate = string.Empty;

            _logger.LogWarning("Database {DatabaseName} is not a valid AlveTro database - missing {MissingTables}",
                databaseName, missingTables);
            // False is returned only after the failure is already shown on screen, so callers
            // don't need to report it again.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Attempts to extract store number, vendor and POS system info from a AlveTro database name.
    /// The name is split on underscores: the first segment names the vendor, the second the store number,
    /// and segments from the fourth on are checked for a POS system.
    /// </summary>
    private void TryParseStoreInfoFromDatabaseName(string dbName)
    {
        // Example: "Ab_0457_X_Pos" splits into ["Ab", "0457", "X", "Pos"], so the vendor comes
        // from "Ab", the store number from "0457" and the POS search covers only "Pos".
        var parts = dbName.Split('_');
        // A name without an underscore gives one segment and leaves every field unchanged.
        if (parts.Length < 2)
            return;

        // The segment is stored as text, so "0457" keeps its leading zero. Unlike vendor and POS
        // system, the store number is overwritten whenever the second segment parses as an int.
        if (int.TryParse(parts[1], out _))
        {
            // The flag is set along with the parsed number, which marks the value as guessed from
            // the name.
            _storeNumberIsUnverified = true;
            StoreNumber = parts[1];
        }

        // Only set if not already set by user or auto-detection
        if (SelectedVendor == null)
        {
            // The first segment is resolved through LorraBexVendor, and the result only counts if
            // its VendorId matches an entry already in Vendors. So reference data must be loaded
            // before this runs, or no vendor is selected.
            var rsVendor = new LorraBexVendor(parts[0]);
            // An unrecognized first segment leaves SelectedVendor null, and so does a recognized
            // vendor whose VendorId is absent from Vendors.
            if (rsVendor.VendorType != VendorTypeEnum.Unknown)
            {
                SelectedVendor = Vendors.FirstOrDefault(v => v.VendorId == rsVendor.VendorId);
                if (SelectedVendor != null)
                {
                    _logger.LogInformation("Parsed vendor from database name: '{Segment}' -> {VendorName}", parts[0], SelectedVendor.Name);
                }
            }
        }

        // Only segments from index 3 onward are searched, and only when no POS system is selected
        // yet.
        if (SelectedPosSystem == null && parts.Length >= 4)
        {
            // The loop runs from the last segment backwards, so the rightmost segment that
            // resolves wins. For ["Ab", "0457", "X", "Foo", "Pos"], "Pos" is tried before "Foo".
            for (int i = parts.Length - 1; i >= 3; i--)
            {
                // Skip long numeric segments
                if (parts[i].Length >= 6 && parts[i].All(char.IsDigit))
                    continue;

                // SystemType maps a segment to a POS type; Unknown means it didn't match, and the
                // loop moves on to the segment to its left.
                var resolved = PointOfSale.SystemType(parts[i]);
                if (resolved.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Unknown)
                {
                    SelectedPosSystem = PosSystem.FirstOrDefault(p => p.PointOfSaleSystemType == resolved.PointOfSaleSystemType);
                    // A recognized type that has no entry in PosSystem stops the search entirely,
                    // and earlier segments are not tried, so SelectedPosSystem stays null.
                    if (SelectedPosSystem == null)
                        break;

                    _logger.LogInformation("Parsed POS system from database name: '{Segment}' -> {PosName}", parts[i], SelectedPosSystem.DisplayName);
                    // The method returns on the first match, since nothing follows the POS search.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// True for ".", "(local)" or "localhost", which all name the local default instance. "." must
    /// match exactly; the other two ignore case.
    /// </summary>
    private static bool IsGenericLocalPlaceholder(string serverName)
    {
        return serverName == "."
            || string.Equals(serverName, "(local)", StringComparison.OrdinalIgnoreCase)
            || string.Equals(serverName, "localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the same table check as ValidateDatabaseStructureAsync but changes no state and logs
    /// nothing; it only reports whether both tables exist.
    /// </summary>
    internal async Task<bool> ValidateDatabaseStructureForStoreInfoAsync(SqlConnection connection, string databaseName)
    {
        var existingTables = (await connection.QueryAsync<string>(@"
            SELECT TABLE_NAME
            FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_NAME IN ('GlobalFileConfig', 'About')")).ToList();

        bool hasGlobalFileConfig = existingTables.Contains("GlobalFileConfig", StringComparer.OrdinalIgnoreCase);
        bool hasAboutTable = existingTables.Contains("About", StringComparer.OrdinalIgnoreCase);

        return hasGlobalFileConfig && hasAboutTable;
    }

    #endregion

    #region Reference Data Loading

    /// <summary>
    /// Loads Vendors, POS Systems, and RSCs from the API or cache.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        // Any failure is logged and swallowed, so the collections may be left partly filled.
        try
        {
            _logger.LogInformation("Loading reference data...");

            // Check internet availability once, then load better path
            var isInternetAvailable = await _storeValidationService.IsInternetAvailableAsync();

            // When the internet check fails, the API step is skipped and loading goes straight to
            // the cache.
            if (isInternetAvailable)
            {
                _logger.LogInformation("Internet available - loading reference data from API");
                // The three loaders run at the same time, and each fills its own collection. Each
                // loader catches its own exceptions, so one failure leaves the other two results
                // in place.
                await Task.WhenAll([
                    LoadVendorsAsync(),
                    LoadPosSystemsAsync(),
                    LoadAllRSCsAsync()
                ]);

                // Cache the refreshed data to reference data cache
                if (Vendors.Any() || PosSystem.Any() || _allRscs.Any())
                {
                    // Once any collection is non-empty, all three are written to the cache
                    // together.
                    await Task.WhenAll([
                        _referenceDataCache.CacheVendorsAsync(Vendors.ToList()),
                        _referenceDataCache.CacheRscsAsync(_allRscs),
                        _referenceDataCache.CachePosSystemsAsync(PosSystem.ToList())
                    ]);
                    _logger.LogInformation("Reference data loaded from API and cached successfully");
                }
            }

            // If API didn't return data, try cache
            if (!Vendors.Any() || !PosSystem.Any() || !_allRscs.Any())
            {
                // The cache loader fills only the collections still empty, so data that came from
                // the API is not replaced.
                _logger.LogInformation("Some reference data missing after API attempt - loading from cache");
                await LoadReferenceDataFromCacheAsync();
            }

            // Final fallback: If vendors/POS systems are still empty, populate from enums
            if (Vendors.Count == 0)
            {
                _logger.LogWarning("Vendors still empty after API and cache - using enum fallback");
                // This fallback runs when neither the API nor the cache produced a vendor. Each
                // enum value other than Unknown and Other becomes one Vendor.
                foreach (var vendorType in Enum.GetValues<VendorTypeEnum>())
                {
                    if (vendorType == VendorTypeEnum.Unknown || vendorType == VendorTypeEnum.Other)
                        continue;
                    
                    // The enum value goes through LorraBexVendor to get the Id and names; NameLong
                    // reuses Name.
                    var rsVendor = new LorraBexVendor(vendorType);
                    Vendors.Add(new Vendor
                    {
                        VendorId = rsVendor.VendorId,
                        Name = rsVendor.Name,
                        NameShort = rsVendor.NameShort,
                        NameLong = rsVendor.Name
                    });
                }
                // The count reflects enum-built entries only, because the list was empty before
                // this loop.
                _logger.LogInformation("Loaded {Count} vendors from enum fallback", Vendors.Count);
            }

            if (PosSystem.Count == 0)
            {
                _logger.LogWarning("POS systems still empty after API and cache - using enum fallback");
                foreach (var posType in Enum.GetValues<PointOfSaleSystemTypeEnum>())
                {
                    if (posType == PointOfSaleSystemTypeEnum.Unknown || posType == PointOfSaleSystemTypeEnum.Vendor_Specific)
                        continue;
                    
                    // Each POS type except Unknown and Vendor_Specific becomes one
                    // PointOfSaleSystem.
                    PosSystem.Add(new PointOfSaleSystem(posType));
                }
                _logger.LogInformation("Loaded {Count} POS systems from enum fallback", PosSystem.Count);
            }
        }
        catch (Exception ex)
        {
            // Logged only, so the screen continues with whatever reference data was loaded.
            _logger.LogError(ex, "Error loading reference data");
        }
    }

    /// <summary>
    /// Loads Vendors and POS Systems from the file cache.
    /// </summary>
    private async Task LoadReferenceDataFromCacheAsync()
    {
        // All three cache entries are read one after another, even when only one collection needs
        // filling.
        var cachedVendors = await _referenceDataCache.GetCachedVendorsAsync();
        var cachedRscs = await _referenceDataCache.GetCachedRscsAsync();
        var cachedPosSystems = await _referenceDataCache.GetCachedPosSystemsAsync();

        // A collection is filled only if it is still empty and the cache holds at least one item.
        // A null or empty cache leaves it empty, and vendors then get the enum fallback.
        if (!Vendors.Any() && cachedVendors != null && cachedVendors.Any())
        {
            Vendors.Clear();
            // Deleted vendors (DeleteDate set) are dropped, and the rest are sorted by VendorId,
            // the same as in the API path.
            foreach (var vendor in cachedVendors.Where(v => v.DeleteDate == null).OrderBy(v => v.VendorId))
            {
                Vendors.Add(vendor);
            }
            _logger.LogInformation("Loaded {Count} vendors from cache", Vendors.Count);
        }

        if (!_allRscs.Any() && cachedRscs != null && cachedRscs.Any())
        {
            _allRscs.Clear();
            // RSCs are filtered and sorted the same way as in LoadAllRSCsAsync: by VendorId, then
            // by Code.
            foreach (var rsc in cachedRscs.Where(r => r.DeleteDate == null).OrderBy(x => x.VendorId).ThenBy(x => x.Code))
            {
                _allRscs.Add(rsc);
            }
            _logger.LogInformation("Loaded {Count} RSCs from cache", _allRscs.Count);
        }

        if (!PosSystem.Any() && cachedPosSystems != null && cachedPosSystems.Any())
        {
            PosSystem.Clear();
            // POS systems have no delete filter and are sorted by DisplayName.
            foreach (var pos in cachedPosSystems.OrderBy(p => p.DisplayName))
            {
                PosSystem.Add(pos);
            }
            _logger.LogInformation("Loaded {Count} POS systems from cache", PosSystem.Count);
        }
    }

    /// <summary>
    /// Loads vendors from the API service.
    /// </summary>
    private async Task LoadVendorsAsync()
    {
        try
        {
            // On a null or empty result, Vendors is left untouched, so the cache and enum
            // fallbacks still see it empty.
            var result = await _storeValidationService.GetVendorsAsync();

            if (result != null && result.Any())
            {
                // The logged count is taken before deleted vendors are dropped, so it can be
                // higher than the number added.
                _logger.LogInformation("Loaded {Count} vendors from API", result.Count);

                // Clearing before adding lets a repeated load replace the list rather than append
                // to it.
                Vendors.Clear();
                foreach (var vendor in result.Where(v => v.DeleteDate == null).OrderBy(v => v.VendorId))
                {
                    Vendors.Add(vendor);
                }
            }
            else
            {
                _logger.LogWarning("No vendors returned from API");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading vendors from API");
        }
    }

    /// <summary>
    /// Loads POS systems from the API service.
    /// </summary>
    private async Task LoadPosSystemsAsync()
    {
        try
        {
            var result = await _storeValidationService.GetPointOfSaleSystemsAsync();

            // Like the vendor loader, a null or empty result leaves PosSystem as it was.
            if (result != null && result.Any())
            {
                // POS systems have no delete filter, so the logged count equals the number added.
                _logger.LogInformation("Loaded {Count} POS systems from API", result.Count);

                PosSystem.Clear();
                foreach (var posSystem in result.OrderBy(p => p.DisplayName))
                {
                    PosSystem.Add(posSystem);
                }
            }
            else
            {
                _logger.LogWarning("No POS systems returned from API");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading POS systems from API");
        }
    }

    /// <summary>
    /// Loads RSCs from the API service.
    /// </summary>
    private async Task LoadAllRSCsAsync()
    {
        try
        {
            var result = await _storeValidationService.GetRSCsAsync();

            // Like the other loaders, a null or empty result leaves _allRscs as it was.
            if (result != null && result.Any())
            {
                _logger.LogInformation("Loaded {Count} RSCs from API", result.Count);

                _allRscs.Clear();
                // Deleted RSCs are dropped, and the rest are sorted by VendorId, then by Code,
                // matching the cache path.
                foreach (var rsc in result.Where(r => r.DeleteDate == null)
                                          .OrderBy(x => x.VendorId).ThenBy(x => x.Code))
                {
                    _allRscs.Add(rsc);
                }
            }
            else
            {
                _logger.LogWarning("No RSCs returned from API");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading RSCs from API");
        }
    }

    /// <summary>
    /// Updates the RSC dropdown based on the currently selected vendor.
    /// </summary>
    private void UpdateRscList()
    {
        // Clear the filtered RSC list
        RscList.Clear();

        // RscList is already cleared at this point, so with no vendor the dropdown shows nothing.
        if (SelectedVendor == null)
        {
            return; // No vendor selected, RSC list stays empty
        }

        // Use robust int-based filtering with natural vendor ID comparison
        var filteredRscList = _allRscs
            .Where(r => r.VendorId == SelectedVendor.VendorId)
            .OrderBy(r => r.Code)
            .ToList();

        // When the vendor has no RSCs, SelectedRsc is cleared.
        if (filteredRscList.Any())
        {
            // RscList is only filtered from _allRscs, so RSCs must be loaded before a vendor is
            // picked, or the list stays empty.
            foreach (var rsc in filteredRscList)
            {
                RscList.Add(rsc);
            }
            // Select the first RSC for the new vendor
            SelectedRsc = RscList.FirstOrDefault();

            // The first RSC by Code is auto-selected each time the vendor changes.
            _logger.LogInformation("Loaded {Count} RSCs for vendor {VendorName}", RscList.Count, SelectedVendor.Name);
        }
        else
        {
            // Clearing SelectedRsc stops an RSC from the previous vendor staying selected.
            SelectedRsc = null;
            _logger.LogInformation("No RSCs found for vendor {VendorId} ({VendorName})", SelectedVendor.VendorId, SelectedVendor.Name);
        }

        // Notify UI that RSC list has been updated
        OnPropertyChanged(nameof(RscList));
    }

    #endregion

    #region SQL Server Instance Management

    /// <summary>
    /// Loads cached SQL Server instances or scans local machine.
    /// </summary>
    private async Task LoadCachedOrScanLocalAsync()
    {
        // Preserve IsBusy if already set by caller
        var wasAlreadyBusy = IsBusy;
        // A caller that already set IsBusy owns it, so this method neither overwrites that
        // caller's BusyMessage nor resets IsBusy at the end.
        if (!wasAlreadyBusy)
        {
            IsBusy = true;
            BusyMessage = "Loading SQL Server instances...";
        }
        // IsScanning is always set here and cleared in finally, whoever owns IsBusy.
        IsScanning = true;

        DatabaseConfigStatusMessage = "Loading SQL Server instances...";
        // Any earlier status text is cleared so it isn't shown next to the loading message.
        StatusMessage = string.Empty;

        try
        {
            // forceRefresh: false lets the scanner return cached instances rather than scanning
            // again.
            var instances = await _sqlServerScanner.GetCachedOrScanLocalAsync(forceRefresh: false);
            await PopulateAvailableServersAsync(instances, wasAlreadyBusy);
        }
        catch (Exception ex)
        {
            // Any failure is shown to the user with the exception message, and the method does not
            // throw.
            _logger.LogError(ex, "Error loading SQL Server instances");
            DatabaseConfigStatusMessage = "Error loading SQL Server instances";
            StatusMessage = $"Error: {ex.Message}";
            IsStatusError = true;
        }
        finally
        {
            // Runs on success or failure, so the scanning indicator is always turned off.
            IsScanning = false;
            if (!wasAlreadyBusy)
            {
                IsBusy = false;
                BusyMessage = string.Empty;
            }
        }
    }

    /// <summary>
    /// Populates the available servers list from discovered instances.
    /// </summary>
    private async Task PopulateAvailableServersAsync(List<SqlServerInstance> instances, bool wasAlreadyBusy)
    {
        // Instances are merged into AvailableServers, matching ServerName case-insensitively, so
        // repeated loads don't create duplicates and existing entries are kept.
        foreach (var instance in instances)
        {
            if (!AvailableServers.Any(s => s.ServerName.Equals(instance.ServerName, StringComparison.OrdinalIgnoreCase)))
            {
                AvailableServers.Add(instance);
            }
        }

        if (AvailableServers.Count > 0)
        {
            NoSqlServerFound = false;
            SqlServiceStatusMessage = string.Empty;
            // With exactly one instance, it is always selected, replacing any earlier selection.
            if (AvailableServers.Count == 1)
            {
                SelectedServer = AvailableServers[0];
                DatabaseConfigStatusMessage = "Found 1 SQL Server instance on local PC";
                _logger.LogInformation("Found 1 instance, auto-selected: {ServerName}", SelectedServer.ServerName);
            }
            else if (SelectedServer == null)
            {
                // With several instances and no selection, the server found by
                // FindBestServerWithAlveTroDbAsync is preferred; if none is found, the first one
                // in the list is used.
                var bestServer = await FindBestServerWithAlveTroDbAsync();
                SelectedServer = bestServer ?? AvailableServers[0];
                DatabaseConfigStatusMessage = $"Found {AvailableServers.Count} SQL Server instance(s) on local PC";
                _logger.LogInformation("Multiple instances found, auto-selected: {ServerName} (smart={IsSmart})",
                    SelectedServer.ServerName, bestServer != null);
            }
            else
            {
                // With several instances and a selection already made, the selection is kept and
                // only the message is updated.
                DatabaseConfigStatusMessage = $"Found {AvailableServers.Count} SQL Server instance(s) on local PC";
            }

            _logger.LogInformation("Server list populated, {Count} total instances", AvailableServers.Count);
        }
        else
        {
            // With no instances, the selection is cleared and service diagnostics run, so the user
            // learns whether SQL Server is installed and running.
            SelectedServer = null;
            NoSqlServerFound = true;
            DatabaseConfigStatusMessage = "No SQL Server instances found on local PC";
            _logger.LogWarning("No SQL Server instances found on local PC");

            await CheckAndReportSqlServicesAsync();
        }
    }

    /// <summary>
    /// Builds a user-facing description of a SQL connection failure reason.
    /// Also refreshes <see cref="HasSqlServiceInstalled"/> and <see cref="SqlServiceStatusMessage"/>
    /// — but only sets <see cref="NoSqlServerFound"/> when an installed service is not running.
    /// </summary>
    private async Task<string> DescribeConnectionFailureAsync(SqlException ex)
    {
        // The services are checked again at failure time, so the flags show the current state and
        // not what it was at startup.
        var diagnostics = await _sqlServerScanner.CheckSqlServerServicesAsync();
        HasSqlServiceInstalled = diagnostics.AnyServicesInstalled;
        SqlServiceStatusMessage = diagnostics.DiagnosticMessage;

        // NoSqlServerFound is set only when SQL Server is installed but not running; it is never
        // cleared here.
        if (diagnostics.AnyServicesInstalled && !diagnostics.AnyServicesRunning)
            NoSqlServerFound = true;

        // The SQL error number and message, together with the diagnostics, go to the synchronous
        // overload, which builds the text.
        return DescribeConnectionFailure(diagnostics, ex.Number, ex.Message);
    }

    #endregion
}
