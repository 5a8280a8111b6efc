using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// A connection a plain SecureServer accepted (the sync twin's TlsConnection): it reports its
	/// notifications to the server under its connection id. The SSH servers create their own
	/// sessions instead (SshServer.CreateConnection), so this is the listener's generic connection.
	/// </summary>
	internal class ClientConnection : SshConnectionBase
	{
		private readonly SecureServer host;
		private readonly string connectionId;
		private SecurityOptions securityOptions;

		internal ClientConnection(SecureServer owner, Socket socket, object context, string connectionId) : base(null, socket, context)
		{
			host = owner;
			this.connectionId = connectionId;
		}

		public string GetConnectionId() { return connectionId; }

		/// <summary>The server's TLS session cache (kept; no TLS is started).</summary>
		public void SetSecurityOptions(SecurityOptions options) { securityOptions = options; }
		/// <summary>The state a connection starts serving with (the sync ResetState): no TLS handshake to watch.</summary>
		public void ResetState() { }

		public override Task OnConnectedAsync(int code, string description) { return host.RemoveClientAsync(connectionId, code, description); }
		public override Task DeliverAsync(byte[] data, bool isFinal) { return host.SendBytesToClientAsync(connectionId, data, isFinal); }
		public override Task OnDisconnectedAsync(int code, string description) { return host.RemoveSocketAsync(connectionId, code, description); }
		public override Task ConnectRequestAsync(int code, string description, CancellationToken cancellationToken) { return host.SendLineToClientAsync(connectionId, code, description); }
	}
}
