/*
 * Converts between a SQL Server connection string and separate editable fields, using
 * SqlConnectionStringBuilder in both directions. Credentials are carried only when integrated
 * security is off.
 */
using Microsoft.Data.SqlClient;

namespace AlveTro.ViewModels.Presenters.SqlConfiguration.Models;

public class SqlConnectionSettings
{
    public static SqlConnectionSettings FromConnectionString(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        
        return new SqlConnectionSettings
        {
            ServerName = builder.DataSource,
            DatabaseName = builder.InitialCatalog,
            UseIntegratedSecurity = builder.IntegratedSecurity,
            TrustServerCertificate = builder.TrustServerCertificate,
            Username = builder.IntegratedSecurity ? null : builder.UserID,
            Password = builder.IntegratedSecurity ? null : builder.Password
        };
    }

    public string ServerName { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public bool UseIntegratedSecurity { get; set; }
    /// <summary>
    /// New settings default to trusting the server certificate, while parsed settings take the
    /// string's value.
    /// </summary>
    public bool TrustServerCertificate { get; set; } = true;
    public string? Username { get; set; }
    public string? Password { get; set; }

    public string AsConnectionString()
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = ServerName,
            InitialCatalog = DatabaseName,
            IntegratedSecurity = UseIntegratedSecurity,
            TrustServerCertificate = TrustServerCertificate
        };

        // With integrated security on, no credentials are written. Otherwise, a null username or
        // password becomes an empty string.
        if (!UseIntegratedSecurity)
        {
            builder.UserID = Username ?? string.Empty;
            builder.Password = Password ?? string.Empty;
        }

        return builder.ConnectionString;
    }
}
