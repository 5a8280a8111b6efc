/*
 * Reads MySQL connection settings and a few import flags from application settings once, at
 * construction, falling back to the supplied defaults. It composes a connection string from the
 * current property values each time MySqlConnectionString is read, so later setter changes show
 * up. A non-empty optional full connection string replaces the composed one entirely.
 * MySqlConnectionDefaults supplies the fallbacks.
 */
using AlveTro.Common.Enums;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace AlveTro.Common.Services
{
	public class MySqlConnectionDetail:IMySqlConnectionDetail
	{
		// The per-statement command timeout baked into the connection string (seconds).
		// Read from an application setting; defaults to 600 when missing or not positive.
		private readonly int commandTimeoutSeconds;

		/// <summary>
		/// Every setting is read here only, so later changes in the settings store need a new
		/// instance to take effect.
		/// </summary>
		public MySqlConnectionDetail(
			ILogger<MySqlConnectionDetail> logger,
			IGlobalFileConfigService globalFileConfigService,
			IApplicationSettingsService applicationSettingsService,
			MySqlConnectionDefaults defaults)
		{
			Server = applicationSettingsService.GetValue<string>(ApplicationSettingKey.MySql_Server, defaults.Server);
			Uid = applicationSettingsService.GetValue<string>(ApplicationSettingKey.MySql_Uid, defaults.Uid);
			Pwd = applicationSettingsService.GetValue<string>(ApplicationSettingKey.MySql_Pwd, defaults.Pwd);
			// If the default port is blank, the fallback becomes "3306". For example, with
			// defaults.Port "" and no stored setting, Port is "3306".
			Port = applicationSettingsService.GetValue<string>(ApplicationSettingKey.MySql_Port, string.IsNullOrWhiteSpace(defaults.Port) ? "3306" : defaults.Port);
			Database = applicationSettingsService.GetValue<string>(ApplicationSettingKey.MySql_Database, defaults.Database);
			UseMySqlCompass = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.UseMySqlCompass, false);
			ImportEpicorDataUsingMySqlImportManager = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.ImportEpicorDataUsingMySqlImportManager, false);
			MySqlConnectionStringOptional = applicationSettingsService.GetValue<string>(ApplicationSettingKey.MySqlConnectionStringOptional, string.Empty);
			PrimeVendorPipe = applicationSettingsService.GetValue<string>(ApplicationSettingKey.MySql_PrimeVendorPipe, string.Empty);
			UseAverageCost = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.UseAverageCost, false);
			commandTimeoutSeconds = applicationSettingsService.GetValue<int>(ApplicationSettingKey.ProcessINUpdates_CommandTimeout, 600);
			if (commandTimeoutSeconds <= 0)
			{
				commandTimeoutSeconds = 600;
			}
		}

		/// <summary>
		/// Builds one "Name: value" entry per line, joined with \n.
		/// </summary>
		public override string ToString()
		{
			var sb = new List<string>
				{
					$"{nameof(Server)}: " + Server,
					"UserId: " + Uid,
					"Password: " + Pwd,
					$"{nameof(Port)}: " + Port,
					$"{nameof(Database)}: " + Database,
					$"{nameof(UseMySqlCompass)}: " + UseMySqlCompass,
					"ImportUsingMySqlImportManager: " + ImportEpicorDataUsingMySqlImportManager,
					$"{nameof(MySqlConnectionString)}: " + MySqlConnectionString,
					$"{nameof(MySqlConnectionStringOptional)}: " + MySqlConnectionStringOptional,
				};

			return string.Join("\n", sb);
		}

		
		public string Database { get; set; } = null!;
		/// <summary>
		/// Computed on every read rather than cached.
		/// </summary>
		public string MySqlConnectionString
		{
			get
			{
				// The override is returned verbatim, so the command timeout, Connect Timeout and
				// Convert Zero Datetime options below are not added to it.
				if (!string.IsNullOrEmpty(MySqlConnectionStringOptional))
				{
					return MySqlConnectionStringOptional;
				}
				// With Server "db1", Port "3306" and the default timeout, this gives
				// "Server=db1;Port=3306;…;Convert Zero Datetime=true;Connect Timeout=10;Default
				// Command Timeout=600".
				return $"{Kv("Server", Server)};{Kv("Port", Port)};{Kv("Database", Database)};{Kv("Uid", Uid)};{Kv("Pwd", Pwd)};Convert Zero Datetime=true;Connect Timeout=10;Default Command Timeout={commandTimeoutSeconds}";
			}
		}
		// Quotes a value holding characters the connection string syntax treats specially.
		private static string Kv(string key, string? value)
		{
			var sb = new System.Text.StringBuilder();
			// A null value becomes empty, so the key is still written.
			System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(sb, key, value ?? string.Empty);
			return sb.ToString();
		}
		public string Port { get; set; }
		public string Pwd { get; set; }
		public string Server { get; set; }
		/// <summary>
		/// Private: it is set only from settings in the constructor and is read by
		/// MySqlConnectionString and ToString.
		/// </summary>
		private string MySqlConnectionStringOptional { get; set; }
		public string Uid { get; set; }
		public bool UseMySqlCompass { get; set; }
		public bool ImportEpicorDataUsingMySqlImportManager { get; set; }
		public string PrimeVendorPipe { get; set; }
		public bool UseAverageCost { get; set; }
	}

	/// <summary>
	/// Fallback values for the constructor. Port starts at "3306"; the other values start empty.
	/// </summary>
	public sealed class MySqlConnectionDefaults
	{
		public string Server { get; init; } = "";
		public string Uid    { get; init; } = "";
		public string Pwd    { get; init; } = "";
		public string Port   { get; init; } = "3306";
		public string Database { get; init; } = "";
	}
}
