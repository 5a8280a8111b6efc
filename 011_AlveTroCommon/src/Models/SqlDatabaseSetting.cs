/*
 * Holds connection settings for one database, identified by name through IIdentifiable<string>. It
 * is serialized to JSON under the attribute names, with the mode written as its enum name.
 * GetConnectionString prefers a stored string, while GetMasterConnectionString always builds one
 * for master.
 */
using System.Text.Json.Serialization;

namespace AlveTro.Common.Models;

public class SqlDatabaseSetting : IIdentifiable<string>
{
    /// <summary>
    /// Written to JSON as "DatabaseName" and used as InitialCatalog when GetConnectionString builds
    /// a string.
    /// </summary>
    [JsonPropertyName("DatabaseName")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("Active")]
    public bool Active { get; set; }

    [JsonPropertyName("UserName")]
    public string Username { get; set; }

    [JsonPropertyName("Password")]
    public string Password { get; set; }

    [JsonPropertyName("LastConnected")]
    public DateTime? LastConnected { get; set; }

    [JsonPropertyName("AuthenticationMode")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AlveTro.Common.Enums.SqlAuthenticationMode AuthenticationMode { get; set; }

    [JsonPropertyName("ConnectionString")]
    public string ConnectionString { get; set; }

    /// <summary>
    /// Returns the stored connection string, or builds one for the given server.
    /// </summary>
    public string GetConnectionString(string serverName)
    {
        // A non-empty stored string wins outright, so serverName and the credential fields are
        // ignored in that case.
        if (!string.IsNullOrEmpty(ConnectionString))
            return ConnectionString;

        var builder = new SqlConnectionStringBuilder()
        {
            DataSource = serverName,
            InitialCatalog = Id,
            TrustServerCertificate = true
        };

        // Both credentials being empty also selects integrated security; if only one is empty, the
        // SQL login path still runs with the blank field.
        if (AuthenticationMode == Common.Enums.SqlAuthenticationMode.WindowsAuthentication ||
            (string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(Password)))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = Username;
            builder.Password = Password;
        }

        return builder.ConnectionString;
    }

    public string GetMasterConnectionString(string serverName)
    {
        var builder = new SqlConnectionStringBuilder()
        {
            DataSource = serverName,
            InitialCatalog = "master",
            TrustServerCertificate = true
        };

        if (AuthenticationMode == Common.Enums.SqlAuthenticationMode.WindowsAuthentication)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            // Unlike GetConnectionString, SQL mode here throws when either credential is empty
            // instead of falling back to integrated security.
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            {
                throw new InvalidOperationException("Credentials missing for SQL authentication");
            }

            builder.UserID = Username;
            builder.Password = Password;
        }

        return builder.ConnectionString;
    }



}
