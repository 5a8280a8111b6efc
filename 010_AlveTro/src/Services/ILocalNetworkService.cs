/*
 * Declares local network helpers: deriving a base IP from a starting address, listing local IP
 * addresses, scanning for an open port or for MySQL servers, testing a MySQL connection string,
 * and running MySQL and FTP diagnostics. The scans and diagnostics report through an optional
 * ProgressEventArgs callback.
 */
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Models.EpicorCompass;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface ILocalNetworkService
{
    Result<string> BaseIpAddress(string initialIP);
    List<string> GetLocalIPAddresses();
    Task<Result<List<string>>> ScanNetworkForPort(string initialIP, int port, int timeout = 100, Action<ProgressEventArgs>? progressAction = null);
    /// <summary>
    /// The user ID and password are optional and default to null, and the timeout defaults to 200.
    /// </summary>
    Task<Result<List<MySqlServerScanResult>>> ScanNetworkForMySql(string initialIP, int port, string? uid = null, string? pwd = null, int timeout = 200, Action<ProgressEventArgs>? progressAction = null);
    Task<Result<MySqlConnectionTestResult>> TestMySqlConnectionAsync(string connectionString);
    Task<ConnectionDiagnosticReport> RunMySqlDiagnosticsAsync(MySqlDiagnosticRequest request, Action<ProgressEventArgs>? progressAction = null);
    Task<ConnectionDiagnosticReport> RunFtpDiagnosticsAsync(FtpDiagnosticRequest request, Action<ProgressEventArgs>? progressAction = null);
}
