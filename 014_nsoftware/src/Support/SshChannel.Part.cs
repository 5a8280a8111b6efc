using System;

namespace AeadCiphers
{
	/// <summary>
	/// The part of SshChannel that SshSession drives: channel ids, the two flow-control windows,
	/// send blocking, queued outgoing data, idle timeouts and the record (line) mode of incoming
	/// data. In the session's terms the local window is the window this end grants (used up by
	/// incoming data, refilled by the WINDOW_ADJUST we send) and the remote window is the one the
	/// peer grants (used up by our data, refilled by its WINDOW_ADJUST). The obfuscated members
	/// are the names some callers use for the named ones.
	/// </summary>
	internal partial class SshChannel
	{
		private int blockFlags;
		private int bytesSent;
		private bool acceptData = true;
		private int idleTimeout;
		private long idleDeadline;
		private readonly ByteQueue2 pendingOutput = new ByteQueue2();
		private bool remoteConfirmed;

		/// <summary>Incoming data is kept in the channel buffer rather than handed on.</summary>
		public bool BufferData;

		/// <summary>The channel is a forwarded (tunnel) channel.</summary>
		public bool IsForwarded;

		public void SetForwarded(bool value) { IsForwarded = value; }

		#region ids and setup
		/// <summary>This end's channel number.</summary>
		public int GetChannelId() { return localId; }
		/// <summary>The key of the channel in the session's channel table.</summary>
		public string GetId() { return localId.ToString(); }
		public string GetChannelIdString() { return GetId(); }
		public int _0y() { return localId; }
		public int GetRemoteChannelId() { return remoteId; }
		public void SetRemoteId(int value) { remoteId = value; remoteConfirmed = true; }

		/// <summary>Sets this end's channel number, receive window and maximum packet size.</summary>
		public void Initialize(int id, int window, int maxPacket)
		{
			localId = id;
			localWindow = window;
			localPacketLimit = maxPacket;
		}

		/// <summary>Takes the peer's channel number, window and maximum packet size (open confirmation).</summary>
		public void SetRemoteInfo(int id, long window, int maxPacket)
		{
			remoteId = id;
			remoteWindow = (int)Math.Min(int.MaxValue, window);
			remotePacketLimit = maxPacket;
			remoteConfirmed = true;
		}

		/// <summary>The channel is opened but not yet confirmed by the peer.</summary>
		public bool IsPending() { return !remoteConfirmed && !IsClosed(); }

		/// <summary>The channel has been closed (or is not attached to a session).</summary>
		public bool IsClosed() { return IsCloseSent() || GetHost() == null; }
		public bool IsChannelClosed() { return IsClosed(); }

		/// <summary>The session the channel belongs to.</summary>
		protected internal SshSession GetSession() { return GetHost(); }
		public ConnectionBase GetConnection() { return GetHost(); }

		public string GetChannelCharset()
		{
			SshSession s = GetHost();
			return s == null ? "UTF-8" : s.GetCharset();
		}
		#endregion

		#region windows and sending
		/// <summary>The window this end grants, sent in the open confirmation.</summary>
		public int GetLocalWindowSize() { return (int)Math.Min(int.MaxValue, localWindow); }
		public int GetLocalMaxPacket() { return localPacketLimit; }
		/// <summary>The peer's window: how much may still be sent.</summary>
		public long _ZLe() { return remoteWindow; }
		public int GetRemoteWindowSize() { return remoteWindow; }
		public void AddRemoteWindow(long count) { remoteWindow = (int)Math.Min(int.MaxValue, remoteWindow + count); }
		public void AddLocalWindow(int count) { localWindow += count; }

		/// <summary>
		/// How much of <paramref name="requested"/> can go in one data packet now: bounded by the
		/// peer's maximum packet (or <paramref name="fallbackMaxPacket"/> when it gave none) and by
		/// the peer's window.
		/// </summary>
		public int GetSendSize(int requested, int fallbackMaxPacket)
		{
			int packet = remotePacketLimit > 0 ? remotePacketLimit : fallbackMaxPacket;
			return Math.Max(0, Math.Min(requested, Math.Min(packet, remoteWindow)));
		}

		public int GetBlockFlags() { return blockFlags; }
		public void SetBlockFlags(int value) { blockFlags = value; }
		/// <summary>Nothing blocks sending (window, key exchange, socket).</summary>
		public bool IsWritable() { return blockFlags == 0 && !IsClosed(); }

		public int GetBytesSent() { return bytesSent; }
		public void SetBytesSent(int value) { bytesSent = value; }

		public void SendData(byte[] data, int offset, int length) { SendDataRange(data, offset, length); }
		public void Send(byte[] data) { SendData(data); }
		public void SendBytes(byte[] data, int offset, int length) { SendDataRange(data, offset, length); }
		public void SendReply(DataEventArgs reply) { SendPacket(reply); }

		/// <summary>Grants the peer more window (a WINDOW_ADJUST of <paramref name="count"/> bytes).</summary>
		public void SendWindowAdjust(int count)
		{
			SshSession s = GetHost();
			if (s == null || count <= 0) return;
			DataEventArgs packet = SshSession.NewPacket(93);
			packet.WriteInt(remoteId);
			packet.WriteInt(count);
			s.SendPacket(packet);
			localWindow += count;
		}

		/// <summary>Data held back until the peer's window opens, in order.</summary>
		public void QueueData(byte[] data, int offset, int length) { lock (pendingOutput) pendingOutput.Write(data, offset, length); }
		public byte[] GetPendingData() { lock (pendingOutput) return pendingOutput.ToArray(); }
		public int GetPendingLength() { lock (pendingOutput) return pendingOutput.GetLength(); }
		public bool HasQueuedData() { return GetPendingLength() > 0; }
		public void RemovePending(int count) { lock (pendingOutput) pendingOutput.Remove(0, count); }
		#endregion

		#region incoming data
		public bool GetAcceptData() { return acceptData; }

		/// <summary>
		/// Stops or resumes the flow of incoming data; resuming grants the peer a full window
		/// again when it has run low.
		/// </summary>
		public void SetAcceptData(bool value)
		{
			acceptData = value;
			SetWindowAdjustEnabled(value);
		}

		/// <summary>Fixed-size records (bytes per event); 0 delivers data as it comes.</summary>
		public int GetRawMode() { return GetReadChunkSize(); }
		public void OnRawData(byte[] data) { ProcessIncomingData(data); }

		/// <summary>Records ending with the data EOL, or cut at the maximum data length.</summary>
		public void OnLineData(byte[] data) { ProcessDelimitedData(data); }
		public string GetDataEol() { return GetDelimiter(); }
		public void SetDataEol(string value) { SetDelimiter(value ?? ""); }
		public bool GetDataEolFound() { return WasLastReadMatched(); }
		public bool GetDataType() { return WasLastReadMatched(); }
		public int GetMaxDataLength() { return GetReadLimit(); }
		public void SetMaxDataLength(int value) { SetReadLimit(value); }

		/// <summary>Data of a forwarded channel goes to the session like any channel data.</summary>
		public void OnForwardedData(DataEventArgs packet)
		{
			SshSession s = GetHost();
			if (s != null) s.NotifyChannelRequest(this, packet);
		}

		/// <summary>A whole SFTP packet read from the channel; subclasses that speak SFTP take it.</summary>
		protected internal virtual void OnDataReceived(DataEventArgs packet) { }

		public int GetIdleTimeout() { return idleTimeout; }
		public void SetIdleTimeout(int seconds) { idleTimeout = seconds; }
		public long GetIdleDeadline() { return idleDeadline; }
		public void SetIdleDeadline(long value) { idleDeadline = value; }
		#endregion
	}

	internal partial class ReverseTunnelChannel
	{
		/// <summary>The channel id as text (the public SSHRTChannel's ChannelId).</summary>
		public new string GetChannelId() { return GetId(); }

		/// <summary>The service (channel type) of the channel.</summary>
		public string GetService() { return GetChannelType(); }
	}
}
