using System.Collections;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The session of the reverse tunnel component (the sync half's SshTunnelSession): a client
	/// session that asks the server to forward a remote port ("tcpip-forward") and keeps, by
	/// forwarded port, the local host and port the forwarded connections go to.
	/// </summary>
	internal class TunnelSession : SshSession3
	{
		/// <summary>SSH_MSG_GLOBAL_REQUEST and its success and failure replies.</summary>
		private const byte MsgGlobalRequest = 80;
		private const byte MsgRequestSuccess = 81;
		private const byte MsgRequestFailure = 82;
		private const int ErrorForwarding = 1007;

		protected internal Hashtable localHostsByPort = new Hashtable();
		protected internal Hashtable localPortsByPort = new Hashtable();
		protected internal Hashtable remoteHostsByPort = new Hashtable();

		public TunnelSession(object owner, object context) : base(owner, context)
		{
		}

		/// <summary>
		/// ForwardPort: asks the server to forward the remote host and port; with port 0 the
		/// server chooses the port and the mappings are kept under the chosen one.
		/// </summary>
		public async Task ForwardPortAsync(string remoteHost, int remotePort, string localHost, int localPort)
		{
			// A port that already has a local host mapping is rejected before anything is sent.
			if (localHostsByPort[remotePort] is string)
			{
				throw new SshException(ErrorForwarding, "The forwarding port already exists.");
			}
			int forwardedPort = remotePort;
			Packet request = ToPacket(MsgGlobalRequest);
			request.WriteString("tcpip-forward");
			request.WriteBoolean(true);
			request.WriteString(remoteHost);
			request.WriteUInt32(remotePort);
			Packet reply = await ReadPayloadAsync(request, new byte[] { MsgRequestSuccess, MsgRequestFailure }).ConfigureAwait(false);
			if (ReadMessageType(reply) != MsgRequestSuccess)
			{
				throw new SshException(ErrorForwarding, "Peer rejected tcpip-forward request.");
			}
			if (remotePort == 0)
			{
				forwardedPort = reply.ReadInt32();
			}
			localHostsByPort[forwardedPort] = localHost;
			localPortsByPort[forwardedPort] = localPort;
			remoteHostsByPort[forwardedPort] = remoteHost;
			await ConnectAsync("TunnelConnected", 0, "SSH Reverse Tunnel on port " + forwardedPort.ToString() + " established.", "", GetCancellationToken()).ConfigureAwait(false);
		}

		/// <summary>
		/// CancelForwardPort: the server stops forwarding the remote host and port; the mappings are
		/// dropped only after it confirms.
		/// </summary>
		public async Task CancelForwardAsync(string remoteHost, int remotePort)
		{
			Packet request = ToPacket(MsgGlobalRequest);
			request.WriteString("cancel-tcpip-forward");
			request.WriteBoolean(true);
			request.WriteString(remoteHost);
			request.WriteUInt32(remotePort);
			Packet reply = await ReadPayloadAsync(request, new byte[] { MsgRequestSuccess, MsgRequestFailure }).ConfigureAwait(false);
			if (ReadMessageType(reply) != MsgRequestSuccess)
			{
				throw new SshException(ErrorForwarding, "Peer rejected cancel-tcpip-forward request.");
			}
			localHostsByPort.Remove(remotePort);
			localPortsByPort.Remove(remotePort);
			remoteHostsByPort.Remove(remotePort);
		}
	}
}
