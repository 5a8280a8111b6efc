/*
 * Loads the store settings (store number, name, vendor, RSC code, POS system, last run time) for a
 * database the user picks, and builds the child windows for the database setup screens. A
 * selection first checks an in-memory cache keyed by server and database. On a miss it opens the
 * database and reads ApplicationSettings. It fills any gaps from About, then from
 * GlobalFileConfig, checks that the required values exist, pushes them into the view model and
 * caches that state. Both paths end in TryAutoConnect, which can start Connect once everything is
 * loaded without errors or warnings.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Dapper;
using DevExpress.Mvvm;
using DevExpress.Xpf.Bars;
using DevExpress.Mvvm.Native;
using DevExpress.Xpf.Core;
using AlveTro.Common.Enums;
using AlveTro.ComponentLicensing;
using AlveTro.Data;
using AlveTro.Data.Entities.Models;
using AlveTro.Startup.Enums;
using AlveTro.Startup.Views;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.ViewModels
{
    public partial class DatabaseSetupViewModel : INotifyPropertyChanged
{
        /// <summary>
        /// Builds a child window styled like SetupWizardView: title bar with menu, navigation commands.
        /// </summary>
        private ThemedWindow BuildChildWindow(
            string title,
            UIElement content,
            double width,
            double height,
            DatabaseScreenNavigation currentScreen)
        {
            var window = new ThemedWindow { Title = title, Width = width };

            // The startup position and the Owner assignment below test the same condition, so a
            // window is only centered on its owner when it really has one. A hidden or missing
            // host gives a screen-centered, ownerless window.
            window.WindowStartupLocation = HostWindow?.IsVisible == true
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            window.ShowInTaskbar = true;
            window.ResizeMode = ResizeMode.NoResize;
            // Caps the height at the work area for both the fixed-height and the size-to-content
            // cases.
            window.MaxHeight = SystemParameters.WorkArea.Height;

            if (HostWindow is not null && HostWindow.IsVisible)
            {
                window.Owner = HostWindow;
            }

            if (height > 0)
            {
                // An explicit height is clamped to 92% of the work area, for example 1000
                // requested on a 900-pixel work area gives 828. Width is not clamped.
                window.Height = Math.Min(height, SystemParameters.WorkArea.Height * 0.92);
            }
            else
            {
                // A height of zero or less lets the window grow to its content, still capped by
                // MaxHeight.
                window.SizeToContent = SizeToContent.Height;
            }

            var menu = new MainMenuControl();

            var fileMenu = new BarSubItem { Content = "File" };
            // Each navigation entry gets this window so that AddChildNavButton can act on it; the
            // enum value names the screen each entry stands for.
            AddChildNavButton(fileMenu, "Connect to Database", "SvgImages/Icon Builder/Actions_Database.svg", DatabaseScreenNavigation.ConnectToDatabase, window);
            AddChildNavButton(fileMenu, "Create New Database", "SvgImages/Snap/AddNewDataSource.svg", DatabaseScreenNavigation.CreateNew, window);
            AddChildNavButton(fileMenu, "Restore Database", "SvgImages/Snap/Datasource.svg", DatabaseScreenNavigation.RestoreBackup, window);
            AddChildNavButton(fileMenu, "Use Demo Database", "SvgImages/Icon Builder/Actions_Download.svg", DatabaseScreenNavigation.DemoDatabase, window);

            fileMenu.Items.Add(new BarItemSeparator());

            var cancelItem = new BarButtonItem
            {
                Content = "Cancel",
                Glyph = DXImageHelper.GetImageSource("SvgImages/Icon Builder/Actions_Close.svg")
            };
            // Cancel only closes this child window. Whatever reacts to closing is handled by the
            // caller that shows it.
            cancelItem.ItemClick += (_, _) => window.Close();
            fileMenu.Items.Add(cancelItem);

            menu.Items.Add(fileMenu);

            var toolsMenu = new BarSubItem { Content = "Tools" };

            var supportScriptsItem = new BarButtonItem
            {
                Content = "Support Scripts (password protected)",
                Glyph = DXImageHelper.GetImageSource("SvgImages/Programming/IDE_16x16.svg")
            };
            supportScriptsItem.ItemClick += (_, _) =>
            {
                // The popup gets this child window, not the host, so it opens as a modal dialog
                // over the screen the user is on.
                var popup = new SupportScriptsPopup(window);
                popup.ShowDialog();
            };
            toolsMenu.Items.Add(supportScriptsItem);

            menu.Items.Add(toolsMenu);

            var helpMenu = new BarSubItem { Content = "Help" };

            var checkUpdatesItem = new BarButtonItem
            {
                Content = "Check for Updates",
                Glyph = DXImageHelper.GetImageSource("SvgImages/Icon Builder/Actions_Download.svg")
            };
            checkUpdatesItem.ItemClick += (_, _) => LicenseDialogHelper.ShowUpdateDialogViaMessenger(window);
            helpMenu.Items.Add(checkUpdatesItem);

            helpMenu.Items.Add(new BarItemSeparator());

            var submitIssueItem = new BarButtonItem
            {
                Content = "Submit Issue",
                Glyph = DXImageHelper.GetImageSource("SvgImages/Icon Builder/Security_Bug.svg")
            };
            submitIssueItem.ItemClick += (_, _) => LicenseDialogHelper.ShowSubmitIssueDialog(window);
            helpMenu.Items.Add(submitIssueItem);

            menu.Items.Add(helpMenu);

            var panel = new DockPanel();

            DockPanel.SetDock(menu, Dock.Top);
            panel.Children.Add(menu);
            // Content is added after the top-docked menu, so as the DockPanel's last child it
            // fills the space left below the menu.
            panel.Children.Add(content);

            window.Content = panel;

            return window;
        }

        /// <summary>
        /// Loads database credentials immediately when database is selected.
        /// </summary>
        private async Task LoadDatabaseCredentialsImmediatelyAsync(string databaseName)
        {
            // Credentials are cached per server and database, for example server "SRV1" and
            // database "Store" give the key "SRV1_Store". The same format is built in
            // CacheCredentials, and the two must stay in step or lookups will miss.
            var cacheKey = $"{ServerName}_{databaseName}";

            // A cache hit skips the database round trip and the busy overlay entirely; a null
            // entry counts as a miss.
            if (_databaseCredentialsCache.TryGetValue(cacheKey, out var cachedCredentials) && cachedCredentials != null)
            {
                _logger.LogInformation("Loading credentials from cache for database: {DatabaseName}", databaseName);
                ApplyCachedCredentials(cachedCredentials);
                TryAutoConnect();
                return;
            }

            // The busy flag is set only for the database path and cleared once the load task
            // completes.
            IsBusy = true;
            BusyMessage = "Loading database credentials...";

            await LoadDatabaseCredentialsAsync(databaseName);

            IsBusy = false;
            BusyMessage = string.Empty;

            // Auto-connect is tried on both paths, after the view model is filled, because its
            // gate reads CanProceed and the status fields that the loads set.
            TryAutoConnect();
        }

        /// <summary>
        /// When AutoConnectWhenReady is set (e.g. returning from Check Connection Settings)
        /// and all required fields are loaded, click Connect automatically.
        /// </summary>
        private void TryAutoConnect()
        {
            // Auto-connect runs only when it was requested, the form can proceed and there is no
            // status text at all. A non-error warning, such as the unmatched-credentials text set
            // by LoadDatabaseCredentialsAsync, therefore also stops it.
            if (!AutoConnectWhenReady || !CanProceed || IsStatusError || !string.IsNullOrEmpty(StatusMessage))
            {
                return;
            }

            // The flag is cleared before Connect is queued, so one request causes at most one
            // automatic Connect.
            AutoConnectWhenReady = false;
            _logger.LogInformation(
                "Connecting to {DatabaseName} on {ServerName} from Check Connection Settings",
                SelectedExistingDatabase,
                ServerName);

            // BeginInvoke queues ExecuteProceed on the UI dispatcher instead of calling it now, so
            // the current load and property updates finish before Connect starts.
            Application.Current.Dispatcher.BeginInvoke(() => ExecuteProceed(HostWindow));
        }

        /// <summary>
        /// Applies cached credentials to the view model.
        /// </summary>
        private void ApplyCachedCredentials(DatabaseCredentials credentials)
        {
            // The unverified flag is cleared before StoreNumber is assigned, so the store number
            // coming from the cache is treated as verified.
            _storeNumberIsUnverified = false;
            StoreNumber = credentials.StoreNumber;
            StoreName = credentials.StoreName;
            // The vendor is always replaced. A cached VendorId of 0, written when no vendor was
            // selected, selects the vendor with id 0 if there is one, else null.
            SelectedVendor = Vendors.FirstOrDefault(v => v.VendorId == credentials.VendorId);

            // RSC and POS selections are only replaced when the cache holds a value; otherwise the
            // current selection stays as it is. A value with no matching entry sets the selection
            // to null.
            if (!string.IsNullOrEmpty(credentials.RscCode))
            {
                SelectedRsc = _allRscs.FirstOrDefault(r => r.Code == credentials.RscCode);
            }

            if (!string.IsNullOrEmpty(credentials.PosSystemName))
            {
                SelectedPosSystem = PosSystem.FirstOrDefault(p => p.DisplayName == credentials.PosSystemName);
            }

            // A missing last run time is shown as "Never" rather than left empty.
            LastRunDate = credentials.LastRunDate ?? "Never";
            IsExistingDatabaseWithCredentials = true;
            DatabaseConfigStatusMessage = $"✓ Loaded credentials from cache for: {SelectedExistingDatabase}";
            StatusMessage = string.Empty;
            IsStatusError = false;

            _logger.LogInformation("Applied cached credentials for database: {DatabaseName}", SelectedExistingDatabase);
        }

        /// <summary>
        /// Caches credentials in memory.
        /// </summary>
        private void CacheCredentials(string databaseName)
        {
            var cacheKey = $"{ServerName}_{databaseName}";

            // Captures the view model's current state rather than the raw database values, so
            // whatever ApplyCredentialsToViewModel and LoadAdditionalDatabaseInfoAsync produced is
            // what a later cache hit restores.
            var credentials = new DatabaseCredentials
            {
                StoreNumber = StoreNumber,
                StoreName = StoreName,
                VendorId = SelectedVendor?.VendorId ?? 0,
                VendorName = SelectedVendor?.Name,
                RscCode = SelectedRsc?.Code,
                PosSystemName = SelectedPosSystem?.DisplayName,
                LastRunDate = LastRunDate
            };

            // The indexer overwrites any earlier entry for the same server and database, so the
            // latest successful load wins.
            _databaseCredentialsCache[cacheKey] = credentials;
            _logger.LogInformation("Cached credentials for database: {DatabaseName}", databaseName);
        }

        /// <summary>
        /// Loads database credentials from ApplicationSettings, filling missing values
        /// from the legacy About and GlobalFileConfig tables.
        /// </summary>
        private async Task LoadDatabaseCredentialsAsync(string databaseName)
        {
            IsValidating = true;
            DatabaseConfigStatusMessage = "Validating AlveTro database...";
            StatusMessage = string.Empty;
            IsStatusError = false;

            try
            {
                // The using declaration disposes the connection when the try block exits,
                // including the early returns below.
                using var connection = await OpenDatabaseConnectionAsync(databaseName);

                // Stops early when the database structure check fails. That check sets whatever
                // message the user sees, and nothing is applied or cached.
                if (!await ValidateDatabaseStructureAsync(connection, databaseName))
                {
                    return;
                }

                // ApplicationSettings is read first because its values take priority. The About
                // and GlobalFileConfig reads only supply keys it lacks, and they use the same key
                // names, for example STORENUMBER, VENDORTYPE and POSTYPE.
                var credentials = await LoadApplicationSettingsCredentialsAsync(connection);
                var aboutCredentials = await LoadAboutTableCredentialsAsync(connection);
                var gfcCredentials = await LoadGlobalFileConfigCredentialsAsync(connection);

                // Merging also sets LastRunDate as a side effect, through ProcessLastRun, before
                // validation runs.
                FillFromLegacyTables(credentials, aboutCredentials, gfcCredentials);

                // A failed required-value check returns without applying or caching anything, so
                // no partial credentials reach the cache.
                if (!ValidateRequiredCredentials(credentials, databaseName))
                {
                    return;
                }

                ApplyCredentialsToViewModel(credentials);

                // The warning is built right after the credentials are applied and shown only
                // after the additional info has loaded and the cache is written, so a warning does
                // not stop caching.
                var unmatchedWarning = BuildUnmatchedCredentialsWarning(credentials);

                await LoadAdditionalDatabaseInfoAsync(connection);
                CacheCredentials(databaseName);

                // A warning goes into StatusMessage as well, but with IsStatusError false. It is
                // shown as a warning and, being non-empty, also blocks TryAutoConnect.
                if (!string.IsNullOrEmpty(unmatchedWarning))
                {
                    DatabaseConfigStatusMessage = $"⚠ Loaded from: {databaseName}. {unmatchedWarning}";
                    StatusMessage = unmatchedWarning;
                    IsStatusError = false;
                }
                else
                {
                    DatabaseConfigStatusMessage = $"✓ Loaded credentials from AlveTro database: {databaseName}";
                    StatusMessage = string.Empty;
                    IsStatusError = false;
                }

                IsExistingDatabaseWithCredentials = true;

                _logger.LogInformation(
                    "Successfully loaded and synchronized credentials from AlveTro database {DatabaseName}",
                    databaseName);
            }
            catch (Exception ex)
            {
                // Any failure from opening, querying or applying goes to the shared error handler,
                // which sets the status the user sees.
                HandleDatabaseCredentialsError(ex, databaseName);
            }
            finally
            {
                // IsValidating is reset on every exit: success, early return or exception.
                IsValidating = false;
            }
        }

        /// <summary>
        /// Loads settings from the About table.
        /// </summary>
        private async Task<Dictionary<string, string>> LoadAboutTableCredentialsAsync(SqlConnection connection)
        {
            var aboutInfo = await connection.QueryAsync<AlveTro.Common.Models.DapperModels.About>(@"
            SELECT Setting, Value 
            FROM About 
            WHERE Setting IN ('StoreNumber', 'PrimaryVendorId', 'PrimaryVendorName', 'RSCCode', 'POSSystem_Name', 'LastRun')");

            // Blank values are dropped first. Settings repeated with different casing are grouped,
            // and the last returned row wins. The result is case-insensitive, so "rsccode" and
            // "RSCCode" are one key.
            return aboutInfo
                .Where(a => !string.IsNullOrWhiteSpace(a.Value))
                .GroupBy(a => a.Setting, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads settings from GlobalFileConfig (legacy fallback).
        /// </summary>
        private async Task<Dictionary<string, string>> LoadGlobalFileConfigCredentialsAsync(SqlConnection connection)
        {
            var gfcItems = await connection.QueryAsync<AlveTro.Common.Models.DapperModels.GlobalFileConfig>(@"
            SELECT [Key], [Value]
            FROM GlobalFileConfig
            WHERE Section = 'SETTINGS' 
              AND Name = 'STOREINFORMATION'
              AND [Key] IN ('STORENUMBER', 'RSCCODE', 'VENDORTYPE', 'POSTYPE', 'STORENAME')");

            // Handles blanks and repeated keys in the same way as the About read: blank values are
            // dropped and the last returned row wins. Keys come back as stored, but the dictionary
            // compares them case-insensitively.
            return gfcItems
                .Where(g => !string.IsNullOrWhiteSpace(g.Value))
                .GroupBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Loads credentials from ApplicationSettings — the primary source
        /// for StoreNumber, StoreName, POSSystem, VendorType, RSC.
        /// Only fills keys that ApplicationSettings actually owns.
        /// Gracefully returns empty if the table doesn't exist (pre-migration DBs use About/GFC).
        /// </summary>
        private async Task<Dictionary<string, string>> LoadApplicationSettingsCredentialsAsync(SqlConnection connection)
        {
            // The result is case-insensitive and uses the same key names that MergeCredentials
            // produces, which lets FillFromLegacyTables compare and fill key by key.
            var credentials = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var appSettings = await connection.QueryAsync<AlveTro.Common.Models.DapperModels.About>(@"
                SELECT Setting, Value
                FROM ApplicationSettings
                WHERE Setting IN ('StoreNumber', 'StoreName', 'LorraBexVendor', 'PointOfSaleSystem', 'RSC')
                  AND Value IS NOT NULL AND Value <> ''");

                // ToDictionary runs before any key is copied, so any exception here or in the
                // query leaves the result empty and sends every value to the fallback tables.
                var settingsDict = appSettings
                    .Where(a => !string.IsNullOrWhiteSpace(a.Value))
                    .ToDictionary(a => a.Setting, a => a.Value, StringComparer.OrdinalIgnoreCase);

                if (settingsDict.TryGetValue("StoreNumber", out var sn))
                {
                    credentials["STORENUMBER"] = sn;
                    _logger.LogInformation("Loaded StoreNumber from ApplicationSettings: {Value}", sn);
                }

                if (settingsDict.TryGetValue("LorraBexVendor", out var vt))
                {
                    credentials["VENDORTYPE"] = vt;
                    // The vendor text is also parsed case-insensitively as a VendorTypeEnum name
                    // to derive the numeric id. For example, a value naming an enum member worth 3
                    // stores PrimaryVendorId "3". Text that does not parse keeps VENDORTYPE but
                    // sets no id, which the About or GlobalFileConfig id can then supply.
                    if (Enum.TryParse<VendorTypeEnum>(vt, true, out var vte))
                    {
                        credentials["PrimaryVendorId"] = ((int)vte).ToString();
                    }
                    _logger.LogInformation("Loaded VendorType from ApplicationSettings: {Value}", vt);
                }

                if (settingsDict.TryGetValue("PointOfSaleSystem", out var pt))
                {
                    credentials["POSTYPE"] = pt;
                    _logger.LogInformation("Loaded POSType from ApplicationSettings: {Value}", pt);
                }

                if (settingsDict.TryGetValue("StoreName", out var stName))
                {
                    credentials["STORENAME"] = stName;
                }

                if (settingsDict.TryGetValue("RSC", out var rsc))
                {
                    credentials["RSCCODE"] = rsc;
                }
            }
            catch (Exception ex)
            {
                // ApplicationSettings only exists after the migration — pre-migration DBs use About/GFC.
                _logger.LogDebug(ex, "ApplicationSettings table not available — will use legacy tables");
            }

            // An empty dictionary is a normal result; every key will then come from the fallback
            // tables.
            return credentials;
        }

        /// <summary>
        /// Fills empty/missing credential keys from legacy data sources (About + GlobalFileConfig).
        /// </summary>
        private void FillFromLegacyTables(
            Dictionary<string, string> credentials,
            Dictionary<string, string> aboutCredentials,
            Dictionary<string, string> gfcCredentials)
        {
            // The sync flag from the merge is discarded here, because this path only reads.
            var legacyMerged = MergeCredentials(aboutCredentials, gfcCredentials, out _);

            foreach (var kvp in legacyMerged)
            {
                // A key is filled from the fallback tables only when it is missing or blank, so an
                // ApplicationSettings value is never overwritten.
                if (!credentials.ContainsKey(kvp.Key) || string.IsNullOrWhiteSpace(credentials[kvp.Key]))
                {
                    credentials[kvp.Key] = kvp.Value;
                    _logger.LogInformation("Filled {Key} from legacy tables: {Value}", kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Merges credentials from About and GlobalFileConfig, preferring About.
        /// </summary>
        private Dictionary<string, string> MergeCredentials(
            Dictionary<string, string> aboutCredentials,
            Dictionary<string, string> gfcCredentials,
            out bool needsSync)
        {
            // needsSync ends up true when About and GlobalFileConfig disagree or when a value came
            // only from GlobalFileConfig or from a vendor name lookup.
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            needsSync = false;

            ProcessStoreNumber(aboutCredentials, gfcCredentials, merged, ref needsSync);
            ProcessVendor(aboutCredentials, gfcCredentials, merged, ref needsSync);
            ProcessRSC(aboutCredentials, gfcCredentials, merged, ref needsSync);
            ProcessPOSSystem(aboutCredentials, gfcCredentials, merged, ref needsSync);
            // LastRun does not go into the merged result; ProcessLastRun writes LastRunDate on the
            // view model directly.
            ProcessLastRun(aboutCredentials);

            // The store name comes only from GlobalFileConfig, because the About query does not
            // select one.
            if (gfcCredentials.ContainsKey("STORENAME"))
            {
                merged["STORENAME"] = gfcCredentials["STORENAME"];
            }

            return merged;
        }

        private void ProcessStoreNumber(
            Dictionary<string, string> aboutCredentials,
            Dictionary<string, string> gfcCredentials,
            Dictionary<string, string> merged,
            ref bool needsSync)
        {
            // The About value wins. The comparison with GlobalFileConfig is an exact,
            // case-sensitive string match, so About "0123" against GlobalFileConfig "123" sets
            // needsSync.
            if (aboutCredentials.ContainsKey("StoreNumber"))
            {
                merged["STORENUMBER"] = aboutCredentials["StoreNumber"];
                _logger.LogInformation("Loaded StoreNumber from About table: {Value}", merged["STORENUMBER"]);

                if (!gfcCredentials.ContainsKey("STORENUMBER") ||
                    gfcCredentials["STORENUMBER"] != merged["STORENUMBER"])
                {
                    needsSync = true;
                }
            }
            else if (gfcCredentials.ContainsKey("STORENUMBER"))
            {
                merged["STORENUMBER"] = gfcCredentials["STORENUMBER"];
                needsSync = true;
                _logger.LogInformation("Loaded StoreNumber from GlobalFileConfig: {Value}", merged["STORENUMBER"]);
            }
        }

        private void ProcessVendor(
            Dictionary<string, string> aboutCredentials,
            Dictionary<string, string> gfcCredentials,
            Dictionary<string, string> merged,
            ref bool needsSync)
        {
            // The branches form one else-if chain: if About has a PrimaryVendorId that fails to
            // parse, neither the vendor name nor GlobalFileConfig is tried, and no vendor is
            // merged.
            if (aboutCredentials.ContainsKey("PrimaryVendorId"))
            {
                if (int.TryParse(aboutCredentials["PrimaryVendorId"], out var aboutVendorId))
                {
                    // The cast accepts any integer. An id with no enum member gives a numeric name
                    // from ToString, so 99 becomes "99", and the GlobalFileConfig comparison then
                    // fails and sets needsSync.
                    var aboutVendorType = (VendorTypeEnum)aboutVendorId;
                    merged["VENDORTYPE"] = aboutVendorType.ToString();
                    merged["PrimaryVendorId"] = aboutCredentials["PrimaryVendorId"];
                    _logger.LogInformation(
                        "Loaded Vendor from About table (VendorId {VendorId}): {VendorType}",
                        aboutVendorId,
                        aboutVendorType);

                    if (!gfcCredentials.ContainsKey("VENDORTYPE") ||
                        gfcCredentials["VENDORTYPE"] != merged["VENDORTYPE"])
                    {
                        needsSync = true;
                    }
                }
            }
            else if (aboutCredentials.ContainsKey("PrimaryVendorName"))
            {
                // The name is matched case-insensitively against the loaded Vendors list. A name
                // with no match adds nothing, and GlobalFileConfig is not tried.
                var vendorByName = Vendors.FirstOrDefault(v =>
                    v.Name.Equals(aboutCredentials["PrimaryVendorName"], StringComparison.OrdinalIgnoreCase));
                if (vendorByName is not null)
                {
                    var vendorType = (VendorTypeEnum)vendorByName.VendorId;
                    merged["VENDORTYPE"] = vendorType.ToString();
                    merged["PrimaryVendorId"] = vendorByName.VendorId.ToString();
                    needsSync = true;
                    _logger.LogInformation(
                        "Loaded Vendor from About table (VendorName {VendorName}): {VendorType}",
                        aboutCredentials["PrimaryVendorName"],
                        vendorType);
                }
            }
            else if (gfcCredentials.ContainsKey("VENDORTYPE"))
            {
                merged["VENDORTYPE"] = gfcCredentials["VENDORTYPE"];
                // GlobalFileConfig stores the vendor as an enum name. If it does not parse,
                // VENDORTYPE is still kept, but no id is set and needsSync stays unchanged.
                if (Enum.TryParse<VendorTypeEnum>(merged["VENDORTYPE"], true, out var vendorEnum))
                {
                    merged["PrimaryVendorId"] = ((int)vendorEnum).ToString();
                    needsSync = true;
                    _logger.LogInformation("Loaded Vendor from GlobalFileConfig: {VendorType}", merged["VENDORTYPE"]);
                }
            }
        }

        private void ProcessRSC(
            Dictionary<string, string> aboutCredentials,
            Dictionary<string, string> gfcCredentials,
            Dictionary<string, string> merged,
            ref bool needsSync)
        {
            // Follows the same rule as the store number: About wins, an exact mismatch or a
            // missing value in GlobalFileConfig sets needsSync, and a value found only in
            // GlobalFileConfig also sets it.
            if (aboutCredentials.ContainsKey("RSCCode"))
            {
                merged["RSCCODE"] = aboutCredentials["RSCCode"];
                _logger.LogInformation("Loaded RSCCode from About table: {Value}", merged["RSCCODE"]);

                if (!gfcCredentials.ContainsKey("RSCCODE") ||
                    gfcCredentials["RSCCODE"] != merged["RSCCODE"])
                {
                    needsSync = true;
                }
            }
            else if (gfcCredentials.ContainsKey("RSCCODE"))
            {
                merged["RSCCODE"] = gfcCredentials["RSCCODE"];
                needsSync = true;
                _logger.LogInformation("Loaded RSCCode from GlobalFileConfig: {Value}", merged["RSCCODE"]);
            }
        }

        private void ProcessPOSSystem(
            Dictionary<string, string> aboutCredentials,
            Dictionary<string, string> gfcCredentials,
            Dictionary<string, string> merged,
            ref bool needsSync)
        {
            // The About POS name is stored under the POSTYPE key, and its exact match against
            // GlobalFileConfig decides needsSync, as for the RSC code.
            if (aboutCredentials.ContainsKey("POSSystem_Name"))
            {
                merged["POSTYPE"] = aboutCredentials["POSSystem_Name"];
                _logger.LogInformation("Loaded POSSystem from About table: {Value}", merged["POSTYPE"]);

                if (!gfcCredentials.ContainsKey("POSTYPE") ||
                    gfcCredentials["POSTYPE"] != merged["POSTYPE"])
                {
                    needsSync = true;
                }
            }
            else if (gfcCredentials.ContainsKey("POSTYPE"))
            {
                merged["POSTYPE"] = gfcCredentials["POSTYPE"];
                needsSync = true;
                _logger.LogInformation("Loaded POSSystem from GlobalFileConfig: {Value}", merged["POSTYPE"]);
            }
        }

        private void ProcessLastRun(Dictionary<string, string> aboutCredentials)
        {
            // A LastRun value that is missing or unparsable leaves LastRunDate unchanged. Parsing
            // uses the current culture.
            if (aboutCredentials.ContainsKey("LastRun") &&
                DateTime.TryParse(aboutCredentials["LastRun"], out var lastRunDate))
            {
                // The stored value is reformatted with a 12-hour clock and an AM/PM marker, so a
                // stored 14:05:09 is shown as 02:05:09 PM.
                LastRunDate = lastRunDate.ToString("yyyy-MM-dd hh:mm:ss tt");
                _logger.LogInformation("Loaded LastRun from About table: {Value}", LastRunDate);
            }
        }
    }
}
