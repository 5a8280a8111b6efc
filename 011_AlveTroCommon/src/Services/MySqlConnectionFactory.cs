using AlveTro.Common.Enums;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Threading;
using AppMySqlConnector = MySqlConnector.MySqlConnection;
using AppOracleMySqlConnection = global::MySql.Data.MySqlClient.MySqlConnection;

namespace AlveTro.Common.Services
{
	/// <summary>
	/// Central MySQL ADO.NET connection factory. Selects between Oracle's MySql.Data.MySqlClient
	/// and MySqlConnector based on the <c>UseMySqlConnector</c> application setting.
	/// </summary>
	public class MySqlConnectionFactory: IMySqlConnectionFactory
	{
		/// <summary>
		/// The driver choice is read from settings on each access, never cached.
		/// </summary>
		private IApplicationSettingsService Settings => settings;
		/// <summary>True when the active <c>UseMySqlConnector</c> setting is true (the default).</summary>
		public bool UseConnector => Settings.GetValue<bool>(ApplicationSettingKey.UseMySqlConnector, true);

		public DbConnection CreateConnection(string connectionString)
		{

			bool useConnector = UseConnector;
			// Interlocked makes the driver log line appear once even when connections are opened
			// concurrently.
			if (Interlocked.Exchange(ref _logged, 1) == 0)
			{
				logger.LogInformation("MySQL driver in use: {Provider} (UseMySqlConnector={Toggle})",
					DescribeProvider(useConnector), useConnector);
			}
			// The log reports the value read above, which is the same value used to build this
			// connection.
			return Create(useConnector, connectionString);
		}

		/// <summary>Friendly name + version of the active driver.</summary>
		public string ActiveProviderName => DescribeProvider(UseConnector);

		/// <summary>
		/// The toggle is resolved at connection-open time (see <see cref="CreateConnection"/>)
		/// rather than captured at construction time.
		/// </summary>
		public MySqlConnectionFactory(IApplicationSettingsService settings, ILogger<MySqlConnectionFactory> logger)
		{
			this.settings = settings;
			this.logger = logger;
		}

		private readonly IApplicationSettingsService settings;
		private readonly ILogger<MySqlConnectionFactory> logger;
		// One-shot logging marker: log the active driver the first time a connection is opened.
		private int _logged;

		/// <summary>
		/// Creates a connection for the given driver choice without consulting app settings.
		/// </summary>
		public static DbConnection Create(bool useConnector, string connectionString)
		{
			// Both drivers return a DbConnection, so callers must not depend on either concrete
			// type.
			return useConnector
				? new AppMySqlConnector(connectionString)
				: new AppOracleMySqlConnection(connectionString);
		}

		public static string DescribeProvider(bool useConnector)
		{
			return useConnector
				? $"MySqlConnector {typeof(AppMySqlConnector).Assembly.GetName().Version}"
				: $"MySql.Data {typeof(AppOracleMySqlConnection).Assembly.GetName().Version}";
		}
	}
}
