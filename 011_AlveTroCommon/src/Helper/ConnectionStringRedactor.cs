using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Helper;

/// <summary>
/// Strips the password out of a SQL connection string before it is logged.
/// Null, empty or whitespace input yields String.Empty.
/// </summary>
public static class ConnectionStringRedactor
{
    public const string Placeholder = "***";

    public static string Redact(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return string.Empty;
        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            // An empty password is left alone, so the output doesn't suggest that one was set.
            if (!string.IsNullOrEmpty(builder.Password))
                builder.Password = Placeholder;
            // The builder re-emits the string in its own form, so keywords and order may differ
            // from the input.
            return builder.ConnectionString;
        }
        catch
        {
            // Unparseable connection strings are themselves suspect — never risk echoing one
            // verbatim into a log line.
            return "[unparseable connection string]";
        }
    }
}
