/*
 * Builds and queries an in-memory map between point-of-sale store characters, vendor store numbers
 * and RSC codes for the import process. RefreshStoreModelsAsync rebuilds StoreModels from the
 * Compass MySQL query, filtered by the piped vendor setting. It matches each returned store
 * character against the STOREMATCHUP entries of the global file config and resolves an RSC per
 * vendor store number. All the lookup methods then read only StoreModels, so they return null or
 * empty results until a refresh has added entries. The list is replaced wholesale on each refresh
 * and is not guarded for concurrent use.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Services
{
    /// <summary>
    /// Service that provides a lookup for POSStoreNumber and VendorStoreNumber.
    /// </summary>
    public class EpicorStoreNumberService : IEpicorStoreNumberService
    {
        private readonly ILogger<EpicorStoreNumberService> logger;
        /// <summary>
        /// Used only to read StoresToExclude when building the exclusion list during a refresh.
        /// </summary>
        private readonly IImportDatabaseService databaseService;
        private readonly IMySqlCompassLocalDataService mySqlCompassLocalDataService;
        /// <summary>
        /// Source of both the STOREMATCHUP list and the RSC values, all read from the SETTINGS
        /// section.
        /// </summary>
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IApplicationSettingsService applicationSettingsService;
        private readonly IMySqlConnectionFactory connectionFactory;

        /// <summary>
        /// Cached default RSC, fetched on first need; if the config returns an empty value, it is
        /// fetched again on every call.
        /// </summary>
        private string defaultRsc = string.Empty;

        public EpicorStoreNumberService(
            ILogger<EpicorStoreNumberService> logger,
            IMySqlCompassLocalDataService mySqlCompassLocalDataService,
            IImportDatabaseService databaseService,
            IGlobalFileConfigService globalFileConfigService,
            IApplicationSettingsService applicationSettingsService,
            IMySqlConnectionFactory connectionFactory)
        {
            this.databaseService = databaseService;
            this.logger = logger;
            this.globalFileConfigService = globalFileConfigService;
            this.applicationSettingsService = applicationSettingsService;
            this.mySqlCompassLocalDataService = mySqlCompassLocalDataService;
            this.connectionFactory = connectionFactory;

            // Starting with an empty list lets lookups called before any refresh return null or
            // empty instead of throwing.
            StoreModels = new List<EpicorStoreFactoryStoreModel>();
        }

        /// <summary>
        /// Returns the operation followed by a parenthesised OR chain, or an empty string when the
        /// setting is unset, so callers can append the result unconditionally.
        /// </summary>
        public async Task<string> GetMySqlPipedVendorWhereSqlAsync(string operation, string tableName = "in")
        {
            // Get the setting value on demand (no hydration needed)
            string pipedValue = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.MYSQL_COMPASS_LOCAL_QUERY_VENDORS, string.Empty);

            if (string.IsNullOrEmpty(pipedValue))
            {
                return string.Empty;
            }

            // Each piped segment becomes one equality test. For example, the setting " A | B "
            // with ("WHERE", "in") gives WHERE (in_primary_vendor = 'A' OR in_primary_vendor =
            // 'B').
            var parts = pipedValue.Split('|');
            var sb = new StringBuilder();

            foreach (var part in parts)
            {
                // The separator goes in only after the first term, so a single vendor produces no
                // leading OR.
                if (sb.Length > 0)
                    sb.Append(" OR ");

                // Each value is trimmed and then escaped: backslashes are doubled, then single
                // quotes are doubled, so a quote inside a value cannot close the SQL string
                // literal.
                sb.Append($"{tableName}_primary_vendor = '{part.Trim().Replace("\\", "\\\\").Replace("'", "''")}'");
            }

            return $"{operation} ({sb.ToString()})";
        }

        /// <summary>
        /// Filled only by RefreshStoreModelsAsync; every lookup below searches this list linearly
        /// and takes the first match.
        /// </summary>
        public List<EpicorStoreFactoryStoreModel> StoreModels { get; private set; }

        public bool HasBigLittle
        {
            get
            {
                if (StoreModels != null)
                {
                    // True only when the list holds at least one upper-case and at least one
                    // lower-case store at the same time; an empty list gives false.
                    return StoreModels.Any(x => x.IsUpperCase) && StoreModels.Any(x => x.IsLowerCase);
                }
                return false;
            }
        }

        /// <summary>
        /// Looks up the vendor number in the STORERSC category and falls back to the default
        /// RSCCODE from STOREINFORMATION when there is no entry.
        /// </summary>
        private async Task<string> GetRSCForVendorStoreNumber(string vendorStoreNumber)
        {
            // Get Default RSC
            if (string.IsNullOrEmpty(defaultRsc))
                defaultRsc = await globalFileConfigService.GetValueAsync("SETTINGS", "STOREINFORMATION", "RSCCODE", string.Empty);

            var rsc = await globalFileConfigService.GetValueAsync("SETTINGS", "STORERSC", vendorStoreNumber, defaultRsc);

            return rsc;
        }

        public async Task<Result<bool>> RefreshStoreModelsAsync()
        {
            try
            {
                // Always reset so StoreModels only ever reflects the latest Compass query
                StoreModels = new List<EpicorStoreFactoryStoreModel>();

                // This connection is not passed to the query call below. Opening it here makes an
                // unreachable server throw early, where the connectivity filter can catch it, and
                // the using block disposes it afterwards.
                using (var compassConnection = connectionFactory.CreateConnection(mySqlCompassLocalDataService.MySqlConnectionString))
                {
                    await compassConnection.OpenAsync();

                    // Get Piped Vendor Number as where SQL
                    var pipedVendorSql = await GetMySqlPipedVendorWhereSqlAsync("WHERE", "in");

                    // The vendor clause narrows the Compass query. If the setting is unset, an
                    // empty clause is passed.
                    var compassInfoResult = await mySqlCompassLocalDataService.Get_IN_POSStoreNumberInfoAsync(pipedVendorSql);
                    // Returns the first exception the data service reported, or a generic one when
                    // it reported none.
                    if (!compassInfoResult.IsSuccess)
                        return Result<bool>.Failure(compassInfoResult.Exceptions?.FirstOrDefault() ?? new Exception("Unable to get IN_POSStoreNumberInfo from MySqlCompassRemoteDataService. Error: Unknown error occurred while fetching data."));

                    var IN_POSStoreNumberInfos = compassInfoResult.Value;

                    // A null or empty result skips all processing, and control ends at the final
                    // failure return after the warning.
                    if (IN_POSStoreNumberInfos != null && IN_POSStoreNumberInfos.Count > 0)
                    {
                        // Get StoreConversion From the GlobalFileConfig Section Settings STOREMATCHUP
                        var storeMatchUpList = await GetStoreMatchUpsFromGlobalFile();

                        // Excluded Stores
                        List<EpicorPOSStoreValueModel> excludedStores = GetExcludedEpicorPOSStoreValueModels();

                        // Go Through each store and determine the character conversion
                        foreach (var in_StoreInfo in IN_POSStoreNumberInfos)
                        {
                            // Isolates each row: a failure is logged and only that store is left
                            // out, while the rest are still added.
                            try
                            {
                                // Rows without a store character are skipped silently and produce
                                // no model.
                                if (in_StoreInfo.in_store_char != null)
                                {
                                    var inStoreNumberModel = new EpicorPOSStoreValueModel(in_StoreInfo.in_store_char.Value);

                                    EpicorStoreFactoryStoreModel storeModel = null;

                                    // Try and Determine the Character from the StoreMatchUp List
                                    var matchingStore = storeMatchUpList.FirstOrDefault(x => PosStoreCharHelper.MatchesMySqlStoreChar(x.Value, in_StoreInfo.in_store_char.Value));

                                    if (matchingStore != null)
                                    {
                                        // The exclusion test compares the excluded POS character
                                        // with the row's StoreUnicode_char, not with
                                        // in_store_char.
                                        storeModel = new EpicorStoreFactoryStoreModel(inStoreNumberModel, matchingStore.Key, await GetRSCForVendorStoreNumber(matchingStore.Key), in_StoreInfo.SkuCount, excludedStores.Any(x => x.POSStore_char == in_StoreInfo.StoreUnicode_char));
                                    }
                                    else
                                    {
                                        // A store with no matchup gets the fixed vendor number
                                        // XXXXX, an RSC resolved for that key, and true in the
                                        // argument that the matched branch fills from the
                                        // exclusion test.
                                        storeModel = new EpicorStoreFactoryStoreModel(inStoreNumberModel, "XXXXX", await GetRSCForVendorStoreNumber("XXXXX"), in_StoreInfo.SkuCount, true);
                                    }

                                    StoreModels.Add(storeModel);

                                    logger.LogInformation($"{storeModel}");
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, $"Error Processing in_store:{in_StoreInfo.in_store} in_store_char:{in_StoreInfo.in_store_char}");
                            }
                        }

                        // Success is reported even when some rows were skipped or failed, as long
                        // as the query returned at least one row.
                        return Result<bool>.Success(true);
                    }
                    else
                    {
                        logger.LogWarning("No values returned from MySql Query in Get_IN_POSStoreNumberInfoAsync ");
                        Result<bool>.Failure(new Exception("No values returned from MySql Query in Get_IN_POSStoreNumberInfoAsync.\\nThis may indicate a connection issue or no data found for the specified criteria."));
                    }
                }
            }
            catch (Exception ex) when (IsConnectivityFailure(ex))
            {
                // The Compass/MySQL server is unreachable (VPN not connected, firewall,
                // server offline, or wrong IP configured). Report it concisely instead of
                // dumping a full stack trace — this is a connectivity problem, not an app bug.
                logger.LogWarning(
                    "RefreshStoreModelsAsync: cannot reach the MySQL/Compass server — {Message}. " +
                    "This is a connectivity issue (VPN, firewall, server offline, or wrong IP), not an application error.",
                    ex.Message);

                // The exception is still returned, so callers see a failure even though only a
                // warning was logged.
                return Result<bool>.Failure(ex);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in RefreshStoreModelsAsync()");
                return Result<bool>.Failure(ex);
            }

            // Reached when the query returned no rows, so an empty Compass result counts as a
            // failure.
            return Result<bool>.Failure(new Exception("Failed to refresh store models. No data was processed."));
        }

        /// <summary>
        /// Determines whether an exception indicates that the MySQL/Compass server could
        /// not be reached (connection refused/timeout/host error) rather than an
        /// application-level problem.
        /// </summary>
        private static bool IsConnectivityFailure(Exception ex)
        {
            // These error numbers are treated as connectivity failures without any further checks.
            var errorNumber = MySqlErrorHelper.GetErrorNumber(ex);
            switch (errorNumber)
            {
                case 1042:
                case 2002:
                case 2003:
                case 2005:
                case 2013:
                    return true;
            }

            // Connection failures are frequently wrapped ("[MySqlConnector] ... Unable to
            // connect to any of the specified MySQL hosts", a TimeoutException, or an
            // inner SocketException), so also match on the message text as a fallback.
            var message = ex?.Message ?? string.Empty;
            // Only the outer exception's message is checked, and case is ignored; inner exceptions
            // are not inspected here.
            return message.Contains("Unable to connect to any of the specified MySQL hosts", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Timeout expired", StringComparison.OrdinalIgnoreCase);
        }

        private List<EpicorPOSStoreValueModel> GetExcludedEpicorPOSStoreValueModels()
        {
            // Wraps each excluded value so it can be compared by its POSStore_char in the refresh
            // loop.
            return databaseService.StoresToExclude.Select(x => new EpicorPOSStoreValueModel(x)).ToList();
        }

        /// <summary>
        /// Gets Store MatcUps values from the GlobalFile
        /// </summary>
        /// <remarks>
        /// key = Epicor Vendor_Number
        /// value = MySql ST_NO  (our process converts accordingly if needed all to upper)
        /// 
        /// SETTINGS Is the Section
        /// STOREMATCHUP is the Category
        /// </remarks>
        /// <returns></returns>
        private async Task<List<GlobalFileConfig>> GetStoreMatchUpsFromGlobalFile()
        {
            var globalFileGroup = "SETTINGS";
            var category = "STOREMATCHUP";
            // Returns every entry in the category. The Key is used as the vendor store number and
            // the Value is matched against the MySQL store character.
            var storeMatchUpList = await globalFileConfigService.GetGlobalFileConfigListAsync(globalFileGroup, category, "");
            return storeMatchUpList;
        }

        public EpicorStoreFactoryStoreModel GetFactoryStoreModelFromVendorStoreNumber(string vendorStoreNumber)
        {
            // The comparison ignores case and returns null when nothing matches. Every unmatched
            // store shares the number XXXXX, so looking up that number returns only the first of
            // them.
            var factoryModel = StoreModels.FirstOrDefault(x => x.VendorStoreNumber.Equals(vendorStoreNumber, StringComparison.OrdinalIgnoreCase));
            return factoryModel;
        }

        /// <summary>
        /// Gets a POSStoreNumber by VendorStoreNumber such as 40
        /// </summary>
        /// <param name="vendorStoreNumber">
        /// Epicor Store Number such as 40
        /// </param>
        /// <returns></returns>
        public char? GetPOSStoreNumberCharFromVendorStoreNumber(string vendorStoreNumber)
        {
            var epicorStoreNumber = GetFactoryStoreModelFromVendorStoreNumber(vendorStoreNumber);
            // A model that exists but is not valid is treated the same as a missing one and gives
            // null.
            if (epicorStoreNumber != null && epicorStoreNumber.IsValid)
            {
                return epicorStoreNumber.POSStoreNumber_char;
            }

            return null;
        }

        /// <summary>
        /// Gets a POSStoreNumber by VendorStoreNumber such as 40 (derived from FSI)
        /// </summary>
        /// <param name="vendorStoreNumber">
        /// Epicor Store Number such as 40
        /// </param>
        /// <returns></returns>
        public string? GetPOSStoreNumberFromVendorStoreNumber(string vendorStoreNumber)
        {
            var epicorStoreNumber = GetFactoryStoreModelFromVendorStoreNumber(vendorStoreNumber);
            // Uses the same validity rule as the char overload, but returns the string form of the
            // POS store number.
            if (epicorStoreNumber != null && epicorStoreNumber.IsValid)
            {
                return epicorStoreNumber.POSStoreNumber;
            }

            return null;
        }

        public List<string> GetRSCList()
        {
            // Distinct uses the default case-sensitive string comparison and keeps the order of
            // first appearance. For example, RSCs A, B, A give [A, B].
            return StoreModels.Select(x => x.RSC).Distinct().ToList();
        }

        /// <summary>
        /// Gets the VendorStoreNumber from POSStoreNumber Value such as AB
        /// </summary>
        /// <param name="valueString"></param>
        /// <returns></returns>
        public string GetVendorStoreNumberFromPOSStoreNumber(string valueString)
        {
            // Unlike the POS-number lookups, which return null, these vendor lookups return an
            // empty string when no model matches.
            return GetVendorStoreNumberFromEpicorStoreFactoryStoreModel(GetFactoryStoreModelFromPOSStoreNumber(valueString));
        }

        /// <summary>
        /// Gets the VendorStoreNumber from POSStoreNumber Value such as 1
        /// </summary>
        /// <param name="valueChar"></param>
        /// <returns></returns>
        public string GetVendorStoreNumberFromPOSStoreNumber(char valueChar)
        {
            return GetVendorStoreNumberFromEpicorStoreFactoryStoreModel(GetFactoryStoreModelFromPOSStoreNumber(valueChar));
        }
        public string GetVendorStoreNumberFromPOSStoreNumber(int valueInt)
        {
            return GetVendorStoreNumberFromEpicorStoreFactoryStoreModel(GetFactoryStoreModelFromPOSStoreNumber(valueInt));
        }
        private string GetVendorStoreNumberFromEpicorStoreFactoryStoreModel(EpicorStoreFactoryStoreModel m)
        {
            // Maps a missing model to an empty string so callers of all three overloads need no
            // null check.
            if (m == null) return string.Empty;
            return m.VendorStoreNumber;
        }


        public string GetRSCFromPOSStoreNumber(string valueString)
        {
            return GetRSCFromEpicorStoreFactoryStoreModel(GetFactoryStoreModelFromPOSStoreNumber(valueString));
        }

        public string GetRSCFromPOSStoreNumber(char valueChar)
        {
            return GetRSCFromEpicorStoreFactoryStoreModel(GetFactoryStoreModelFromPOSStoreNumber(valueChar));
        }

        public string GetRSCFromPOSStoreNumber(int valueInt)
        {
            return GetRSCFromEpicorStoreFactoryStoreModel(GetFactoryStoreModelFromPOSStoreNumber(valueInt));
        }

        private string GetRSCFromEpicorStoreFactoryStoreModel(EpicorStoreFactoryStoreModel m)
        {
            // Gives the same empty-string result as the vendor lookups when the POS value matches
            // no store.
            if (m == null)
                return string.Empty;
            return m.RSC;
        }

        public EpicorStoreFactoryStoreModel GetFactoryStoreModelFromPOSStoreNumber(string valueString)
        {
            // The string, char and int overloads all convert their input into a POS value model,
            // so each one ends in the same character comparison.
            var inStoreNumberStoreModel = new EpicorPOSStoreValueModel(valueString);
            var factoryModel = GetFactoryStoreModelFromEpicorPOSStoreValueModel(inStoreNumberStoreModel);
            return factoryModel;
        }

        public EpicorStoreFactoryStoreModel GetFactoryStoreModelFromPOSStoreNumber(char valueChar)
        {
            var inStoreNumberStoreModel = new EpicorPOSStoreValueModel(valueChar);
            var factoryModel = GetFactoryStoreModelFromEpicorPOSStoreValueModel(inStoreNumberStoreModel);
            return factoryModel;
        }

        public EpicorStoreFactoryStoreModel GetFactoryStoreModelFromPOSStoreNumber(int valueInt)
        {
            var inStoreNumberStoreModel = new EpicorPOSStoreValueModel(valueInt);
            var factoryModel = GetFactoryStoreModelFromEpicorPOSStoreValueModel(inStoreNumberStoreModel);
            return factoryModel;
        }

        private EpicorStoreFactoryStoreModel? GetFactoryStoreModelFromEpicorPOSStoreValueModel(EpicorPOSStoreValueModel? storeModel)
        {
            // Input that the value model marks invalid returns null without searching the list.
            if (storeModel == null || !storeModel.IsValid)
                return null;

            // Matching is by exact character, so upper- and lower-case store characters are
            // different keys.
            var found = StoreModels.FirstOrDefault(x => x.POSStoreNumber_char == storeModel.POSStore_char);
            return found;
        }

        /// <summary>
        /// The service holds no open resources between calls, because each refresh opens and
        /// disposes its own connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
