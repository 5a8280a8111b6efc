/*
 * Finds SQL Server instances on this machine and on an IPv4 network, keeps the combined list in a
 * JSON cache file, and reads a license record from a given database. DiscoverSQLServersAsync first
 * tries the cache. If it can't use it, it runs the local scan (Windows services plus the data
 * source enumerator) and the network scan (UDP 1434 and TCP 1433 probes in batches, then the
 * enumerator under a timeout), and writes the result back. The network range comes from a caller
 * string or from the active interface's subnet. Most failures are logged and produce empty or
 * partial lists instead of exceptions.
 */
using Dapper;
using DevExpress.Mvvm.Native;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Helper;
using AlveTro.Services.StartupServices.Models;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    /// <summary>
    /// Holds only the logger; each call builds its own lists, so calls share no state apart from
    /// the cache file on disk.
    /// </summary>
    public class SqlDiscoveryService : ISqlDiscoveryService
    {
        private readonly ILogger<SqlDiscoveryService> logger;

        public SqlDiscoveryService(ILogger<SqlDiscoveryService> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns the cached list when it matches the request; otherwise it scans and overwrites
        /// the cache. Progress is reported as 0 at the start, 50 after the local scan, and then the
        /// network scan's own 50 to 100 values; the third ProgressUpdate argument is always 0 here.
        /// An exception thrown in this method returns whatever was collected so far, and the cache
        /// is not written in that case.
        /// </summary>
        public async Task<List<SqlServerSettings>> DiscoverSQLServersAsync(bool localScan, bool networkScan, string? networkRange = null, bool forceRefresh = false, Action<ProgressUpdate>? progress = null)
        {
            // 1. Check if we have a recent, valid cache
            if (!forceRefresh)
            {
                // A missing, unreadable or malformed cache file yields null here, which falls
                // through to a fresh scan.
                var cachedData = LoadCachedServers();
                // A cache younger than one day is returned as is when the same scan flags and
                // range produced it.
                if (cachedData != null && cachedData.Timestamp > DateTime.Now.AddDays(-1) &&
                    cachedData.LocalScan == localScan && cachedData.NetworkScan == networkScan &&
                    (cachedData.NetworkRange ?? string.Empty) == (networkRange ?? string.Empty))
                {
                    // The cached list is returned even when it is empty, so a scan that found
                    // nothing is not repeated within the day.
                    return cachedData.Servers;
                }
            }

            // Local results are added before network results, and the two sets are concatenated
            // without removing entries that appear in both.
            var instances = new List<SqlServerSettings>();
            double totalProgress = 0;
            try
            {
                if (localScan)
                {
                    logger.LogInformation("Starting local SQL Server scan...");
                    progress?.Invoke(new(totalProgress, "Scanning local machine for SQL Servers...", 0));
                    var localInstances = GetLocalInstances();
                    instances.AddRange(localInstances);
                    totalProgress = 50; // Local scan usually takes less time
                    logger.LogInformation($"Found {instances.Count} local SQL Server instances.");
                    progress?.Invoke(new(totalProgress, $"Local scan complete: {instances.Count} instances found.", 0));
                }

                if (networkScan)
                {
                    logger.LogInformation("Starting network SQL Server scan...");
                    progress?.Invoke(new(totalProgress, "Scanning network for SQL Servers...", 0));
                    // The network scan reports its own progress starting at 50 whether or not a
                    // local scan ran, and finishes at 100 on success, on failure and when no range
                    // is detected.
                    var networkInstances = await GetNetworkInstancesAsync(networkRange, progress);
                    instances.AddRange(networkInstances);
                    logger.LogInformation($"Found {networkInstances.Count} network SQL Server instances.");
                }

                // 2. Save the results to cache
                SaveCachedServers(new CachedSqlServers
                {
                    Timestamp = DateTime.Now,
                    LocalScan = localScan,
                    NetworkScan = networkScan,
                    NetworkRange = networkRange,
                    Servers = instances
                });

                return instances;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during SQL Server discovery.");
                // The error is reported at 100, the end of the progress scale, together with the
                // exception message.
                progress?.Invoke(new(100, "Error during scan: " + ex.Message, 0));
                return instances;
            }
        }

        /// <summary>
        /// Combines two local sources: Windows services whose names mark SQL Server instances, and
        /// enumerator rows carrying this machine's name. Each service instance gets a live version
        /// query. Enumerator rows only add instances not yet seen, or fill in a version still
        /// marked Unknown. A failure outside the inner handlers returns what was gathered so far.
        /// </summary>
        private List<SqlServerSettings> GetLocalInstances()
        {
            var instances = new List<SqlServerSettings>();
            try
            {
                // Used as the Id of every local instance and to select this machine's rows from
                // the enumerator.
                string localMachine = Environment.MachineName;

                // Method 1: Get SQL Server services
                var services = ServiceController.GetServices()
                    .Where(s => s.ServiceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase) ||
                               s.ServiceName == "MSSQLSERVER")
                    .Select(s => new SqlServerSettings
                    {
                        Id = localMachine,
                        InstanceName = s.ServiceName == "MSSQLSERVER" ? "MSSQLSERVER" : s.ServiceName.Substring(6),
                        IsLocal = true,
                        Version = "Unknown"
                    });

                // The service query above is lazy, so GetServices runs when this loop starts. A
                // service named MSSQL$SQLEXPRESS becomes instance SQLEXPRESS once the
                // six-character prefix is dropped. MSSQLSERVER keeps its name as the default
                // instance.
                foreach (var svcInstance in services)
                {
                    // Skips a service whose FullName, compared ignoring case, is already in the
                    // list.
                    if (!instances.Any(i => i.FullName.Equals(svcInstance.FullName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Try to get version from the running instance
                        try
                        {
                            // Connects with Windows authentication to master, one service after
                            // another, using the blocking Open call.
                            using var conn = new SqlConnection(GetConnectionStringForInstance(svcInstance.FullName));
                            conn.Open();
                            using var cmd = new SqlCommand("SELECT SERVERPROPERTY('ProductVersion') AS Version", conn);
                            var versionResult = cmd.ExecuteScalar();
                            // A null scalar leaves the version as Unknown. A failed connection
                            // also keeps Unknown, and the instance is still added below.
                            svcInstance.Version = versionResult?.ToString() ?? "Unknown";
                            logger.LogDebug($"Retrieved version {svcInstance.Version} for service {svcInstance.FullName}");
                        }
                        catch (Exception ex)
                        {
                            logger.LogDebug(ex, $"Could not connect to service instance {svcInstance.FullName}");
                        }
                        
                        instances.Add(svcInstance);
                        logger.LogDebug($"Added service instance: {svcInstance.FullName} (Version: {svcInstance.Version})");
                    }
                }

                // Method 2: Use SqlDataSourceEnumerator (this won't find LocalDB)
                try
                {
                    // GetDataSources lists instances visible on the network; only rows whose
                    // ServerName equals this machine's name are kept, compared ignoring case.
                    DataTable dataTable = SqlDataSourceEnumerator.Instance.GetDataSources();
                    var sqlDataSources = dataTable.AsEnumerable()
                        .Where(row => (Convert.ToString(row["ServerName"]) ?? string.Empty).Equals(localMachine, StringComparison.OrdinalIgnoreCase))
                        .Select(row => new SqlServerSettings
                        {
                            Id = Convert.ToString(row["ServerName"]) ?? string.Empty,
                            InstanceName = Convert.ToString(row["InstanceName"]) ?? "MSSQLSERVER",
                            Version = Convert.ToString(row["Version"]) ?? "Unknown",
                            IsLocal = true
                        });

                    foreach (var enumInstance in sqlDataSources)
                    {
                        // Matching by FullName lets an enumerator row complete the version of an
                        // instance already found through services, instead of adding it a second
                        // time.
                        var existing = instances.FirstOrDefault(i => i.FullName.Equals(enumInstance.FullName, StringComparison.OrdinalIgnoreCase));
                        if (existing == null)
                        {
                            instances.Add(enumInstance);
                            logger.LogDebug($"Added enumerator instance: {enumInstance.FullName} (Version: {enumInstance.Version})");
                        }
                        else if (existing.Version == "Unknown" && enumInstance.Version != "Unknown")
                        {
                            // Update version if we found it via enumerator
                            existing.Version = enumInstance.Version;
                            logger.LogDebug($"Updated version for {existing.FullName} to {existing.Version}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An enumerator failure is only a warning and leaves the service-based results
                    // in place.
                    logger.LogWarning(ex, "SqlDataSourceEnumerator-based discovery failed");
                }

                logger.LogInformation($"Found {instances.Count} local SQL Server instance(s)");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during local SQL Server scan.");
            }
            return instances;
        }

        /// <summary>
        /// Builds a Windows-authentication connection string for the given data source.
        /// TrustServerCertificate accepts the server certificate without validating it, and the
        /// 5-second connect timeout bounds each version probe.
        /// </summary>
        private string GetConnectionStringForInstance(string instanceName)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = instanceName,
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                ConnectTimeout = 5,
                InitialCatalog = "master" // Always connect to master for version check
            };
            return builder.ConnectionString;
        }

        /// <summary>
        /// Probes every address in the range, then merges enumerator results from other machines.
        /// Addresses come from the caller's range string or, when it is null or empty, from the
        /// detected active subnet. If no subnet is detected, the method returns at once with
        /// progress at 100. Progress moves from 50 to 90 across the batches, then reports 90 before
        /// the enumerator and 100 at the end.
        /// </summary>
        private async Task<List<SqlServerSettings>> GetNetworkInstancesAsync(string? networkRange = null, Action<ProgressUpdate>? progress = null)
        {
            var instances = new List<SqlServerSettings>();
            var ipAddresses = new List<IPAddress>();

            try
            {
                if (string.IsNullOrEmpty(networkRange))
                {
                    logger.LogInformation("Network range not specified, detecting active network range...");
                    var detectedRange = GetActiveNetworkRange();
                    if (detectedRange == null || detectedRange.Count == 0)
                    {
                        logger.LogWarning("Could not determine active network range, skipping network scan.");
                        progress?.Invoke(new(100, "No network range detected.", 0));
                        return instances;
                    }
                    ipAddresses.AddRange(detectedRange);
                }
                else
                {
                    // An unparsable range gives an empty or partial list here, not an exception,
                    // because ParseNetworkRange logs and swallows its errors; an empty list skips
                    // the probe loop entirely.
                    ipAddresses.AddRange(ParseNetworkRange(networkRange));
                }

                int totalIps = ipAddresses.Count;
                logger.LogInformation($"Scanning {totalIps} IP addresses for SQL Servers...");
                progress?.Invoke(new(50, $"Starting scan of {totalIps} IP addresses...", 0));

                // Use thread-safe collection for parallel scanning
                var foundInstances = new ConcurrentBag<SqlServerSettings>();
                // Incremented with Interlocked because the probes in a batch complete on different
                // threads.
                int scannedCount = 0;

                // Process IPs in small batches to avoid overwhelming the system
                const int batchSize = 20;

                for (int batchStart = 0; batchStart < totalIps; batchStart += batchSize)
                {
                    // The batch size is capped at the addresses left: 254 addresses give twelve
                    // batches of 20 and a last batch of 14.
                    var batch = ipAddresses.Skip(batchStart).Take(Math.Min(batchSize, totalIps - batchStart)).ToList();

                    // Starts every probe in the batch at once and waits for all of them before the
                    // next batch, so at most 20 probes are in flight. A probe that throws is
                    // logged and still counted.
                    await Task.WhenAll(batch.Select(async ip =>
                    {
                        try
                        {
                            var servers = await ScanIpForSQLServersAsync(ip);
                            foreach (var server in servers)
                            {
                                foundInstances.Add(server);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogDebug(ex, $"Error scanning IP {ip}");
                        }

                        Interlocked.Increment(ref scannedCount);
                    }));

                    // Update progress after each batch
                    double batchProgress = 50 + (40.0 * scannedCount / totalIps);
                    // The batches cover the range from 50 to 90: after 40 of 254 addresses the
                    // value is 50 + 40 × 40 / 254, about 56.3. With zero addresses the loop never
                    // runs, so the division by totalIps is never reached.
                    progress?.Invoke(new(batchProgress, $"Scanned {scannedCount}/{totalIps} addresses... Found {foundInstances.Count} SQL instances.", 0));
                    logger.LogInformation($"Batch complete: {scannedCount}/{totalIps} IPs scanned, {foundInstances.Count} instances found");
                }

                // A ConcurrentBag has no fixed enumeration order, so network results do not come
                // out in scan order.
                instances.AddRange(foundInstances);

                logger.LogInformation($"IP scan complete. Found {instances.Count} SQL Server instances via network scan.");
                progress?.Invoke(new(90, $"Found {instances.Count} servers. Checking SQL Browser service...", 0));

                // Additionally, try to find all instances through SqlDataSourceEnumerator
                // This might find instances that are registered on the network but not directly discoverable via scanning
                try
                {
                    // Use a timeout to prevent hanging - SqlDataSourceEnumerator can hang on large networks
                    var (success, enumInstances) = await TaskTimeoutHelper.WaitOrTimeoutAsync(
                        Task.Run(() =>
                        {
                            try
                            {
                                logger.LogInformation("Querying SqlDataSourceEnumerator...");
                                // Rows whose ServerName is this machine's name are dropped and
                                // left to the local scan. The remaining rows are marked remote,
                                // with Id set to the reported server name.
                                var result = SqlDataSourceEnumerator.Instance.GetDataSources()
                                    .AsEnumerable()
                                    .Where(row =>
                                        !(Convert.ToString(row["ServerName"]) ?? string.Empty).Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                                    .Select(row => new SqlServerSettings
                                    {
                                        Id = Convert.ToString(row["ServerName"]) ?? string.Empty,
                                        InstanceName = Convert.ToString(row["InstanceName"]) ?? "MSSQLSERVER",
                                        Version = Convert.ToString(row["Version"]) ?? "Unknown",
                                        IsLocal = false
                                    })
                                    .ToList();
                                logger.LogInformation($"SqlDataSourceEnumerator returned {result.Count} instances");
                                return result;
                            }
                            catch (Exception ex)
                            {
                                logger.LogWarning(ex, "SqlDataSourceEnumerator threw exception");
                                // An enumerator exception becomes an empty list, so nothing from
                                // the enumerator is added.
                                return new List<SqlServerSettings>();
                            }
                        }),
                        TimeSpan.FromSeconds(10), // 10 second timeout
                        CancellationToken.None);

                    // success is false when the 10-second wait runs out. The Task.Run work gets no
                    // cancellation token, so it keeps running in the background and its result is
                    // ignored.
                    if (success)
                    {
                        foreach (var enumInstance in enumInstances)
                        {
                            // Probe results use the address as Id while enumerator rows use the
                            // server name; entries are compared only by FullName, ignoring case.
                            if (!instances.Any(i => i.FullName.Equals(enumInstance.FullName, StringComparison.OrdinalIgnoreCase)))
                            {
                                instances.Add(enumInstance);
                                logger.LogInformation($"Added SQL Browser discovered server: {enumInstance.FullName}");
                            }
                        }
                    }
                    else
                    {
                        logger.LogWarning("SqlDataSourceEnumerator timed out after 10 seconds - continuing without it");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Error during SqlDataSourceEnumerator discovery - continuing without it");
                }

                logger.LogInformation($"Network scan complete. Total servers found: {instances.Count}");
                progress?.Invoke(new(100, $"Network scan complete. Found {instances.Count} server(s).", 0));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during network SQL Server scan.");
                progress?.Invoke(new(100, "Network scan failed: " + ex.Message, 0));
            }
            return instances;
        }

        /// <summary>
        /// Runs two independent probes against one address and returns everything either one found:
        /// named instances from the SQL Browser reply on UDP 1434, and a default instance when TCP
        /// 1433 accepts a connection. Each probe has its own 500 ms limits and catches its own
        /// errors, so a host that answers neither probe yields an empty list.
        /// </summary>
        private async Task<List<SqlServerSettings>> ScanIpForSQLServersAsync(IPAddress ip)
        {
            var instances = new List<SqlServerSettings>();
            try
            {
                // Use shorter timeout for faster scanning
                var scanTimeout = TimeSpan.FromMilliseconds(500);

                // Method 1: Query SQL Browser service (UDP 1434) for named instances
                // This is the most reliable method for discovering all instances on a machine
                try
                {
                    using var udpClient = new UdpClient();
                    udpClient.Client.ReceiveTimeout = 500; // 500ms timeout for UDP
                    
                    // SQL Server Browser query: 0x02 = query all instances
                    // Response format: ServerName;InstanceName;Version:X;proto:TCP;port:XXXX;
                    var queryPacket = new byte[] { 0x02 };
                    
                    // The send is wrapped in the same 500 ms wait; if it does not complete in
                    // time, no reply is awaited.
                    var (sent, _) = await TaskTimeoutHelper.WaitOrTimeoutAsync(
                        udpClient.SendAsync(queryPacket, queryPacket.Length, new IPEndPoint(ip, 1434)),
                        scanTimeout);
                    
                    if (sent)
                    {
                        try
                        {
                            // Only the first datagram is read. A SocketException here is ignored
                            // and leaves the list unchanged.
                            var (received, result) = await TaskTimeoutHelper.WaitOrTimeoutAsync(
                                udpClient.ReceiveAsync(),
                                scanTimeout);
                            
                            if (received)
                            {
                                // The reply is decoded as ASCII and passed whole to the parser.
                                // Each returned instance name becomes an entry whose Id is the
                                // probed address, with version Unknown.
                                string response = Encoding.ASCII.GetString(result.Buffer);
                                if (!string.IsNullOrEmpty(response))
                                {
                                    var namedInstances = ParseBrowserResponse(response);
                                    foreach (var instanceName in namedInstances)
                                    {
                                        instances.Add(new SqlServerSettings
                                        {
                                            Id = ip.ToString(),
                                            InstanceName = instanceName,
                                            IsLocal = false,
                                            Version = "Unknown"
                                        });
                                    }
                                }
                            }
                        }
                        catch (SocketException) { }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, $"UDP scan failed for {ip}");
                }

                // Method 2: Try default instance (TCP 1433) with short timeout
                // This catches cases where SQL Browser is not running
                try
                {
                    using var tcpClient = new TcpClient();
                    using var cts = new CancellationTokenSource(500); // 500ms timeout
                    // The token cancels the connect after 500 ms. The cancellation throws and
                    // lands in the handler below, so a closed or unresponsive port adds nothing.
                    await tcpClient.ConnectAsync(ip, 1433, cts.Token);
                    
                    // An accepted TCP connection counts as a default instance; no SQL protocol
                    // exchange is made to confirm it.
                    if (tcpClient.Connected)
                    {
                        instances.Add(new SqlServerSettings
                        {
                            Id = ip.ToString(),
                            InstanceName = "MSSQLSERVER",
                            IsLocal = false,
                            Version = "Unknown"
                        });
                    }
                    try
                    {
                        // Close errors are ignored; the using declaration disposes the client in
                        // any case.
                        tcpClient.Close();
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, $"TCP scan failed for {ip}");
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, $"Error scanning IP {ip} for SQL Servers.");
            }
            return instances;
        }

        /// <summary>
        /// Considers operational, non-loopback interfaces that have an IPv4 gateway, trying higher
        /// reported Speed first. It expands the subnet of the first IPv4 address that has a
        /// non-zero mask into host addresses. No match, or any error, returns an empty list, which
        /// makes the network scan skip.
        /// </summary>
        private List<IPAddress> GetActiveNetworkRange()
        {
            try
            {
                // Find the active network interface with gateway (likely the active network)
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                               ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                               ni.GetIPProperties().GatewayAddresses.Any(g => g.Address != null &&
                                   g.Address.AddressFamily == AddressFamily.InterNetwork))
                    .OrderByDescending(ni => ni.Speed);

                foreach (var networkInterface in networkInterfaces)
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    var unicastAddresses = ipProperties.UnicastAddresses.Where(a => 
                        a.Address.AddressFamily == AddressFamily.InterNetwork);

                    foreach (var addr in unicastAddresses.ToList())
                    {
                        if (addr.IPv4Mask != null && !addr.IPv4Mask.Equals(IPAddress.Any))
                        {
                            var ip = addr.Address;
                            var subnetMask = addr.IPv4Mask;
                            logger.LogInformation($"Detected active network: IP={ip}, Mask={subnetMask}");
                            return GetSubnetIPs(ip, subnetMask);
                        }
                    }
                }

                logger.LogWarning("No active IPv4 network found with valid subnet mask.");
                return new List<IPAddress>();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error detecting active network range.");
                return new List<IPAddress>();
            }
        }

        /// <summary>
        /// Expands an IPv4 address and mask into every host address strictly between the network
        /// and broadcast addresses. The byte arrays are reversed so that BitConverter, on a
        /// little-endian host, reads them as big-endian numbers, and host offsets can then be added
        /// as plain integers. An error is logged and returns the addresses built so far.
        /// </summary>
        private List<IPAddress> GetSubnetIPs(IPAddress ip, IPAddress subnetMask)
        {
            var ips = new List<IPAddress>();

            try
            {
                // Convert IP and subnet mask to byte arrays
                byte[] ipBytes = ip.GetAddressBytes();
                byte[] maskBytes = subnetMask.GetAddressBytes();

                // Calculate network address (IP AND Mask)
                byte[] networkBytes = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    networkBytes[i] = (byte)(ipBytes[i] & maskBytes[i]);
                }

                // Calculate broadcast address (Network + (~Mask))
                uint networkAddress = BitConverter.ToUInt32(networkBytes.Reverse().ToArray(), 0);
                uint hostBits = (~BitConverter.ToUInt32(maskBytes.Reverse().ToArray(), 0)) + 1;

                // Calculate all IPs in the subnet range (network + 1 to broadcast - 1)
                for (uint i = 1; i < hostBits - 1; i++)
                {
                    // Offsets 1 to hostBits - 2 skip the network and broadcast addresses. A /24
                    // yields 254 hosts, while a /31 or /32 yields none, because the loop bound is
                    // then 1 or 0.
                    byte[] ipBytes4 = BitConverter.GetBytes(networkAddress + i).Reverse().ToArray();
                    ips.Add(new IPAddress(ipBytes4));
                }

                // CountMaskBits is used only to print the prefix length in this log line.
                logger.LogInformation($"Calculated subnet range: {networkBytes[0]}.{networkBytes[1]}.{networkBytes[2]}.{networkBytes[3]}/{CountMaskBits(maskBytes)} with {ips.Count} IPs.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error calculating subnet IPs for {ip}/{subnetMask}.");
            }

            return ips;
        }

        /// <summary>
        /// Accepts three forms, tested in this order: text containing a slash is CIDR, text
        /// containing a dash is an inclusive start-end range, and anything else is one address.
        /// Parse errors are logged and return an empty or partial list instead of throwing.
        /// </summary>
        private List<IPAddress> ParseNetworkRange(string? range)
        {
            var ips = new List<IPAddress>();
            try
            {
                if (string.IsNullOrEmpty(range)) return ips;

                if (range.Contains('/'))
                {
                    // CIDR notation (e.g., 192.168.1.0/24)
                    var parts = range.Split('/');
                    var baseIp = IPAddress.Parse(parts[0]);
                    // The base address need not be the network address, since GetSubnetIPs masks
                    // it; any slash-separated parts after the second are ignored.
                    int prefixLength = int.Parse(parts[1]);

                    byte[] maskBytes = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        // Whole bytes of the prefix become 255, the byte holding the remainder
                        // gets its top bits set, and the rest become 0. For /20, bytes 0 and 1 are
                        // 255, byte 2 is 256 - (1 << 4) = 240 and byte 3 is 0, giving
                        // 255.255.240.0. For /24 the remainder byte is 256 - 256 = 0.
                        maskBytes[i] = i < prefixLength / 8 ? (byte)255 :
                                      (i == prefixLength / 8 ? (byte)(256 - (1 << (8 - (prefixLength % 8)))) : (byte)0);
                    }

                    return GetSubnetIPs(baseIp, new IPAddress(maskBytes));
                }
                else if (range.Contains('-'))
                {
                    // IP Range (e.g., 192.168.1.1 - 192.168.1.254)
                    var parts = range.Split('-');
                    var startIp = IPAddress.Parse(parts[0].Trim());
                    var endIp = IPAddress.Parse(parts[1].Trim());

                    // Both ends become big-endian integers, as in GetSubnetIPs, so the loop walks
                    // addresses in numeric order and includes both endpoints; an end below the
                    // start yields no addresses.
                    uint startInt = BitConverter.ToUInt32(startIp.GetAddressBytes().Reverse().ToArray(), 0);
                    uint endInt = BitConverter.ToUInt32(endIp.GetAddressBytes().Reverse().ToArray(), 0);

                    for (uint i = startInt; i <= endInt; i++)
                    {
                        byte[] ipBytes = BitConverter.GetBytes(i).Reverse().ToArray();
                        ips.Add(new IPAddress(ipBytes));
                    }
                }
                else
                {
                    // Single IP
                    ips.Add(IPAddress.Parse(range));
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Invalid network range: {range}");
            }
            return ips;
        }

        /// <summary>
        /// Keeps only the instance names from the shared browser-reply parser; the caller supplies
        /// the address as Id and sets the version to Unknown.
        /// </summary>
        private static List<string> ParseBrowserResponse(string response)
        {
            return AlveTro.Common.Helper.SqlBrowserResponseParser.Parse(response)
                .Select(i => i.InstanceName)
                .ToList();
        }

        private int CountMaskBits(byte[] maskBytes)
        {
            int count = 0;
            foreach (byte b in maskBytes)
            {
                count += Convert.ToString(b, 2).Count(c => c == '1');
            }
            return count;
        }


        /// <summary>
        /// Reads the value stored under key SOFTWARELICENSE, decrypts it and deserializes the JSON
        /// into ApplicationLicenseSettings. When the value is missing or empty, or fails to
        /// decrypt, the matching rows are deleted and null is returned. Any exception, including a
        /// connection failure or a JSON error, is logged and also returns null, and in that case
        /// nothing is deleted.
        /// </summary>
        public async Task<ApplicationLicenseSettings?> GetApplicationLicenseSettingsFromDatabaseAsync(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync(cancellationToken);

                // The key is passed as a Dapper parameter, while Section and Name are fixed
                // literals in the SQL text. When no row matches, QueryFirstOrDefaultAsync returns
                // null, which leads to the delete below.
                var getLicenseSettingsSql = $"SELECT Value FROM GlobalFileConfig WHERE Section='NONE' AND Name='NONE' AND [Key] = @Key";
                var licenseSettings = await connection.QueryFirstOrDefaultAsync<string>(getLicenseSettingsSql, new { Key = "SOFTWARELICENSE" });

                if (!string.IsNullOrEmpty(licenseSettings))
                {
                    var licenseSettingsResult = AlveTro.Helper.EncryptionHelper.Decrypt(licenseSettings);
                    // JsonConvert can itself return null, for instance for the JSON literal null,
                    // and the caller then receives it the same way as a missing license.
                    if (licenseSettingsResult.IsSuccess)
                        return JsonConvert.DeserializeObject<ApplicationLicenseSettings>(licenseSettingsResult.Value ?? string.Empty);
                }

                //Delete Invalid License Setting.
                var deleteLicenseSettingsSql = $"DELETE FROM GlobalFileConfig WHERE Section='NONE' AND Name='NONE' AND [Key] = @Key";
                // Also reached when no row exists, in which case the delete affects no rows.
                await connection.ExecuteAsync(deleteLicenseSettingsSql, new { Key = "SOFTWARELICENSE" });

                logger.LogWarning("Invalid application license setting Removed from database.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error retrieving application license settings from database.");
            }

            return null;
        }


        // Cache management methods
        private class CachedSqlServers
        {
            /// <summary>
            /// Timestamp is local time from DateTime.Now and is compared with local time when the
            /// cache is read; the flags and range below identify which scan produced Servers.
            /// </summary>
            public DateTime Timestamp { get; set; }
            public bool LocalScan { get; set; }
            public bool NetworkScan { get; set; }
            public string? NetworkRange { get; set; }
            public List<SqlServerSettings> Servers { get; set; } = new();
        }

        /// <summary>
        /// Creates the folder on every call, so both loading and saving can rely on it existing.
        /// </summary>
        private static string GetCacheFilePath()
        {
            var appDataPath = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro), "AlveTro");
            Directory.CreateDirectory(appDataPath);
            return Path.Combine(appDataPath, "SqlServersCache.json");
        }

        /// <summary>
        /// Any read or deserialization error returns null, which DiscoverSQLServersAsync treats as
        /// having no cache.
        /// </summary>
        private CachedSqlServers? LoadCachedServers()
        {
            try
            {
                var cachePath = GetCacheFilePath();
                if (!File.Exists(cachePath))
                    return null;
                    
                var json = File.ReadAllText(cachePath);
                // System.Text.Json handles both reading and writing of this file, so the two
                // formats match; Newtonsoft is used only for the license JSON.
                return System.Text.Json.JsonSerializer.Deserialize<CachedSqlServers>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites the whole file. Any write error is swallowed, so the discovery results are
        /// still returned when the cache cannot be written.
        /// </summary>
        private void SaveCachedServers(CachedSqlServers cache)
        {
            try
            {
                var cachePath = GetCacheFilePath();
                var json = System.Text.Json.JsonSerializer.Serialize(cache);
                File.WriteAllText(cachePath, json);
            }
            catch
            {
                // Ignore cache save errors
            }
        }
    }
}
