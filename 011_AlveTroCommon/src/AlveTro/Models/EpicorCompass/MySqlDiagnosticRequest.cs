namespace AlveTro.Models.EpicorCompass
{
	public class MySqlDiagnosticRequest
	{
		public string? Server { get; set; }
		/// <summary>
		/// Port 3306 is the standard MySQL port.
		/// </summary>
		public int Port { get; set; } = 3306;
		public string? Database { get; set; }
		public string? Uid { get; set; }
		public string? Pwd { get; set; }

		/// <summary>
		/// A full connection string; empty by default.
		/// </summary>
		public string ConnectionString { get; set; } = string.Empty;

		/// <summary>
		/// The store this machine is; left null when no store context is available.
		/// </summary>
		public string? StoreNumber { get; set; }

		/// <summary>Workstation name.</summary>
		public string? MachineName { get; set; }

		/// <summary>AlveTro version.</summary>
		public string? AppVersion { get; set; }
	}
}
