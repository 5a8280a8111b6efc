/*
 * Turns a browser reply into instance records. The byte overload drops an optional header and
 * decodes the rest as ASCII, then the string overload finds the record list and reads each
 * record's key/value fields.
 */
using System.Text;

namespace AlveTro.Common.Helper;

public sealed record SqlBrowserInstance( string InstanceName, int? TcpPort );

public static class SqlBrowserResponseParser
{
    public static IReadOnlyList<SqlBrowserInstance> Parse( byte[] buffer )
    {
        if( buffer == null || buffer.Length == 0 )
            return Array.Empty<SqlBrowserInstance>();

        // A buffer that starts with 0x05 and has at least three bytes skips its first three bytes;
        // any other buffer is decoded whole.
        var offset = buffer[0] == 0x05 && buffer.Length >= 3 ? 3 : 0;
        return Parse( Encoding.ASCII.GetString( buffer, offset, buffer.Length - offset ) );
    }

    public static IReadOnlyList<SqlBrowserInstance> Parse( string response )
    {
        var instances = new List<SqlBrowserInstance>();
        if( string.IsNullOrEmpty( response ) )
            return instances;

        var start = response.IndexOf( "ServerName;", StringComparison.OrdinalIgnoreCase );
        if( start < 0 )
            return instances;

        // Text before the first "ServerName;" (any case) is ignored, and records split on ";;"
        // with empty pieces dropped, e.g. "ServerName;A;InstanceName;X;tcp;1433;;" yields one
        // record.
        foreach( var record in response[start..].Split( ";;", StringSplitOptions.RemoveEmptyEntries ) )
        {
            var fields = record.Split( ';' );
            String? instanceName = null;
            int? tcpPort = null;

            // Fields pair up at even indexes, so a trailing unpaired field is ignored, and a later
            // valid key overwrites an earlier one.
            for( var i = 0; i + 1 < fields.Length; i += 2 )
            {
                var key = fields[i].Trim();
                var value = fields[i + 1].Trim();
                if( key.Equals( "InstanceName", StringComparison.OrdinalIgnoreCase ) )
                    instanceName = value;
                else if( key.Equals( "tcp", StringComparison.OrdinalIgnoreCase )
                      && int.TryParse( value, out var port )
                      && port is > 0 and <= 65535 )
                {
                    tcpPort = port;
                }
            }

            // A record without a non-empty InstanceName is dropped.
            if( !String.IsNullOrEmpty( instanceName ) )
                instances.Add( new SqlBrowserInstance( instanceName, tcpPort ) );
        }

        return instances;
    }
}
