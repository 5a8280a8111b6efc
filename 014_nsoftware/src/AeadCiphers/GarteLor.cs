using System;
namespace AeadCiphers {
	/// <summary>
	/// A connection with flow control in both directions: data from the SSH channel is queued and sent over
	/// the connection, and data received on the connection is queued and delivered to the SSH channel.
	/// </summary>
	internal abstract class FlowControlledChannel : ConnectionBase {
		public const int StateClosed = 0;
		public const int StateOpen = 1;
		public const int DefaultWindowSize = 16777216;
		public const int DefaultTimeout = 60;
		private bool sending;
		private int openState;

		protected internal abstract void NotifyWindowChanged(bool canAccept);
		protected internal abstract void SendData(byte[] data);

		private ByteQueue2 incomingQueue = new ByteQueue2();
		private ByteQueue2 outgoingQueue = new ByteQueue2();
		private int windowSize = 16777216;
		private int timeout = 60;
		private bool sendEnabled = true;
		private bool receiveEnabled = true;
		public FlowControlledChannel(object owner, object syncRoot) : base(owner, syncRoot) {
		}
		/// Sets whether this channel is open for forwarding.
		public void SetOpenState(bool open) {
			if (open) {
				openState = StateOpen;
				return;
			}
			openState = StateClosed;
		}
		/// Whether this channel is open for forwarding.
		public bool IsOpen() {
			return openState == StateOpen;
		}
		/// Sets the maximum amount of data that may be queued in each direction. The default value is 16777216 bytes.
		public void SetWindowSize(int size) {
			windowSize = size;
		}
		/// Gets the maximum amount of data that may be queued in each direction. The default value is 16777216 bytes.
		public int GetWindowSize() {
			return windowSize;
		}
		/// Gets or sets a timeout in seconds for internal data transfer operations. The default value is 60.
		public override int GetTimeout() {
			return timeout;
		}
		public override void SetTimeout(int seconds) {
			timeout = seconds;
		}
		/// Whether received data may be delivered to the SSH channel.
		public bool IsReceiveEnabled() {
			return receiveEnabled;
		}
		public void SetReceiveEnabled(bool enabled) {
			lock (SyncRoot) {
				receiveEnabled = enabled;
			}
		}
		/// Whether queued data may be sent over the connection.
		public bool IsSendEnabled() {
			return sendEnabled;
		}
		public void SetSendEnabled(bool enabled) {
			sendEnabled = enabled;
		}
		/// Writes data from the SSH channel to the outgoing queue.
		private void EnqueueSend(byte[] data) {
			lock (outgoingQueue) {
				outgoingQueue.Append(data);
			}
		}
		// Writes data received on the connection to the incoming queue.
		private void EnqueueReceive(byte[] data) {
			lock (incomingQueue) {
				incomingQueue.Append(data);
			}
		}
		/// Returns how much data the SSH channel can still take.
		protected internal virtual int GetRemoteWindowSize() {
			return 0;
		}
		/// Sends the data queued from the SSH channel over the connection.
		protected internal virtual void SendPending() {
			// This guard stops a nested call from sending the same queued bytes twice.
			if (sending) {
				return;
			}
			if (IsConnected() && sendEnabled) {
				sending = true;
				byte[] data = null;
				int sent;
				lock (outgoingQueue) {
					data = outgoingQueue.ToArray();
				}
				// The whole queue is taken at once and sent assumes full success. On error 135
				// only the number of bytes actually accepted is trimmed, and sending stops until
				// it is enabled again.
				sent = data.Length;
				try {
					if ((null != data) && (0 != data.Length)) {
						Write(data);
					}
				} catch (EngineException error) {
					if (135 == error.GetErrorCode()) {
						sendEnabled = false;
						sent = GetBytesWritten();
					} else {
						throw error;
					}
				}
				finally {
					sending = false;
				}
				lock (outgoingQueue) {
					// If everything was sent, the queue is cleared. Otherwise only the sent prefix
					// is removed. Example: with 300 queued and 100 sent, 200 remain.
					if (sent == outgoingQueue.GetLength()) {
						outgoingQueue.Clear();
					} else {
						outgoingQueue.Remove(0, sent);
					}
				}
				// The SSH channel is asked to accept more data only while the outgoing queue is
				// below the window size. This is the back-pressure toward the server.
				NotifyWindowChanged((outgoingQueue.GetLength() < windowSize));
			}
		}
		/// Delivers the data received on the connection to the SSH channel.
		protected internal virtual void DeliverPending() {
			if (receiveEnabled) {
				byte[] data = null;
				int delivered = -1;
				try {
					lock (incomingQueue) {
						data = incomingQueue.ToArray();
						delivered = data.Length;
					}
					if ((null != data) && (0 != data.Length)) {
						SendData(data);
					}
				} catch (EngineException error) {
					if (135 == error.GetErrorCode()) {
						receiveEnabled = false;
						// On error 135, only the remote window's worth counts as delivered, and
						// delivery stops until OnChannelReady enables it again.
						delivered = GetRemoteWindowSize();
					} else {
						throw error;
					}
				}
				lock (incomingQueue) {
					incomingQueue.Remove(0, delivered);
				}
				// Reading on the connection resumes once the incoming queue drops below the window
				// size.
				if ((incomingQueue.GetLength() < windowSize) && (IsConnected() && !IsReceiving())) {
					SetReceiving(true);
				}
			}
		}
		// Moves queued data in both directions, the fuller queue first.
		public void Pump() {
			// The fuller queue is drained first so the larger backlog gets relief before the other
			// direction adds to it.
			if (outgoingQueue.GetLength() > incomingQueue.GetLength()) {
				SendPending();
				DeliverPending();
				return;
			}
			DeliverPending();
			SendPending();
		}
		// Queues data from the SSH channel for sending over the connection.
		public void WriteData(byte[] data) {
			// Data is also queued while the connection is still being set up, so bytes that arrive
			// before the local connect finishes are not lost.
			if (IsConnected() || IsConnecting()) {
				EnqueueSend(data);
				NotifyWindowChanged((outgoingQueue.GetLength() < windowSize));
			}
		}
		/// Whether the outgoing queue is empty.
		public bool HasNoPendingSend() {
			return outgoingQueue.GetLength() == 0;
		}
		/// Whether the incoming queue is empty.
		public bool HasNoPendingReceive() {
			return incomingQueue.GetLength() == 0;
		}
		public override void OnDataReceived(byte[] data, bool endOfData) {
			EnqueueReceive(data);
			// Reading is paused when the incoming queue goes over the window size. It resumes in
			// DeliverPending when the queue drops below it again.
			if ((incomingQueue.GetLength() > windowSize) && (IsConnected() && IsReceiving())) {
				SetReceiving(false);
			}
			base.OnDataReceived(data, endOfData);
		}
		public override void OnChannelOpened() {
			SetSendEnabled(true);
			base.OnChannelOpened();
		}
		internal override void OnPumpTick(int interval) {
			base.OnPumpTick(interval);
			Pump();
		}
	}
}
namespace AeadCiphers {
	internal class ForwardingChannel : FlowControlledChannel {
		private SshChannel channel;
		private SshTunnelSession session;
		/// This constructor takes the SSH channel to operate over
		/// and the SSH tunnel session that this channel belongs to.
		public ForwardingChannel(object owner, object syncRoot, SshChannel channel, SshTunnelSession session) : base(owner, syncRoot) {
			SetOwners(channel, session);
			_MtF(StateClosed);
		}
		public void SetOwners(SshChannel channel, SshTunnelSession session) {
			this.channel = channel;
			this.session = session;
		}
		public SshChannel GetChannel() {
			return channel;
		}
		protected internal bool IsSessionReady() {
			return (session != null && session.IsKexComplete() && !session.IsRenegotiating());
		}
		protected internal override int GetRemoteWindowSize() {
			if (null != channel) {
				return channel.GetBytesSent();
			}
			return StateClosed;
		}

		protected internal override void NotifyWindowChanged(bool canAccept) {
			if ((channel != null) && !channel.IsClosed()) {
				if (channel.GetAcceptData() != canAccept) {
					channel.SetAcceptData(canAccept);
				}
			}
		}

		protected internal override void DeliverPending() {
			// Delivery waits during key exchange or renegotiation, and while the SSH channel is
			// closed. The data stays queued.
			if ((session != null) && session.GetKeyExchangeInProgress()) {
				return;
			}
			if ((channel == null) || channel.IsClosed() || !IsSessionReady()) {
				return;
			}
			base.DeliverPending();
		}
		protected internal override void SendData(byte[] data) {
			if ((channel == null) || channel.IsClosed()) {
				return;
			}
			channel.SendData(data);
		}
		public override void OnStatusChanged(int code, string description) {
			base.OnStatusChanged(code, description);
			// Only failures while not connected reach the session's error event.
			if ((0 != code) && !IsConnected()) {
				session.OnError(code, description);
			}
		}
	}
}
namespace AeadCiphers {
	/// An SSH channel opened by the server for a forwarded (reverse tunnel) connection. It holds the
	/// addresses reported by the server and the local destination the connection is relayed to.
	internal partial class ReverseTunnelChannel : SshChannel {
		private int originPort;
		private int connectedPort;
		private int localPort;
		private string originHost = "";
		private string connectedHost = "";
		private string localHost = "";
		internal ReverseTunnelChannel(SshSession session, string channelType, string channelName) : base(session, channelType, channelName) {
		}
		public override object Clone() {
			throw new EngineException(702, "Clone is not supported by SSHRTChannel.");
		}
		/// The first address reported by the server for the forwarded connection.
		public string GetOriginHost() {
			return originHost;
		}
		public void SetOriginHost(string host) {
			originHost = host;
		}
		/// The first port reported by the server for the forwarded connection.
		public int GetOriginPort() {
			return originPort;
		}
		public void SetOriginPort(int port) {
			originPort = port;
		}
		/// The second address reported by the server for the forwarded connection.
		public string GetConnectedHost() {
			return connectedHost;
		}
		public void SetConnectedHost(string host) {
			connectedHost = host;
		}
		/// The second port reported by the server for the forwarded connection.
		public int GetConnectedPort() {
			return connectedPort;
		}
		public void SetConnectedPort(int port) {
			connectedPort = port;
		}
		/// The local host that the forwarded connection is relayed to.
		public string GetLocalHost() {
			return localHost;
		}
		public void SetLocalHost(string host) {
			localHost = host;
		}
		/// The local port that the forwarded connection is relayed to.
		public int GetLocalPort() {
			return localPort;
		}
		public void SetLocalPort(int port) {
			localPort = port;
		}
	}
}
namespace AeadCiphers {
	internal class TunnelSessionHandler : SshServer {
		public TunnelSessionHandler(object owner, object syncRoot) : base(owner, syncRoot) {
		}
	}
	/// Block, key and MAC sizes of the supported SSH algorithms.
	internal partial class AlgorithmSizes {
		public static int GetCipherBlockSize(string algorithm) {
			if (algorithm.Equals("aes256-cbc") || algorithm.Equals("aes256-ctr") || algorithm.Equals("aes192-cbc") || algorithm.Equals("aes192-ctr") || algorithm.Equals("aes128-cbc") || algorithm.Equals("aes128-ctr")) {
				return 16;
			}
			if (algorithm.Equals("3des-cbc") || algorithm.Equals("3des-ctr")) {
				return 8;
			}
			if (algorithm.Equals("cast128-cbc")) {
				return 8;
			}
			if (algorithm.Equals("blowfish-cbc")) {
				return 8;
			}
			if (algorithm.Equals("arcfour") || algorithm.Equals("arcfour128") || algorithm.Equals("arcfour256")) {
				return 0;
			}
			if (algorithm.Equals("aes128-gcm@openssh.com") || algorithm.Equals("aes256-gcm@openssh.com") || algorithm.Equals("AEAD_AES_128_GCM") || algorithm.Equals("AEAD_AES_256_GCM")) {
				return 12;
			}
			if (algorithm.Equals("chacha20-poly1305@openssh.com")) {
				return 8;
			}
			string message = ("Cipher algorithm \"" + algorithm) + "\" not supported.";
			throw new EngineException(1005, message);
		}
		public static int GetCipherKeySize(string algorithm) {
			if (algorithm.Equals("aes256-cbc") || algorithm.Equals("aes256-ctr") || algorithm.Equals("aes256-gcm@openssh.com") || algorithm.Equals("AEAD_AES_256_GCM")) {
				return 32;
			}
			if (algorithm.Equals("aes192-cbc") || algorithm.Equals("aes192-ctr")) {
				return 24;
			}
			if (algorithm.Equals("aes128-cbc") || algorithm.Equals("aes128-ctr") || algorithm.Equals("aes128-gcm@openssh.com") || algorithm.Equals("AEAD_AES_128_GCM")) {
				return 16;
			}
			if (algorithm.Equals("3des-cbc") || algorithm.Equals("3des-ctr")) {
				return 24;
			}
			if (algorithm.Equals("cast128-cbc")) {
				return 16;
			}
			if (algorithm.Equals("blowfish-cbc")) {
				return 16;
			}
			if (algorithm.Equals("arcfour") || algorithm.Equals("arcfour128")) {
				return 16;
			}
			if (algorithm.Equals("arcfour256")) {
				return 32;
			}
			if (algorithm.Equals("chacha20-poly1305@openssh.com")) {
				return 64;
			}
			string message = ("Cipher algorithm \"" + algorithm) + "\" not supported.";
			throw new EngineException(1005, message);
		}
		public static int GetMacSize(string algorithm, bool truncated) {
			if (algorithm.StartsWith("hmac-sha1", StringComparison.Ordinal)) {
				if (!truncated) {
					return 20;
				}
				return 16;
			}
			if (algorithm.StartsWith("hmac-md5", StringComparison.Ordinal)) {
				return 16;
			}
			if (algorithm.StartsWith("hmac-sha2-256", StringComparison.Ordinal)) {
				return 32;
			}
			if (algorithm.StartsWith("hmac-sha2-512", StringComparison.Ordinal)) {
				return 64;
			}
			if (algorithm.StartsWith("hmac-ripemd160", StringComparison.Ordinal)) {
				return 20;
			}
			if (algorithm.StartsWith("umac-", StringComparison.Ordinal)) {
				return 16;
			}
			string message = ("HMAC algorithm \"" + algorithm) + "\" not supported.";
			throw new EngineException(1005, message);
		}
		public AlgorithmSizes() {
		}
	}
}
