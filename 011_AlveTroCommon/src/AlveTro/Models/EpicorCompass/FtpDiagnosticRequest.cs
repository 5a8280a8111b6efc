namespace AlveTro.Models.EpicorCompass
{
	public class FtpDiagnosticRequest
	{
		public string? Server { get; set; }
		/// <summary>
		/// Port 21 is the standard FTP control port.
		/// </summary>
		public int Port { get; set; } = 21;
		public string? Username { get; set; }
		public string? Password { get; set; }
		/// <summary>
		/// The request defaults to secure FTP unless a caller turns it off.
		/// </summary>
		public bool UseSecureFtp { get; set; } = true;
		public string? ServerType { get; set; }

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
