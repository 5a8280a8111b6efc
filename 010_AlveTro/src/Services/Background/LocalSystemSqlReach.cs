using Microsoft.Data.SqlClient;

namespace AlveTro.Services.Background;

/// <summary>
///     Decides whether the <c>LocalSystem</c> identity can reach the AlveTro
///     database under the connection string it has been given.
///
///     <list type="bullet">
///       <item>
///         <description>
///           SQL authentication works anywhere because the credentials are in
///           the string.
///         </description>
///       </item>
///       <item>
///         <description>
///           A trusted connection to a <b>remote</b> server cannot work: a
///           <c>LocalSystem</c> process does not carry the user's credentials
///           over the network.
///         </description>
///       </item>
///       <item>
///         <description>
///           A trusted connection to a server on this machine works.
///         </description>
///       </item>
///       <item>
///         <description>
///           <c>(localdb)</c> is a per-user instance and never crosses accounts.
///         </description>
///       </item>
///     </list>
/// </summary>
public static class LocalSystemSqlReach
{
    private enum Reach { Unknown, SqlAuthentication, LocalWindowsAuth, RemoteWindowsAuth, LocalDb }

    /// <summary>
    /// True when the string asks <c>LocalSystem</c> for something it cannot do: a trusted
    /// connection to a remote server, or a <c>(localdb)</c> instance.
    /// </summary>
    public static bool IsRemoteWindowsAuth(string connectionString)
    {
        // An unparseable string makes the SqlConnectionStringBuilder throw. Both methods then
        // return false, so such a string is neither flagged as unreachable nor accepted as
        // reachable.
        try { return Classify(connectionString) is Reach.RemoteWindowsAuth or Reach.LocalDb; }
        catch { return false; }
    }

    /// <summary>
    /// True when <c>LocalSystem</c> can connect with the string: SQL authentication, or a
    /// trusted connection to a server on this machine.
    /// </summary>
    public static bool CanLocalSystemConnect(string connectionString)
    {
        try { return Classify(connectionString) is Reach.SqlAuthentication or Reach.LocalWindowsAuth; }
        catch { return false; }
    }

    private static Reach Classify(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return Reach.Unknown;
        }

        var builder = new SqlConnectionStringBuilder(connectionString);

        // SQL authentication ships its own credentials and works from any host.
        if (!builder.IntegratedSecurity && !string.IsNullOrEmpty(builder.UserID))
        {
            return Reach.SqlAuthentication;
        }

        // (localdb) exists per user and per user profile — it has no notion of
        // a LocalSystem instance, so there is nothing to connect to.
        var source = (builder.DataSource ?? string.Empty).Trim();
        if (source.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
        {
            return Reach.LocalDb;
        }

        // Strip the instance name and any protocol/port prefix down to the host.
        var cut = source.IndexOfAny(['\\', ',']);
        if (cut >= 0)
        {
            source = source[..cut];
        }

        if (source.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        {
            source = source[4..];
        }

        source = source.Trim();

        // These literals are compared case-sensitively, so "LOCALHOST" falls through to
        // RemoteWindowsAuth. Only the machine name is compared ignoring case.
        if (source.Length == 0 ||
            source == "." ||
            source == "(local)" ||
            source == "localhost" ||
            source == "127.0.0.1" ||
            source == "::1" ||
            source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return Reach.LocalWindowsAuth;
        }

        // An IP address or a fully qualified name for this same machine also ends up here, because
        // only the exact forms above count as local.
        return Reach.RemoteWindowsAuth;
    }
}
