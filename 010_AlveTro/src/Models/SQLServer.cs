/*
 * Stores one SQL Server entry with its credentials and databases, and derives a connection string
 * to that server's master database. The string is marked JsonIgnore, so Newtonsoft serialization
 * stores the parts rather than the string itself.
 */
using AlveTro.Common.Enums;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System.Data.Common;

namespace AlveTro.Models
{
	public class SQLServer
	{
		[JsonIgnore]
		public string ConnectionString
		{
			get
			{
				string result;
				// Windows authentication uses integrated security. SQL Server authentication
				// passes the user name and password, with nulls turned into empty strings. Any
				// other enum value yields an empty string, which callers must treat as "no
				// connection". Both real branches set TrustServerCertificate and always target
				// master, whatever databases are listed.
				switch (this.SQLAuthenticationType)
				{
					case SQLAuthenticationTypeEnum.WindowsAuthentication:
						SqlConnectionStringBuilder builder = new()
						{
							DataSource = this.ServerName,
							InitialCatalog = "master",
							IntegratedSecurity = true,
							TrustServerCertificate = true
						};
						result = builder.ConnectionString;
						break;
					case SQLAuthenticationTypeEnum.SQLServerAuthentication:
						SqlConnectionStringBuilder sqlAuthBuilder = new()
						{
							DataSource = this.ServerName ?? string.Empty,
							InitialCatalog = "master",
							UserID = this.UserName ?? string.Empty,
							Password = this.Password ?? string.Empty,
							TrustServerCertificate = true
						};
						result = sqlAuthBuilder.ConnectionString;
						break;
					default:
						result = string.Empty;
						break;
				}
				return result;
			}
		}

		public bool Default { get; set; }
		public bool IgnoreOnDiscovery { get; set; }
		public string Password { get; set; } = string.Empty;
		public string ServerName { get; set; } = string.Empty;
		public List<SQLServerDatabase> SQLServerDatabases { get; set; } = new();
		public SQLAuthenticationTypeEnum SQLAuthenticationType { get; set; }
		public string UserName { get; set; } = string.Empty;
	}
}
