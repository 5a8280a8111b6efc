/*
 * Probes TCP reachability of a host and port, and classifies a SQL Server connection string's
 * endpoint. CheckSqlServerAsync parses the string, skips probing for local endpoints, then runs
 * IsPortOpenAsync. Each result carries the elapsed milliseconds since the check started, parsing
 * included.
 */
using AlveTro.Common.Helper;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace AlveTro.Common.Services
{
	public sealed record ReachabilityResult(
		Reachability Status,
		string Host,
		int Port,
		int ElapsedMs)
	{
		public bool IsUnreachable => Status == Reachability.Unreachable;
	}
	public sealed class NetworkReachabilityService : INetworkReachabilityService
	{
		/// <summary>
		/// Any connect failure, timeout or cancellation yields false rather than an exception. A
		/// blank host returns false without connecting.
		/// </summary>
		public async Task<bool> IsPortOpenAsync(string host, int port, int timeoutMs, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrWhiteSpace(host))
				return false;
			try
			{
				using var client = new TcpClient();
				// The connect attempt stops at whichever comes first: the timeout or the caller's
				// cancellation.
				using var timeout = new CancellationTokenSource(timeoutMs);
				using var linked = CancellationTokenSource
					.CreateLinkedTokenSource(timeout.Token, cancellationToken);
				await client.ConnectAsync(host, port, linked.Token);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public async Task<ReachabilityResult> CheckSqlServerAsync(string connectionString, int timeoutMs = 3000, CancellationToken cancellationToken = default)
		{
			long startedAt = Environment.TickCount64;
			SqlServerEndpoint endpoint;
			// An unparsable string gives Inconclusive with an empty host and port 0.
			if (SqlServerEndpointParser.Parse(connectionString) is { } parsed)
				endpoint = parsed;
			else
				return new(Reachability.Inconclusive, String.Empty, 0, ElapsedMs: (int)(Environment.TickCount64 - startedAt));

			// Local endpoints are reported as Inconclusive without any probe.
			if (endpoint.IsLocal)
				return new ReachabilityResult(Reachability.Inconclusive, endpoint.Host, endpoint.Port, ElapsedMs: (int)(Environment.TickCount64 - startedAt));

			if (await IsPortOpenAsync(endpoint.Host, endpoint.Port, timeoutMs,cancellationToken))
				return new ReachabilityResult(Reachability.Reachable, endpoint.Host, endpoint.Port, ElapsedMs: (int)(Environment.TickCount64 - startedAt));

			// A failed probe on a named instance is reported as Inconclusive, not Unreachable.
			if (endpoint.IsNamedInstance)
				return new ReachabilityResult(Reachability.Inconclusive, endpoint.Host, endpoint.Port, ElapsedMs: (int)(Environment.TickCount64 - startedAt));

			// Only a non-local, non-named endpoint whose port did not answer reaches Unreachable.
			return new ReachabilityResult(Reachability.Unreachable, endpoint.Host, endpoint.Port, ElapsedMs: (int)(Environment.TickCount64 - startedAt));
		}
	}
}
