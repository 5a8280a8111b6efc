using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The names the SSH tunnel server engine (SshSession, the sync twin's SshTunnelClient) calls
	/// on its SSH client session (ServiceProxy), each the session call the sync twin makes in the
	/// same place: the channels it opens for each local connection.
	/// </summary>
	partial class SshSessionBase
	{

		// A local connection's channel: created, then opened to the forward target.
		/// <summary>A direct-streamlocal channel (CreateDirectStreamChannel).</summary>
		public Task<SshChannel2> _G7E() { return OpenStreamLocalAsync(); }
		/// <summary>A direct-tcpip channel (CreateDirectTcpChannel).</summary>
		public Task<SshChannel2> _4lb() { return OpenDirectTcpipAsync(); }
		/// <summary>Opens a direct-streamlocal channel to the socket path (OpenStreamLocalChannel).</summary>
		public Task OpenStreamLocalChannelAsync(SshChannel2 channel, string socketPath, string originHost, int originPort) { return SendChannelMessageAsync(channel, new object[] { socketPath, originHost, originPort }); }
	}

	partial class SshSession3
	{
	}
}
