using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Models.EpicorCompass;
using Dapper;
using AlveTro.Ftp;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Scans the store LAN (/24 subnets) for open ports and MySQL servers, tests the Epicor Compass
/// MySQL connection and runs the step-by-step MySQL and FTP connection diagnostics.
/// </summary>
public class LocalNetworkService : ILocalNetworkService
{
    private const string StoreSkuCountSql =
        "SELECT in_store AS Store, COUNT(in_item_number) AS SkuCount, ORD(in_store) AS UnicodeNumber FROM `IN` WHERE ORD(in_store) > 0 GROUP BY in_store";

    private const int MaxParallelProbes = 64;

    private readonly ILogger<LocalNetworkService> logger;
    private readonly IMySqlConnectionFactory mySqlConnectionFactory;
    private readonly FtpHelperSyncFactoryDelegate ftpHelperSyncFactory;

    public LocalNetworkService(ILogger<LocalNetworkService> logger, IMySqlConnectionFactory mySqlConnectionFactory, FtpHelperSyncFactoryDelegate ftpHelperSyncFactory)
    {
        this.logger = logger;
        this.mySqlConnectionFactory = mySqlConnectionFactory;
        this.ftpHelperSyncFactory = ftpHelperSyncFactory;
    }

    // ------------------------------------------------------------------
    // Addresses and scanning
    // ------------------------------------------------------------------

    /// <summary>
    /// The first three octets ("192.168.1") of a private IPv4 address, used as the /24 scan base.
    /// Fails for anything that is not a private (10/8, 172.16/12, 192.168/16) IPv4 address.
    /// </summary>
    public Result<string> BaseIpAddress(string initialIP)
    {
        if (string.IsNullOrWhiteSpace(initialIP) || !IPAddress.TryParse(initialIP.Trim(), out var ip) ||
            ip.AddressFamily != AddressFamily.InterNetwork || initialIP.Trim().Count(c => c == '.') != 3)
        {
            return Result<string>.Failure($"'{initialIP}' is not an IPv4 address.");
        }

        var b = ip.GetAddressBytes();
        if (!IsPrivate(b))
            return Result<string>.Failure($"'{initialIP}' is not a private network address.");

        return Result<string>.Success($"{b[0]}.{b[1]}.{b[2]}");
    }

    private static bool IsPrivate(byte[] b) =>
        b[0] == 10 ||
        (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
        (b[0] == 192 && b[1] == 168);

    public List<string> GetLocalIPAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && IsPrivate(a.GetAddressBytes()))
                .Select(a => a.ToString())
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException ex)
        {
            logger.LogWarning(ex, "Local network addresses could not be read");
            return [];
        }
    }

    public async Task<Result<List<string>>> ScanNetworkForPort(string initialIP, int port, int timeout = 100, Action<ProgressEventArgs>? progressAction = null)
    {
        var baseResult = BaseIpAddress(initialIP);
        if (!baseResult.IsSuccess)
            return Result<List<string>>.Failure(baseResult.ErrorMessage ?? "Invalid address.");

        try
        {
            var open = new ConcurrentBag<string>();
            await ProbeSubnetAsync(baseResult.Value, progressAction, $"port {port}", async ip =>
            {
                if (await IsPortOpenAsync(ip, port, timeout) is not null)
                    open.Add(ip);
            });

            var list = open.OrderBy(SortKey).ToList();
            progressAction?.Invoke(new ProgressEventArgs($"Found {list.Count} address(es) with port {port} open.", 100));
            return Result<List<string>>.Success(list);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Port scan of {Base}.0/24 failed", baseResult.Value);
            return Result<List<string>>.Failure(ex);
        }
    }

    public async Task<Result<List<MySqlServerScanResult>>> ScanNetworkForMySql(string initialIP, int port, string? uid = null, string? pwd = null, int timeout = 200, Action<ProgressEventArgs>? progressAction = null)
    {
        var baseResult = BaseIpAddress(initialIP);
        if (!baseResult.IsSuccess)
            return Result<List<MySqlServerScanResult>>.Failure(baseResult.ErrorMessage ?? "Invalid address.");

        try
        {
            var found = new ConcurrentBag<MySqlServerScanResult>();
            await ProbeSubnetAsync(baseResult.Value, progressAction, "MySQL", async ip =>
            {
                var elapsed = await IsPortOpenAsync(ip, port, timeout);
                if (elapsed is null)
                    return;

                var scan = new MySqlServerScanResult { IpAddress = ip, Port = port, ResponseTimeMs = elapsed.Value };
                var handshake = await ReadMySqlHandshakeAsync(ip, port, Math.Max(timeout * 5, 1000));
                if (handshake.IsMySql)
                {
                    scan.IsMySqlConfirmed = true;
                    scan.ServerVersion = handshake.Version ?? string.Empty;
                }
                found.Add(scan);
            });

            // Credentials are tried only on confirmed MySQL endpoints (few), one at a time.
            var results = found.OrderBy(r => SortKey(r.IpAddress)).ToList();
            if (!string.IsNullOrWhiteSpace(uid))
            {
                foreach (var scan in results.Where(r => r.IsMySqlConfirmed))
                {
                    progressAction?.Invoke(new ProgressEventArgs($"Trying credentials on {scan.IpAddress}...", 99));
                    scan.ConnectedWithCredentials = await TryMySqlLoginAsync(scan.IpAddress, port, uid!, pwd);
                }
            }

            progressAction?.Invoke(new ProgressEventArgs($"Found {results.Count} endpoint(s).", 100));
            return Result<List<MySqlServerScanResult>>.Success(results);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MySQL scan of {Base}.0/24 failed", baseResult.Value);
            return Result<List<MySqlServerScanResult>>.Failure(ex);
        }
    }

    private static async Task ProbeSubnetAsync(string baseAddress, Action<ProgressEventArgs>? progressAction, string what, Func<string, Task> probe)
    {
        var done = 0;
        const int total = 254;
        using var gate = new SemaphoreSlim(MaxParallelProbes);
        var tasks = Enumerable.Range(1, total).Select(async host =>
        {
            await gate.WaitAsync();
            try
            {
                await probe($"{baseAddress}.{host}");
            }
            finally
            {
                gate.Release();
                var n = Interlocked.Increment(ref done);
                if (n % 8 == 0 || n == total)
                {
                    progressAction?.Invoke(new ProgressEventArgs($"Scanning {baseAddress}.x for {what}... ({n}/{total})", n * 100 / total));
                }
            }
        });
        await Task.WhenAll(tasks);
    }

    private static string SortKey(string ip) =>
        string.Join(".", ip.Split('.').Select(p => p.PadLeft(3, '0')));

    /// <summary>Milliseconds the TCP connect took, or null when the port did not answer within the timeout.</summary>
    private static async Task<int?> IsPortOpenAsync(string host, int port, int timeoutMs)
    {
        using var client = new TcpClient();
        var sw = Stopwatch.StartNew();
        using var cts = new CancellationTokenSource(Math.Max(timeoutMs, 1));
        try
        {
            await client.ConnectAsync(host, port, cts.Token);
            return (int)sw.ElapsedMilliseconds;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the MySQL initial handshake packet: 3-byte length, sequence byte, then either
    /// protocol version 10 and the null-terminated server version, or an error packet (0xFF),
    /// which still proves a MySQL server (e.g. "host is not allowed to connect").
    /// </summary>
    private static async Task<(bool IsMySql, string? Version, string? Error)> ReadMySqlHandshakeAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token);
            await using var stream = client.GetStream();

            var header = new byte[4];
            if (!await ReadExactlyAsync(stream, header, cts.Token))
                return (false, null, null);
            var length = header[0] | (header[1] << 8) | (header[2] << 16);
            if (length <= 0 || length > 16 * 1024)
                return (false, null, null);

            var payload = new byte[length];
            if (!await ReadExactlyAsync(stream, payload, cts.Token))
                return (false, null, null);

            if (payload[0] == 0xFF)
            {
                // 0xFF, 2-byte error code, optionally '#' + 5-character SQLSTATE, then the text.
                var message = length > 3 ? Encoding.UTF8.GetString(payload, 3, length - 3) : string.Empty;
                if (message.StartsWith('#') && message.Length > 6)
                    message = message[6..];
                return (true, null, message);
            }

            if (payload[0] != 10)
                return (false, null, null);

            var end = Array.IndexOf(payload, (byte)0, 1);
            var version = end > 1 ? Encoding.ASCII.GetString(payload, 1, end - 1) : null;
            return (true, version, null);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException)
        {
            return (false, null, null);
        }
    }

    private static async Task<bool> ReadExactlyAsync(NetworkStream stream, byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), token);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    private async Task<bool> TryMySqlLoginAsync(string host, int port, string uid, string? pwd)
    {
        var cs = new DbConnectionStringBuilder
        {
            ["Server"] = host,
            ["Port"] = port,
            ["Uid"] = uid,
            ["Pwd"] = pwd ?? string.Empty,
            ["Connection Timeout"] = 5
        }.ConnectionString;
        try
        {
            await using var connection = mySqlConnectionFactory.CreateConnection(cs);
            await connection.OpenAsync();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "MySQL login probe on {Host}:{Port} failed", host, port);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // MySQL connection test
    // ------------------------------------------------------------------

    public async Task<Result<MySqlConnectionTestResult>> TestMySqlConnectionAsync(string connectionString)
    {
        var testResult = new MySqlConnectionTestResult();
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            testResult.ActionableMessage = "No MySQL connection is configured. Enter the server, database, user and password in Tools > Options.";
            return Result<MySqlConnectionTestResult>.Failure(testResult, new InvalidOperationException(testResult.ActionableMessage));
        }

        var parts = ParseMySqlConnectionString(connectionString);

        // A quick TCP check first: an unreachable server otherwise costs the driver's full timeout.
        if (!string.IsNullOrWhiteSpace(parts.Server) && await IsPortOpenAsync(parts.Server!, parts.Port, 3000) is null)
        {
            testResult.ActionableMessage =
                $"Nothing answered on {parts.Server}:{parts.Port}. Check the server address and port, that the Compass server is on, and that no firewall blocks the port.";
            testResult.Exception = new TimeoutException(testResult.ActionableMessage);
            return Result<MySqlConnectionTestResult>.Failure(testResult, testResult.Exception);
        }

        try
        {
            await FillFromServerAsync(connectionString, testResult);
        }
        catch (Exception ex) when (MySqlErrorHelper.GetErrorNumber(ex) == 1045 && !string.IsNullOrEmpty(parts.Password))
        {
            // Access denied with a password: some Compass servers have a user without one.
            var noPassword = WithoutPassword(connectionString);
            try
            {
                await FillFromServerAsync(noPassword, testResult);
                testResult.ConnectedWithNoPassword = true;
                testResult.SuggestedConnectionString = noPassword;
                testResult.ActionableMessage = "The password was refused, but the user connects with no password. Consider clearing the Password field.";
            }
            catch (Exception)
            {
                return Fail(testResult, ex);
            }
        }
        catch (Exception ex)
        {
            return Fail(testResult, ex);
        }

        if (testResult.StoreSkuCounts is not { Count: > 0 })
        {
            testResult.ActionableMessage = "Connected, but the IN table holds no store SKUs. Check that the Database is the Compass database.";
            testResult.Exception = new InvalidOperationException("No Skus Found in Any Store");
            return Result<MySqlConnectionTestResult>.Failure(testResult, testResult.Exception);
        }

        testResult.LogFileName = WriteTestLog(parts, testResult);
        return Result<MySqlConnectionTestResult>.Success(testResult);
    }

    private Result<MySqlConnectionTestResult> Fail(MySqlConnectionTestResult testResult, Exception ex)
    {
        logger.LogWarning(ex, "MySQL connection test failed");
        testResult.Exception = ex;
        testResult.ActionableMessage = ClassifyMySqlError(ex);
        return Result<MySqlConnectionTestResult>.Failure(testResult, ex);
    }

    private async Task FillFromServerAsync(string connectionString, MySqlConnectionTestResult testResult)
    {
        await using var connection = mySqlConnectionFactory.CreateConnection(connectionString);
        await connection.OpenAsync();

        var info = await connection.QueryFirstOrDefaultAsync<(string? Host, string? Version, string? Database)>(
            "SELECT @@hostname, VERSION(), DATABASE()");
        testResult.ServerHostname = info.Host;
        testResult.ServerVersion = info.Version;
        testResult.CurrentDatabase = info.Database;

        testResult.StoreSkuCounts = (await connection.QueryAsync<StoreSkuCount>(StoreSkuCountSql, commandTimeout: 120)).ToList();
    }

    private string? WriteTestLog(MySqlConnectionParts parts, MySqlConnectionTestResult testResult)
    {
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "AlveTro", "MySqlConnectionTests");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"MySqlConnectionTest_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            var sb = new StringBuilder();
            sb.AppendLine($"MySQL connection test {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Server   : {parts.Server}:{parts.Port} ({testResult.ServerHostname}, MySQL {testResult.ServerVersion})");
            sb.AppendLine($"Database : {testResult.CurrentDatabase ?? parts.Database}");
            sb.AppendLine($"User     : {parts.User}");
            sb.AppendLine($"Driver   : {mySqlConnectionFactory.ActiveProviderName}");
            sb.AppendLine();
            foreach (var store in testResult.StoreSkuCounts ?? [])
                sb.AppendLine($"{store.Store,-6} (ord {store.UnicodeNumber,3})  {store.SkuCount,10:N0} SKUs");
            sb.AppendLine($"Total: {testResult.TotalSkuCount:N0} SKUs in {testResult.StoreCount} store(s)");
            File.WriteAllText(file, sb.ToString());
            return file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(ex, "The MySQL test log could not be written");
            return null;
        }
    }

    private static string ClassifyMySqlError(Exception ex)
    {
        if (MySqlErrorHelper.IsCommandTimeout(ex))
            return "The server took too long to answer. Try again; if it keeps happening, check the network and the Compass server load.";

        return MySqlErrorHelper.GetErrorNumber(ex) switch
        {
            1045 => "The user name or password was refused (access denied). Check the User and Password fields.",
            1044 => "The user may not open this database. Ask the Compass administrator to grant access.",
            1049 => "The database does not exist on this server. Check the Database field.",
            1130 => "The MySQL server does not allow connections from this computer. Ask the Compass administrator to allow this PC's address.",
            1146 => "The IN table is missing. The Database is probably not the Compass database.",
            1042 or 2003 or 2005 => "The server could not be reached. Check the server address and port.",
            1251 => "The server needs a newer authentication method. Switch the MySQL driver in Options or ask the administrator to change the user's plugin.",
            _ => ex.Message
        };
    }

    private sealed record MySqlConnectionParts(string? Server, int Port, string? Database, string? User, string? Password);

    private static MySqlConnectionParts ParseMySqlConnectionString(string connectionString)
    {
        var builder = new DbConnectionStringBuilder();
        try
        {
            builder.ConnectionString = connectionString;
        }
        catch (ArgumentException)
        {
            return new MySqlConnectionParts(null, 3306, null, null, null);
        }

        string? Get(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (builder.TryGetValue(key, out var value) && value is not null && value.ToString() is { Length: > 0 } s)
                    return s;
            }
            return null;
        }

        var port = int.TryParse(Get("Port"), out var p) ? p : 3306;
        return new MySqlConnectionParts(
            Get("Server", "Host", "Data Source", "DataSource", "Address", "Addr", "Network Address"),
            port,
            Get("Database", "Initial Catalog"),
            Get("Uid", "User Id", "UserID", "User", "Username", "User name"),
            Get("Pwd", "Password"));
    }

    private static string WithoutPassword(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        foreach (var key in new[] { "Pwd", "Password" })
        {
            if (builder.ContainsKey(key))
                builder.Remove(key);
        }
        return builder.ConnectionString;
    }

    // ------------------------------------------------------------------
    // Diagnostics
    // ------------------------------------------------------------------

    public async Task<ConnectionDiagnosticReport> RunMySqlDiagnosticsAsync(MySqlDiagnosticRequest request, Action<ProgressEventArgs>? progressAction = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        var parts = ParseMySqlConnectionString(request.ConnectionString ?? string.Empty);
        var server = FirstNonEmpty(request.Server, parts.Server);
        var port = request.Port > 0 ? request.Port : parts.Port;
        var database = FirstNonEmpty(request.Database, parts.Database);
        var user = FirstNonEmpty(request.Uid, parts.User);

        var report = new ConnectionDiagnosticReport
        {
            SubjectNoun = "MySQL connection",
            ReportHeading = "MySQL Connection Diagnostics",
            ServerHost = server,
            Port = port,
            Database = database,
            StoreNumber = request.StoreNumber,
            MachineName = request.MachineName ?? Environment.MachineName,
            AppVersion = request.AppVersion,
            ProviderName = mySqlConnectionFactory.ActiveProviderName
        };

        void Progress(string message, int percent) => progressAction?.Invoke(new ProgressEventArgs(message, percent));

        // 1. Settings
        Progress("Checking the connection settings...", 5);
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(server)) missing.Add("Server");
        if (string.IsNullOrWhiteSpace(database)) missing.Add("Database");
        if (string.IsNullOrWhiteSpace(user)) missing.Add("User");
        if (missing.Count > 0)
        {
            report.Add("Connection settings", DiagnosticStatus.Fail, $"Missing: {string.Join(", ", missing)}.",
                "Fill in the missing fields in Tools > Options > Epicor, then run the check again.");
            return report;
        }
        report.Add("Connection settings", DiagnosticStatus.Pass, $"Server {server}, port {port}, database {database}, user {user}.");

        // 2-4. Name, reachability, port
        Progress("Resolving the server address...", 15);
        var address = await ResolveStepAsync(report, server!);
        if (address == null)
            return report;

        Progress("Pinging the server...", 30);
        await PingStepAsync(report, address);

        Progress($"Checking TCP port {port}...", 45);
        if (!await PortStepAsync(report, address, port, "MySQL",
                "Check that the Compass server is on and MySQL is running, that the port is right (3306 by default), and that no firewall blocks it."))
            return report;

        // 5. Handshake
        Progress("Reading the MySQL greeting...", 55);
        var sw = Stopwatch.StartNew();
        var handshake = await ReadMySqlHandshakeAsync(address, port, 5000);
        if (!handshake.IsMySql)
        {
            report.Add("MySQL greeting", DiagnosticStatus.Fail, $"Port {port} is open but did not answer like a MySQL server.",
                "Check the port number: another program may be listening on it.", (int)sw.ElapsedMilliseconds);
            return report;
        }
        if (handshake.Error != null)
        {
            report.Add("MySQL greeting", DiagnosticStatus.Fail, $"The server refused this computer: {handshake.Error}",
                "Ask the Compass administrator to allow connections from this PC's address.", (int)sw.ElapsedMilliseconds);
            return report;
        }
        report.Add("MySQL greeting", DiagnosticStatus.Pass, $"MySQL {handshake.Version} answered.", durationMs: (int)sw.ElapsedMilliseconds);

        // 6. Login + database
        Progress("Signing in...", 70);
        var connectionString = !string.IsNullOrWhiteSpace(request.ConnectionString)
            ? request.ConnectionString
            : new DbConnectionStringBuilder
            {
                ["Server"] = server,
                ["Port"] = port,
                ["Database"] = database,
                ["Uid"] = user,
                ["Pwd"] = request.Pwd ?? string.Empty
            }.ConnectionString;

        sw.Restart();
        DbConnection? connection = null;
        try
        {
            connection = mySqlConnectionFactory.CreateConnection(connectionString);
            await connection.OpenAsync();
            report.Add("Sign-in and database", DiagnosticStatus.Pass, $"Signed in as {user} and opened {database}.", durationMs: (int)sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            report.Add("Sign-in and database", DiagnosticStatus.Fail, ex.Message, ClassifyMySqlError(ex), (int)sw.ElapsedMilliseconds);
            if (connection != null)
                await connection.DisposeAsync();
            return report;
        }

        await using (connection)
        {
            // 7. Compass data
            Progress("Counting store SKUs...", 85);
            sw.Restart();
            try
            {
                var counts = (await connection.QueryAsync<StoreSkuCount>(StoreSkuCountSql, commandTimeout: 120)).ToList();
                if (counts.Count == 0)
                {
                    report.Add("Compass data (IN table)", DiagnosticStatus.Warn, "The IN table has no store rows.",
                        "Check that the Database is the live Compass database.", (int)sw.ElapsedMilliseconds);
                }
                else
                {
                    var stores = string.Join(", ", counts.Select(c => $"{c.Store} ({c.SkuCount:N0})"));
                    report.Add("Compass data (IN table)", DiagnosticStatus.Pass,
                        $"{counts.Count} store(s), {counts.Sum(c => c.SkuCount):N0} SKUs: {stores}", durationMs: (int)sw.ElapsedMilliseconds);
                }

                if (!string.IsNullOrWhiteSpace(request.StoreNumber) &&
                    counts.Count > 0 &&
                    !counts.Any(c => string.Equals(c.Store?.Trim(), request.StoreNumber.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    report.Add("This store in Compass", DiagnosticStatus.Warn,
                        $"Store {request.StoreNumber} is not among the Compass store codes.",
                        "Check the store mapping in Store Manager.");
                }
            }
            catch (Exception ex)
            {
                report.Add("Compass data (IN table)", DiagnosticStatus.Fail, ex.Message, ClassifyMySqlError(ex), (int)sw.ElapsedMilliseconds);
            }
        }

        Progress("Done.", 100);
        return report;
    }

    public async Task<ConnectionDiagnosticReport> RunFtpDiagnosticsAsync(FtpDiagnosticRequest request, Action<ProgressEventArgs>? progressAction = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        var port = request.Port > 0 ? request.Port : 21;
        var report = new ConnectionDiagnosticReport
        {
            SubjectNoun = "FTP connection",
            ReportHeading = "FTP Connection Diagnostics",
            ServerHost = request.Server,
            Port = port,
            StoreNumber = request.StoreNumber,
            MachineName = request.MachineName ?? Environment.MachineName,
            AppVersion = request.AppVersion,
            ProviderName = "AlveTro.Ftp (nsoftware FTP)"
        };

        void Progress(string message, int percent) => progressAction?.Invoke(new ProgressEventArgs(message, percent));

        Progress("Checking the connection settings...", 5);
        if (string.IsNullOrWhiteSpace(request.Server) || string.IsNullOrWhiteSpace(request.Username))
        {
            report.Add("Connection settings", DiagnosticStatus.Fail, "The FTP address or user name is empty.",
                "Fill in the FTP IP address, user name and password, then run the check again.");
            return report;
        }
        report.Add("Connection settings", DiagnosticStatus.Pass,
            $"Server {request.Server}, port {port}, user {request.Username}, {(request.UseSecureFtp ? "secure FTP" : "plain FTP")}" +
            (string.IsNullOrWhiteSpace(request.ServerType) ? "." : $", {request.ServerType} server."));

        Progress("Resolving the server address...", 15);
        var address = await ResolveStepAsync(report, request.Server!);
        if (address == null)
            return report;

        Progress("Pinging the server...", 30);
        await PingStepAsync(report, address);

        Progress($"Checking TCP port {port}...", 45);
        if (!await PortStepAsync(report, address, port, "FTP",
                "Check that the Eagle/Compass server is on, that the FTP service runs, that the port is right (21 by default), and that no firewall blocks it."))
            return report;

        Progress("Signing in to FTP...", 60);
        var sw = Stopwatch.StartNew();
        var ftp = ftpHelperSyncFactory();
        var signedIn = await Task.Run(() => ftp.TestFTPSSL(address, port.ToString(CultureInfo.InvariantCulture), request.Username ?? string.Empty, request.Password ?? string.Empty));
        if (!signedIn)
        {
            var message = ftp.Exception?.Message ?? (string.IsNullOrWhiteSpace(ftp.ErrorMessage) ? "The FTP sign-in failed." : ftp.ErrorMessage);
            var refused = message.Contains("530", StringComparison.Ordinal) ||
                          message.Contains("login", StringComparison.OrdinalIgnoreCase) ||
                          message.Contains("password", StringComparison.OrdinalIgnoreCase);
            report.Add("FTP sign-in", DiagnosticStatus.Fail, message,
                refused
                    ? "The user name or password was refused. Check both fields."
                    : "The FTP service answered but the sign-in did not finish. Check the user name and password, and whether the server needs secure FTP turned off or on.",
                (int)sw.ElapsedMilliseconds);
            return report;
        }
        report.Add("FTP sign-in", DiagnosticStatus.Pass,
            $"Signed in as {request.Username} (TLS is used when the server offers it).", durationMs: (int)sw.ElapsedMilliseconds);

        Progress("Listing the home folder...", 80);
        if (port != 21)
        {
            report.Add("Folder listing", DiagnosticStatus.Skipped, $"The folder listing check uses port 21; this server uses port {port}.");
        }
        else
        {
            sw.Restart();
            ftp.FromFtpIP = address;
            ftp.FromFtpUser = request.Username ?? string.Empty;
            ftp.FromFtpPass = request.Password ?? string.Empty;
            ftp.FromFtpPort = port.ToString(CultureInfo.InvariantCulture);
            var listing = await Task.Run(() => ftp.GetFTPList("/"));
            var error = listing.FirstOrDefault(l => l.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));
            if (error != null)
            {
                report.Add("Folder listing", DiagnosticStatus.Fail, ftp.Exception?.Message ?? error,
                    "Signed in, but the folder could not be listed. Data connections may be blocked by a firewall.", (int)sw.ElapsedMilliseconds);
            }
            else if (listing.Count == 0)
            {
                report.Add("Folder listing", DiagnosticStatus.Warn, "The home folder is empty.",
                    "That is normal when no files are waiting; otherwise check the user's home folder on the server.", (int)sw.ElapsedMilliseconds);
            }
            else
            {
                report.Add("Folder listing", DiagnosticStatus.Pass, $"The home folder lists {listing.Count} item(s).", durationMs: (int)sw.ElapsedMilliseconds);
            }
        }

        Progress("Done.", 100);
        return report;
    }

    private static async Task<string?> ResolveStepAsync(ConnectionDiagnosticReport report, string server)
    {
        var sw = Stopwatch.StartNew();
        if (IPAddress.TryParse(server, out var ip))
        {
            report.Add("Server address", DiagnosticStatus.Pass, $"{ip} is an IP address.");
            return ip.ToString();
        }

        try
        {
            var addresses = await Dns.GetHostAddressesAsync(server);
            var v4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            if (v4 == null)
                throw new SocketException((int)SocketError.HostNotFound);
            report.Add("Server address", DiagnosticStatus.Pass, $"{server} resolves to {v4}.", durationMs: (int)sw.ElapsedMilliseconds);
            return v4.ToString();
        }
        catch (SocketException ex)
        {
            report.Add("Server address", DiagnosticStatus.Fail, $"{server} could not be resolved: {ex.Message}",
                "Use the server's IP address instead of its name, or check the name's spelling.", (int)sw.ElapsedMilliseconds);
            return null;
        }
    }

    private static async Task PingStepAsync(ConnectionDiagnosticReport report, string address)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(address, 2000);
            if (reply.Status == IPStatus.Success)
            {
                report.Add("Ping", DiagnosticStatus.Pass, $"{address} replied in {reply.RoundtripTime} ms.", durationMs: (int)reply.RoundtripTime);
            }
            else
            {
                report.Add("Ping", DiagnosticStatus.Warn, $"No ping reply ({reply.Status}).",
                    "Many servers ignore ping; this matters only if the port check below also fails.");
            }
        }
        catch (PingException ex)
        {
            report.Add("Ping", DiagnosticStatus.Warn, $"Ping failed: {ex.InnerException?.Message ?? ex.Message}",
                "Many servers ignore ping; this matters only if the port check below also fails.");
        }
    }

    private static async Task<bool> PortStepAsync(ConnectionDiagnosticReport report, string address, int port, string service, string remedy)
    {
        var elapsed = await IsPortOpenAsync(address, port, 5000);
        if (elapsed is null)
        {
            report.Add($"{service} port {port}", DiagnosticStatus.Fail, $"Nothing answered on {address}:{port} within 5 seconds.", remedy, 5000);
            return false;
        }
        report.Add($"{service} port {port}", DiagnosticStatus.Pass, $"{address}:{port} is open.", durationMs: elapsed);
        return true;
    }

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
