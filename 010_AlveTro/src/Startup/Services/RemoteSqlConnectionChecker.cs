/*
 * Diagnoses whether this computer can reach the SQL Server instance described by a pasted
 * connection share, and writes one row per step into a ConnectionDiagnosticReport. CheckAsync
 * resolves the host first and stops if it finds no address. Otherwise it runs the Browser query,
 * the TCP port probe and a real sign-in, in that order, and each later step uses what the earlier
 * ones learned. The Browser step supplies the TCP port to probe and whether the Browser answered,
 * which RemoteServerNamePlanner.Choose uses to pick the server name the sign-in dials. Only the
 * sign-in result sets CanConnect.
 */
namespace AlveTro.Startup.Services;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Models.EpicorCompass;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

/// <summary>
/// Walks through the steps that a copied connection block depends on, and
/// records what each one found. Once the host has been found, a failing step
/// does not stop the later steps from running - the report shows everything
/// that is wrong in one pass instead of making the user re-copy the block once
/// per problem.
///
/// The Browser check only warns when the host does not answer; the sign-in
/// step then gets the last word.
/// </summary>
public sealed class RemoteSqlConnectionChecker : IRemoteSqlConnectionChecker
{
    /// <summary>
    /// Bounds the DNS lookup so that a resolver which never answers cannot hold up the check; when
    /// the lookup times out, the host is found through the addresses stored in the share instead.
    /// </summary>
    private static readonly TimeSpan NameLookupTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// How long to wait for a UDP reply from SQL Server Browser before the host is treated as not
    /// answering, which gives a Warning rather than a Fail.
    /// </summary>
    private static readonly TimeSpan BrowserTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// UDP port that SQL Server Browser listens on; the warning text also quotes it.
    /// </summary>
    private const int BrowserPort = 1434;

    /// <summary>
    /// Passed in milliseconds to the reachability probe and divided by 1000 for the failure
    /// message, so 3000 reads as "3 seconds".
    /// </summary>
    private const int PortTimeoutMs = 3000;

    /// <summary>
    /// Applied as the sign-in connection's ConnectTimeout, in seconds.
    /// </summary>
    private const int SqlConnectTimeoutSeconds = 10;

    private const string FixOnHost = "On the host computer, open SQL Server Tools > Tools > Check Connection Settings and click Fix Problems.";

    private readonly INetworkReachabilityService reachability;

    private readonly ILogger<RemoteSqlConnectionChecker> logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteSqlConnectionChecker"/> class.
    /// </summary>
    /// <param name="reachability">Reachability service used to time-box the port checks.</param>
    /// <param name="logger">Logger.</param>
    public RemoteSqlConnectionChecker(
        INetworkReachabilityService reachability,
        ILogger<RemoteSqlConnectionChecker> logger)
    {
        this.reachability = reachability;
        this.logger = logger;
    }

    /// <inheritdoc/>
    public async Task<RemoteConnectionCheckResult> CheckAsync(
        SqlConnectionShare share,
        string databaseName,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null share before any report is built.
        ArgumentNullException.ThrowIfNull(share);

        // AppVersion stays null when the entry assembly or its version cannot be read.
        var report = new ConnectionDiagnosticReport
        {
            SubjectNoun = "connection to the host",
            ReportHeading = "Connection to Host Diagnostics",
            ServerHost = share.DisplayServerName,
            Database = databaseName,
            MachineName = Environment.MachineName,
            AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
        };

        // Everything below connects somewhere. Without an address there is
        // nowhere to point it, so the report ends here with only the name
        // lookup on it rather than a string of "skipped" rows.
        var host = await this.FindHostAsync(share, report, cancellationToken);
        if (host == null)
        {
            return new RemoteConnectionCheckResult { Report = report };
        }

        // For a named instance, the port comes from the Browser reply when the reply lists one,
        // and from the share otherwise. For a default instance it is always share.Port, which may
        // be null.
        var (browserAnswered, tcpPort) = await this.CheckBrowserAsync(share, host, report, cancellationToken);
        // The port probe runs even after a Browser Fail or Warning, so one pass lists every
        // problem.
        await this.CheckPortAsync(share, host, tcpPort, report, cancellationToken);

        // The sign-in dials exactly this choice, so browserAnswered affects which server name gets
        // tested and returned.
        var choice = RemoteServerNamePlanner.Choose(share, host, browserAnswered);
        // True only if the sign-in succeeds and the login is db_owner in the database.
        var canConnect = await this.CheckSignInAsync(share, choice, databaseName, report, cancellationToken);

        return new RemoteConnectionCheckResult
        {
            Report = report,
            ServerChoice = choice,
            CanConnect = canConnect,
        };
    }

    /// <summary>
    /// Returns the host name when DNS resolves it, the first non-blank stored address when DNS does
    /// not, or null when neither exists. Each outcome other than cancellation adds exactly one
    /// "Find the host" row.
    /// </summary>
    private async Task<string?> FindHostAsync(
        SqlConnectionShare share,
        ConnectionDiagnosticReport report,
        CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        try
        {
            // Both the timeout and the cancellation token bound the lookup. A timed-out or empty
            // result falls through to the stored addresses below.
            var (lookedUp, addresses) = await TaskTimeoutHelper.WaitOrTimeoutAsync(
                Dns.GetHostAddressesAsync(share.HostMachine, cancellationToken),
                NameLookupTimeout,
                cancellationToken);
            // An empty address array counts as a failure even though the lookup finished.
            if (lookedUp && addresses is { Length: > 0 })
            {
                // Lists only IPv4 addresses. If there are none, DefaultIfEmpty substitutes the
                // first address of any family, so a host that resolves only to IPv6 shows that
                // single address.
                var list = string.Join(", ", addresses
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString()).DefaultIfEmpty(addresses[0].ToString()));

                report.Add("Find the host", DiagnosticStatus.Pass,
                    $"{share.HostMachine} is at {list}.",
                    durationMs: (int)timer.ElapsedMilliseconds);
                // Returns the name rather than a resolved address, so the later steps and the
                // planner work with the name.
                return share.HostMachine;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Lookup errors are logged at debug level and handled like a timeout. The filter
            // excludes cancellation, so a cancelled check propagates to the caller.
            this.logger.LogDebug(ex, "Name lookup for {Host} failed", share.HostMachine);
        }

        // Blank entries are skipped, and the first usable stored address becomes the fallback.
        var address = share.HostAddresses.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
        if (address != null)
        {
            report.Add("Find the host", DiagnosticStatus.Warning,
                $"This computer could not find {share.HostMachine} by name, so it will use the address {address} from the connection block.",
                "This works as long as the host keeps that address. If the host's address changes, copy a new block on the host and paste it here.",
                (int)timer.ElapsedMilliseconds);
            // Every later step, including the sign-in, now targets this address instead of the
            // name.
            return address;
        }

        report.Add("Find the host", DiagnosticStatus.Fail,
            $"This computer could not find {share.HostMachine} on the network.",
            "Check that both computers are connected to the store network (not guest Wi-Fi or a VPN), and that the host is turned on.",
            (int)timer.ElapsedMilliseconds);
        // Null makes CheckAsync return at once, with CanConnect left at its default.
        return null;
    }

    /// <summary>
    /// Returns whether the Browser answered and which TCP port to probe. Answered is true even when
    /// the listed instance has TCP/IP turned off.
    /// </summary>
    private async Task<(bool Answered, int? TcpPort)> CheckBrowserAsync(
        SqlConnectionShare share,
        string host,
        ConnectionDiagnosticReport report,
        CancellationToken cancellationToken)
    {
        // A default instance needs no Browser lookup, so no query is sent and Answered is false.
        if (share.IsDefaultInstance)
        {
            report.Add("SQL Server Browser", DiagnosticStatus.Skipped, "Not needed: the host uses a default SQL Server instance.");
            return (false, share.Port);
        }

        var timer = Stopwatch.StartNew();
        // Null covers three cases: no reply within BrowserTimeout, a socket error, and a reply
        // that does not list this instance name.
        var found = await this.QueryBrowserAsync(host, share.InstanceName, cancellationToken);

        var elapsed = (int)timer.ElapsedMilliseconds;
        if (found == null)
        {
            report.Add("SQL Server Browser", DiagnosticStatus.Warning,
                $"The host did not answer on UDP port {BrowserPort}, so this computer cannot look up the {share.InstanceName} instance by name.",
                "On the host computer, open SQL Server Tools > Tools > Check Connection Settings and click Fix Problems. That starts SQL Server Browser and adds its firewall rule.",
                elapsed);
            // Falls back to the share's port, which may be null; CheckPortAsync then reports that
            // there is nothing to probe.
            return (false, share.Port);
        }

        // An instance that is listed without a TCP port has TCP/IP off. The step Fails, but
        // Answered is still reported as true.
        if (found.TcpPort == null)
        {
            report.Add("SQL Server Browser", DiagnosticStatus.Fail,
                $"The host lists {share.InstanceName}, but TCP/IP is not turned on for it, so no other computer can connect.",
                "On the host computer, open SQL Server Tools > Tools > Check Connection Settings and click Fix Problems. That turns on TCP/IP.",
                elapsed);
            return (true, share.Port);
        }

        report.Add("SQL Server Browser", DiagnosticStatus.Pass,
            $"The host lists {share.InstanceName} on TCP port {found.TcpPort.Value}.",
            durationMs: elapsed);
        // The port from the Browser overrides share.Port for the probe.
        return (true, found.TcpPort.Value);
    }

    private async Task<SqlBrowserInstance?> QueryBrowserAsync(string host, string instanceName, CancellationToken cancellationToken)
    {
        try
        {
            // Connect fixes the remote end, so the send and receive need no endpoint. The using
            // block disposes the socket once the reply arrives or the wait ends.
            using var udp = new UdpClient();
            udp.Connect(host, BrowserPort);
            await udp.SendAsync(new byte[] { 2 }, cancellationToken);

            var receive = udp.ReceiveAsync(cancellationToken);
            // A reply that has not arrived within BrowserTimeout yields null.
            var (answered, response) = await TaskTimeoutHelper.WaitOrTimeoutAsync(
                receive.AsTask(),
                BrowserTimeout,
                cancellationToken);
            if (!answered)
            {
                return null;
            }

            // Compares the instance name case-insensitively against every instance the reply
            // lists; no match yields null.
            return SqlBrowserResponseParser.Parse(response.Buffer)
                .FirstOrDefault(i => i.InstanceName.Equals(instanceName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            this.logger.LogDebug(ex, "SQL Server Browser query to {Host} failed", host);
            return null;
        }
    }

    private async Task CheckPortAsync(
        SqlConnectionShare share,
        string host,
        int? port,
        ConnectionDiagnosticReport report,
        CancellationToken cancellationToken)
    {
        // Picks the given port, else 1433 (SQL Server's default) for a default instance, else
        // null. For example, a named instance with no Browser reply and no port in the share ends
        // up with null.
        var target = port ?? (share.IsDefaultInstance ? 1433 : (int?)null);
        if (target == null)
        {
            // No probe is possible, so the step Fails without a duration. The sign-in step still
            // runs afterwards.
            report.Add("SQL Server port", DiagnosticStatus.Fail,
                "SQL Server Browser did not answer and the connection block does not include the host's port, so there is no way to reach the instance.",
                "On the host computer, open SQL Server Tools > Tools > Check Connection Settings and click Fix Problems. Then click Copy to Clipboard on the host and paste the new block here.");
            return;
        }

        var timer = Stopwatch.StartNew();
        var open = await this.reachability.IsPortOpenAsync(host, target.Value, PortTimeoutMs, cancellationToken);
        var elapsed = (int)timer.ElapsedMilliseconds;

        if (open)
        {
            // The step name carries the port actually probed, for example "SQL Server port 1433".
            report.Add($"SQL Server port {target.Value}", DiagnosticStatus.Pass,
                $"The host accepted a connection on TCP port {target.Value}.",
                durationMs: elapsed);
            return;
        }

        report.Add($"SQL Server port {target.Value}", DiagnosticStatus.Fail,
            $"Nothing answered on TCP port {target.Value} within {PortTimeoutMs / 1000} seconds.",
            "On the host computer, open SQL Server Tools > Tools > Check Connection Settings and click Fix Problems. That adds the SQL Server firewall rule. If it still fails, a security suite on the host (Norton, McAfee, Sophos) may have its own firewall blocking it.",
            elapsed);
    }

    /// <summary>
    /// Opens a real connection to choice.ServerName with SQL authentication, then checks for
    /// db_owner. Returns true only when both succeed. A success or a SqlException always adds at
    /// least one row.
    /// </summary>
    private async Task<bool> CheckSignInAsync(
        SqlConnectionShare share,
        RemoteServerNameChoice choice,
        string databaseName,
        ConnectionDiagnosticReport report,
        CancellationToken cancellationToken)
    {
        // The address the sign-in step dials must be the one the operator will
        // be handed, or a passing test proves nothing about the connection that
        // ends up being saved.
        var signInStep = $"Sign in as {share.LoginName}";

        // TrustServerCertificate accepts the server's certificate without validating it, so a
        // self-signed certificate does not fail the check. ApplicationName labels the session on
        // the server.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = choice.ServerName,
            InitialCatalog = databaseName,
            IntegratedSecurity = false,
            UserID = share.LoginName,
            Password = share.Password,
            TrustServerCertificate = true,
            ConnectTimeout = SqlConnectTimeoutSeconds,
            ApplicationName = "AlveTro connection check",
        };

        var timer = Stopwatch.StartNew();
        try
        {
            // Disposal closes the connection on every exit path, including the returns below.
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync(cancellationToken);

            // The planner's caveat is attached to the passing sign-in row.
            report.Add(signInStep, DiagnosticStatus.Pass,
                $"Signed in to {choice.ServerName}.",
                choice.Caveat,
                (int)timer.ElapsedMilliseconds);

            // Signed in is not the same as able to use the database. Margin
            // Master changes tables as it works, so the login has to be
            // db_owner in the database.
            await using var command = new SqlCommand("SELECT IS_ROLEMEMBER('db_owner')", connection);
            // IS_ROLEMEMBER returns 1 for a member, 0 for a non-member and NULL when it cannot
            // evaluate. Anything other than an int equal to 1, including NULL arriving as DBNull,
            // counts as not owner.
            var isOwner = await command.ExecuteScalarAsync(cancellationToken) is int value && value == 1;
            if (isOwner)
            {
                report.Add("Database access", DiagnosticStatus.Pass, $"{share.LoginName} can open {databaseName} and change it.");
            }
            else
            {
                report.Add("Database access", DiagnosticStatus.Fail,
                    $"{share.LoginName} can open {databaseName} but is not db_owner in it, and AlveTro changes tables as it works.",
                    "On the host, open Check Connection Settings and click Create Login again. It gives the login db_owner in every AlveTro database.");
            }

            // A login that signs in but is not db_owner therefore gives CanConnect false.
            return isOwner;
        }
        catch (SqlException ex)
        {
            // Only the error number is logged, not the message.
            this.logger.LogWarning("Connection check sign-in to {Server} failed with SQL error {Number}", choice.ServerName, ex.Number);
            var elapsed = (int)timer.ElapsedMilliseconds;

            // Errors 4060 and 18456 get dedicated rows; every other number falls to the default
            // branch.
            switch (ex.Number)
            {
                case 4060:
                    // Database not found. The dial and the sign-in both worked,
                    // which is worth recording before the step that failed.
                    report.Add(signInStep, DiagnosticStatus.Pass, $"Signed in to {choice.ServerName}.", choice.Caveat, elapsed);
                    report.Add("Database access", DiagnosticStatus.Fail,
                        $"Signed in, but could not open {databaseName}. [{ex.Number}]",
                        "The database may have been renamed or removed on the host, or the login was not given access to it. On the host, click Create Login again and paste the new block here.");
                    break;

                // Login failure: the server was reached but refused the credentials, so only the
                // sign-in row is added.
                case 18456:
                    report.Add(signInStep, DiagnosticStatus.Fail,
                        $"The host refused the login name or password. [{ex.Number}]",
                        "Either the host made a new password since this block was copied, or SQL Server on the host still accepts only Windows sign-ins. On the host, open Check Connection Settings, click Fix Problems, then Copy to Clipboard, and paste the new block here.",
                        elapsed);
                    break;

                // Connectivity failures get a fixed message, and other errors show the server's
                // own message. The hint uses the planner's caveat when there is one.
                default:
                    report.Add(signInStep, DiagnosticStatus.Fail,
                        PosConnectionMessages.IsConnectivityFailure(ex)
                            ? $"Could not reach SQL Server at {choice.ServerName}. [{ex.Number}]"
                            : $"{ex.Message.Trim()} [{ex.Number}]",
                        choice.Caveat ?? "Fix the checks above that did not pass, then check again.",
                        elapsed);
                    break;
            }

            // Every SqlException path reports CanConnect as false.
            return false;
        }
    }
}
