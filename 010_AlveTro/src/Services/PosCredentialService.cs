/*
 * Collects the connection details of the store's active point-of-sale system and of the active
 * AlveTro database, and backs them up to the cloud through the API client, keyed by store number
 * and vendor id. ReportActivePosConnectionAsync reads the POS type from settings and builds a
 * matching descriptor from application settings, the global file config or a parsed SQL Server
 * connection string. Every path ends in ReportConnectionAsync, which sends the request. ListAsync
 * and GetSecretAsync serve the restore side, listing the store's stored entries and fetching one
 * entry's secret. Failures are logged and swallowed, except in GetSecretAsync, so backup problems
 * don't interrupt the local flow.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;
using Newtonsoft.Json;
using AlveTro.ViewModels;

namespace AlveTro.Services
{
	/// <summary>
	/// Reads the currently configured POS connection from the application settings and the
	/// global file config, builds a <see cref="PosCredentialDescriptor"/> for it, and submits
	/// it through <see cref="IApiClientService"/>. Also lists the stored credentials of the
	/// store and fetches their secrets.
	/// </summary>
	public class PosCredentialService : IPosCredentialService
	{
		private readonly ILogger<PosCredentialService> _logger;
		private readonly IApiClientService _apiClient;
		private readonly IApplicationSettingsService _settings;
		private readonly IGlobalFileConfigService _globalFileConfig;
		private readonly IDatabaseConnectionService _dbConnectionService;
		/// <summary>
		/// Supplies the fallback server, port, database and login for Epicor MySQL settings that
		/// are not set.
		/// </summary>
		private readonly MySqlConnectionDefaults _mysqlDefaults;

		public PosCredentialService(
			ILogger<PosCredentialService> logger,
			IApiClientService apiClient,
			IApplicationSettingsService settings,
			IGlobalFileConfigService globalFileConfig,
			IDatabaseConnectionService dbConnectionService,
			MySqlConnectionDefaults mysqlDefaults)
		{
			_logger = logger;
			_apiClient = apiClient;
			_settings = settings;
			_globalFileConfig = globalFileConfig;
			_dbConnectionService = dbConnectionService;
			_mysqlDefaults = mysqlDefaults;
		}

		public async System.Threading.Tasks.Task ReportConnectionAsync(PosCredentialDescriptor descriptor)
		{
			// A null descriptor is ignored silently, with no log entry.
			if (descriptor == null)
			{
				return;
			}

			try
			{
				var storeNumber = _settings.StoreNumber;
				var vendorId = _settings.LorraBexVendor.VendorId;

				// The store number keys the cloud record, so without one nothing is sent and only
				// an information entry is logged.
				if (string.IsNullOrWhiteSpace(storeNumber))
				{
					_logger.LogInformation("ReportConnectionAsync: no StoreNumber — skipping {PosSystemType} submit", descriptor.PosSystemType);
					return;
				}

				var request = new PosCredentialRequest
				{
					StoreNumber    = storeNumber,
					VendorId       = vendorId,
					PosSystemType  = descriptor.PosSystemType,
					ServerName     = descriptor.ServerName,
					DatabaseName   = descriptor.DatabaseName,
					Username       = descriptor.Username,
					AuthMode       = descriptor.AuthMode,
					Password       = descriptor.Password,
					PCName         = Environment.MachineName,
					ExtrasJson     = descriptor.ExtrasJson,
					ConnectionKind = descriptor.ConnectionKind
				};

				var response = await _apiClient.SavePosCredentialAsync(request);
				// A null response is not treated as an error; it just skips the success log.
				if (response != null)
				{
					_logger.LogInformation(
						"Reported {PosSystemType} connection to cloud (Id={Id}, Created={Created})",
						descriptor.PosSystemType, response.Id, response.Created);
				}
			}
			catch (Exception ex)
			{
				// Swallow — never let cloud backup block the local flow.
				_logger.LogWarning(ex, "ReportConnectionAsync: failed for {PosSystemType}", descriptor.PosSystemType);
			}
		}

		public async System.Threading.Tasks.Task ReportActivePosConnectionAsync()
		{
			try
			{
				// POS types with no case here report nothing.
				switch (_settings.PointOfSaleSystemType)
				{
					case PointOfSaleSystemTypeEnum.Epicor:
						// The Epicor MySQL flag chooses between the MySQL and FTP descriptors;
						// each unset MySQL value falls back to the defaults, and the port falls
						// back to 3306 when the default port is blank too.
						if (_settings.GetValue<bool>(ApplicationSettingKey.Epicor_MY_SQL_DBConnection, false))
						{
							await ReportConnectionAsync(PosCredentialDescriptor.ForEpicorMySql(
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_MY_SQL_DBServer, _mysqlDefaults.Server),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_MY_SQL_DBPort, string.IsNullOrWhiteSpace(_mysqlDefaults.Port) ? "3306" : _mysqlDefaults.Port),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_MY_SQL_DBDatabase, _mysqlDefaults.Database),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_MY_SQL_DBUser, _mysqlDefaults.Uid),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_MY_SQL_DBPassword, _mysqlDefaults.Pwd),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_ProcMode, "Auto")));
						}
						else
						{
							await ReportConnectionAsync(PosCredentialDescriptor.ForEpicorFtp(
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_FTP_IP_Address, string.Empty),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_FTP_Username, string.Empty),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_FTP_Password, string.Empty),
								_settings.GetValue<string>(ApplicationSettingKey.Epicor_FTP_RemoteDirectory, string.Empty),
								true));
						}
						break;

					case PointOfSaleSystemTypeEnum.BisTrackRetail:
						// Not awaited: the helper parses the string synchronously and starts the
						// report itself.
						ReportSqlServerConnString(
							"BisTrack",
							_settings.GetValue<string>(ApplicationSettingKey.BisTrack_DBConnection, string.Empty));
						break;

					case PointOfSaleSystemTypeEnum.Spruce:
					case PointOfSaleSystemTypeEnum.SpruceEdge:
					case PointOfSaleSystemTypeEnum.SpruceGateway:
					case PointOfSaleSystemTypeEnum.IxvaTec:
						// The enum name is sent as the type, so all four Spruce and IxvaTec
						// variants are stored under their own names.
						var posSystemType = _settings.PointOfSaleSystemType.ToString();
						await ReportSpruceIxvaTecConnectionsAsync(posSystemType);
						break;

					case PointOfSaleSystemTypeEnum.NCRCounterpoint:
						ReportSqlServerConnString(
							"NCRCounterpoint",
							_settings.GetValue<string>(ApplicationSettingKey.NCRCounterpoint_Connection, string.Empty));
						break;

					case PointOfSaleSystemTypeEnum.Propello:
						// Propello is reported only when both the server URL and the store id are
						// set; the database username may be empty.
						var propelloServer = _settings.GetValue<string>(ApplicationSettingKey.PROPELO_SERVER_URL, string.Empty);
						var propelloStoreId = _settings.GetValue<string>(ApplicationSettingKey.PROPELO_STORE_ID, string.Empty);
						if (!string.IsNullOrWhiteSpace(propelloServer) && !string.IsNullOrWhiteSpace(propelloStoreId))
						{
							await ReportConnectionAsync(PosCredentialDescriptor.ForPropello(
								propelloServer,
								propelloStoreId,
								_settings.GetValue<string>(ApplicationSettingKey.PROPELO_DATABASE_USERNAME, string.Empty)));
						}
						break;
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "ReportActivePosConnectionAsync: failed");
			}
		}

		public async System.Threading.Tasks.Task ReportAlveTroDatabaseConnectionAsync()
		{
			try
			{
				// Only the active AlveTro connection is reported; with none active, nothing
				// is sent.
				var connectionString = await _dbConnectionService.GetActiveMM3ConnectionStringAsync();
				if (string.IsNullOrWhiteSpace(connectionString))
				{
					_logger.LogInformation("ReportAlveTroDatabaseConnectionAsync: no active MM database connection — skipping");
					return;
				}

				// A malformed connection string throws here and is caught below, so nothing is
				// reported.
				var builder = new SqlConnectionStringBuilder(connectionString);

				await ReportConnectionAsync(PosCredentialDescriptor.ForAlveTroDatabase(
					builder.DataSource,
					builder.InitialCatalog,
					builder.UserID,
					builder.Password,
					builder.IntegratedSecurity));
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "ReportAlveTroDatabaseConnectionAsync: failed");
			}
		}

		/// <summary>
		/// Parse errors from the builder propagate to the caller's catch. The report task is
		/// discarded, and any failure during sending is logged inside ReportConnectionAsync rather
		/// than here.
		/// </summary>
		private void ReportSqlServerConnString(string posSystemType, string connectionString)
		{
			if (string.IsNullOrWhiteSpace(connectionString))
			{
				return;
			}

			var builder = new SqlConnectionStringBuilder(connectionString);
			// Fire-and-forget — caller doesn't need to await.
			_ = ReportConnectionAsync(PosCredentialDescriptor.ForSqlServerPos(
				posSystemType,
				builder.DataSource,
				builder.InitialCatalog,
				builder.UserID,
				builder.IntegratedSecurity,
				builder.Password));
		}

		/// <summary>
		/// Reads the numbered keys CLOUDCONNECTION-1, CLOUDCONNECTION-2 and so on, stopping at the
		/// first empty value; with entries 1, 2 and 4, only 1 and 2 are reported. The index is
		/// passed along so each entry keeps its slot number.
		/// </summary>
		private async System.Threading.Tasks.Task ReportSpruceIxvaTecConnectionsAsync(string posSystemType)
		{
			int index = 1;
			while (true)
			{
				var connectionJson = await _globalFileConfig.GetValueAsync<string>("SETTINGS", "SPRUCEIXVATEC", $"CLOUDCONNECTION-{index}", string.Empty);
				if (string.IsNullOrEmpty(connectionJson))
				{
					break;
				}

				// Malformed JSON throws out of the loop, so the remaining entries are skipped and
				// the caller logs the failure.
				var conn = JsonConvert.DeserializeObject<SpruceIxvatecConnectionPOCO>(connectionJson);
				// A null result skips this entry, but the index still advances.
				if (conn != null)
				{
					await ReportConnectionAsync(PosCredentialDescriptor.ForSpruceIxvaTec(
						posSystemType,
						conn.IPAddress,
						conn.Domain,
						conn.UseIPAddress,
						conn.DatabaseName,
						conn.Username,
						conn.Password,
						index));
				}
				index++;
			}
		}

		/// <summary>
		/// Returns an empty list, never null, when there is no store number, when the API returns
		/// null, or when the call fails.
		/// </summary>
		public async System.Threading.Tasks.Task<List<PosCredentialSummaryDto>> ListAsync(params string[] posSystemTypeFilter)
		{
			try
			{
				var storeNumber = _settings.StoreNumber;
				var vendorId = _settings.LorraBexVendor.VendorId;

				if (string.IsNullOrWhiteSpace(storeNumber))
				{
					return new List<PosCredentialSummaryDto>();
				}

				var all = await _apiClient.ListPosCredentialsAsync(storeNumber, vendorId);
				if (all == null)
				{
					return new List<PosCredentialSummaryDto>();
				}

				// With no filter, every entry is returned, including AlveTro database entries; the
				// restore coordinator relies on this.
				if (posSystemTypeFilter != null && posSystemTypeFilter.Length > 0)
				{
					var wanted = new HashSet<string>(posSystemTypeFilter, StringComparer.OrdinalIgnoreCase);
					// Matching ignores case, so a filter of "spruce" keeps entries typed "Spruce";
					// entries with a null type are dropped.
					return all.Where(c => c.PosSystemType != null && wanted.Contains(c.PosSystemType)).ToList();
				}

				return all;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "ListAsync: failed to list POS credentials");
				return new List<PosCredentialSummaryDto>();
			}
		}

		/// <summary>
		/// Calls the API directly with no try/catch, so failures reach the caller;
		/// PickAndFetchAsync catches them and shows an error message.
		/// </summary>
		public System.Threading.Tasks.Task<PosCredentialSecretDto?> GetSecretAsync(int id)
		{
			return _apiClient.GetPosCredentialSecretAsync(id);
		}
	}
}
