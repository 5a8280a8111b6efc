/*
 * Reduces a connection string or data source to host, port, named-instance and locality flags.
 * Parse extracts DataSource with SqlConnectionStringBuilder and hands it to ParseDataSource, and
 * either step yields null when no host can be produced.
 */
using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Helper;

public readonly record struct SqlServerEndpoint(
    string Host,
    int Port,
    bool IsNamedInstance,
    bool IsLocal );

public static class SqlServerEndpointParser
{
    public const int DefaultSqlPort = 1433;

    private static readonly string[] LocalAliases =
    {
        ".",
        "(local)",
        "localhost",
        "127.0.0.1",
        "::1",
        "(localdb)"
    };

    public static SqlServerEndpoint? Parse( string? connectionString )
    {
        if( string.IsNullOrWhiteSpace( connectionString ) )
            return null;

        string dataSource;
        try
        {
            dataSource = new SqlConnectionStringBuilder( connectionString ).DataSource;
        }
        catch
        {
            return null;
        }
        return ParseDataSource( dataSource );
    }

    public static SqlServerEndpoint? ParseDataSource( string? dataSource )
    {
        if( string.IsNullOrWhiteSpace( dataSource ) )
            return null;

        var raw = dataSource.Trim();
        // Named-pipe and shared-memory prefixes and UNC paths return the raw text as host with
        // port 1433, marked local and not named.
        if( raw.StartsWith( "np:", StringComparison.OrdinalIgnoreCase )
            || raw.StartsWith( "lpc:", StringComparison.OrdinalIgnoreCase )
            || raw.StartsWith( @"\\", StringComparison.Ordinal ) )
        {
            return new SqlServerEndpoint( raw, DefaultSqlPort, IsNamedInstance: false, IsLocal: true );
        }

        if( raw.StartsWith( "tcp:", StringComparison.OrdinalIgnoreCase ) )
            raw = raw[4..].Trim();

        var port = DefaultSqlPort;
        var hasExplicitPort = false;
        // The port is split off only at the last comma when the tail is an integer in 1..65535, so
        // "srv,abc" keeps host "srv,abc" with port 1433.
        var commaIndex = raw.LastIndexOf( ',' );
        if( commaIndex >= 0
            && int.TryParse( raw[(commaIndex + 1)..].Trim(), out var parsedPort )
            && parsedPort is > 0 and <= 65535 )
        {
            port = parsedPort;
            hasExplicitPort = true;
            raw = raw[..commaIndex].Trim();
        }

        var isNamedInstance = false;
        var instanceIndex = raw.IndexOf( '\\' );
        if( instanceIndex >= 0 )
        {
            // An explicit port marks the instance as not named, so "srv\SQLEXPRESS,1500" is not
            // named while "srv\SQLEXPRESS" is named with port 1433.
            isNamedInstance = !hasExplicitPort;
            raw = raw[..instanceIndex].Trim();
        }

        if( raw.Length == 0 )
            return null;

        // Local means a listed alias, any "(localdb)" prefix or this machine's name, all compared
        // ignoring case.
        var isLocal = Array.Exists( LocalAliases, alias => alias.Equals( raw, StringComparison.OrdinalIgnoreCase ) )
                      || raw.StartsWith( "(localdb)", StringComparison.OrdinalIgnoreCase )
                      || string.Equals( raw, Environment.MachineName, StringComparison.OrdinalIgnoreCase );

        return new SqlServerEndpoint( raw, port, isNamedInstance, isLocal );
    }
}
