/*
 * Describes one database on a SQL Server and builds a connection string for it from the stored
 * authentication type. That string is recomputed on every read and left out of JSON serialization.
 */
using AlveTro.Common.Enums;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System.Data.Common;

namespace AlveTro.Models
{
	public class SQLServerDatabase
	{
		[JsonIgnore]
		public string ConnectionString
		{
			get
			{
				string result;
				// Same scheme as the server-level string, except that InitialCatalog is
				// DatabaseName, not master. No null coalescing is applied to ServerName, UserName
				// or Password here. An unrecognized authentication type returns an empty string.
				switch (this.SQLAuthenticationType)
				{
					case SQLAuthenticationTypeEnum.WindowsAuthentication:
						SqlConnectionStringBuilder builder1 = new()
						{
							DataSource = this.ServerName,
							InitialCatalog = DatabaseName,
							IntegratedSecurity = true,
							TrustServerCertificate = true
						};
						result = builder1.ConnectionString;
						break;
					case SQLAuthenticationTypeEnum.SQLServerAuthentication:
						SqlConnectionStringBuilder builder2 = new()
						{
							DataSource = this.ServerName,
							InitialCatalog = DatabaseName,
							UserID = UserName,
							Password = Password,
							TrustServerCertificate = true
						};
						result = builder2.ConnectionString;
						break;
					default:
						result = string.Empty;
						break;
				}
				return result;
			}
		}

		public string DatabaseName { get; set; } = string.Empty;
		public bool Default { get; set; }
		public bool IgnoreOnDiscovery { get; set; }
		public bool isAlveTro { get; set; }
		public string Password { get; set; } = string.Empty;
		public string ServerName { get; set; } = string.Empty;
		public SQLAuthenticationTypeEnum SQLAuthenticationType { get; set; }
		public string UserName { get; set; } = string.Empty;
	}
}
