using Microsoft.Data.SqlClient;
using System.ComponentModel;
using System.Net.Sockets;

namespace AlveTro.Common.Helper;

/// <summary>
/// What a store employee reads when AlveTro cannot reach a POS system.
///
/// Shared by BOTH applications, and that is the whole point of putting it here: a
/// laptop taken home should get the same message on whichever screen it connects from.
/// </summary>
public static class PosConnectionMessages
{
    /// <summary>
    /// The message shown when the POS server does not answer at all. It names the POS by
    /// its own display name.
    /// </summary>
    public static string Unreachable(string posDisplayName, string host, int port, int timeoutSeconds = 3)
    {
        return
            $"AlveTro could not contact the {posDisplayName} server at {host} (port {port}) after {timeoutSeconds} seconds.\r\n" +
            "\r\n" +
            $"The most common reason is that this computer is not connected to the store network — for example, a laptop that has been taken home, or one that is on guest Wi-Fi.\r\n" +
            "\r\n" +
            "What to check:\r\n" +
            "   •  Are you connected to the store's network (or VPN)?\r\n" +
            $"   •  Is the {posDisplayName} server turned on?\r\n" +
            $"   •  Has the server's address changed?  (Tools > Options > {posDisplayName})\r\n" +
            "\r\n" +
            "Your existing data has not been changed. You can keep working with the data from your last import.";
    }

    /// <summary>
    /// The message for a SQL failure, chosen by its error number. The raw message and
    /// number are kept at the end as technical detail for support.
    /// </summary>
    public static string FromSqlException(string posDisplayName, int errorNumber, string rawMessage, string? host = null)
    {
        // Name the host where the caller still knows it.
        var server = string.IsNullOrWhiteSpace(host) ? $"the {posDisplayName} server" : $"the {posDisplayName} server at {host}";

        // The numbers include SQL Server errors and Winsock codes (for example 10060 and 10061);
        // -2 is the client-side command timeout.
        var action = errorNumber switch
        {
            // Refused, timed out, host gone — wherever the database actually lives.
            2 or 17 or 40 or 53 or 10060 or 10061
                => $"AlveTro could not reach {server}.\n\nThe most common reason is that this computer is not connected to the store network. Also check that the server is turned on and that its address has not changed.",

            // The link was there and then wasn't.
            64 or 121 or 258 or 10053 or 10054
                => $"AlveTro reached {server}, but the connection was lost part-way through.\n\nThis usually means the network dropped — for example a Wi-Fi disconnect, or a VPN that timed out.",

            -2
                => $"{posDisplayName} took too long to respond.\n\nThe server is reachable but is not answering quickly enough. This is usually a busy or overloaded server.",

            18456
                => $"AlveTro reached {server}, but the user name or password was refused.\n\nCheck the credentials under Tools > Options.",

            4060
                => $"AlveTro reached {server}, but the database named in the connection was not found.\n\nCheck the database name under Tools > Options.",

            _ => $"AlveTro could not read data from {server}."
        };

        // The raw detail is kept, visibly apart from the reassurance about the operator's
        // own data.
        var detail = string.IsNullOrWhiteSpace(rawMessage)
            ? string.Empty
            : $"\n\nTechnical detail (for support): [{errorNumber}] {rawMessage.Trim()}";

        return $"{action}\n\nYour existing data has not been changed.{detail}";
    }

    /// <summary>
    /// True when a failure means the server was BEYOND AlveTro's reach rather than
    /// wrong or missing. This is what decides between telling the employee "could not
    /// connect" and "your import failed" — a dead link from a laptop taken off the store
    /// network would otherwise read as a broken import file.
    /// </summary>
    public static bool IsConnectivityFailure(Exception ex)
    {
        // Walks the whole chain, because drivers often wrap the real network error one or more
        // levels down.
        for (var e = ex; e != null; e = e.InnerException!)
        {
            if (e is SqlException s && ConnectivityErrorNumbers.Contains(s.Number))
            {
                return true;
            }

            // A socket-level failure can surface with no SQL Server error number at all
            // (the driver wraps it). Both shapes mean "nothing answered at this address".
            if (e is SocketException)
            {
                return true;
            }

            // These Win32 codes are network-level failures, e.g. 64 for a network name that is no
            // longer available.
            if (e is Win32Exception w && (w.NativeErrorCode is 64 or 1231 or 1232))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike the message switch, -2 (timeout) is absent, so a slow but reachable server is not
    /// reported as a connection failure. Login (18456) and database (4060) errors are absent as
    /// well.
    /// </summary>
    private static readonly HashSet<int> ConnectivityErrorNumbers =
    [
        2,      // A specified SQL Server instance was not found

        17,     // SQL Server does not exist or access denied  — usually a dead host

        40,     // Could not open a connection to SQL Server

        53,     // Network path / host not found

        64,     // Specified network name is no longer available

        121,    // The semaphore timeout period has expired

        258,    // The wait operation timed out

        10053,  // An established connection was aborted by the software (Wi-Fi drop, VPN close)

        10054,  // An existing connection was forcibly closed by the remote host

        10060,  // Connection Timeout (No Response)

        10061   // Actively Refused (wrong port or server shut down)
    ];
}
