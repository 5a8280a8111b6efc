/*
 * Holds the state of one SSH channel inside a session: channel ids, flow-control windows, packet
 * limits, EOF and close flags, and two byte queues. Incoming bytes enter through
 * ProcessIncomingData or ProcessDelimitedData, which buffer them and pass them to the owning
 * session's NotifyChannelRequest in fixed-size, whole-buffer or delimiter-split pieces. Outgoing
 * data and control packets go back out through the owning session. Close clears that session
 * reference, so later calls that check for null send nothing. Only receiveBuffer is guarded by
 * locks, taken on the buffer itself; incomingBuffer and the window counters are not locked.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace AeadCiphers
{
	/// <summary>
	/// A channel as it is represented within the SSH protocol.
	/// </summary>
	/// <remarks>
	/// This class encapsulates the concepts of an SSH channel. An SSH connection
	/// (represented by the <see cref="T:AeadCiphers.SshSession"/> class) may have multiple
	/// channels going at any one time, each having its own type and state. This class
	/// also provides methods for modifying and handling each channel.
	/// </remarks>
	internal partial class SshChannel : ArgumentBase
	{
        /// <summary>
        /// Values 0, 1, 2 and 4 are powers of two (or zero), so they can be OR-ed together as bit
        /// flags.
        /// </summary>
        public const int FlagNone = 0;

        public const int FlagOpen = 1;

        public const int FlagClosing = 2;

        public const int FlagClosed = 4;

		// the session this channel belongs to
		private SshSession session;

		// some channel management variables
		private string channelType;
		/// <summary>
		/// Assigned by SetRemoteParameters, while remoteId is assigned by SetLocalParameters; the
		/// setters do not store into the fields their names suggest.
		/// </summary>
		private int localId;
		private int remoteWindow;
		private int remotePacketLimit;
		private int remoteId;
		/// <summary>
		/// Held as a long. It bounds GetMaxSendSize and ComputeSendLength, drops through
		/// ConsumeLocalWindow and rises through AddLocalWindow, with no floor kept here.
		/// </summary>
		private long localWindow;
		private int localPacketLimit;
		private bool eofSent;
		private bool closeSent;
		// receive or pass individual packets
		private int readChunkSize; // when not 0 force events to be passed as packets of this length
		/// <summary>
		/// True only while ProcessIncomingData runs, so SetReadChunkSize called from a handler does
		/// not start a nested delivery loop. The running loop uses the new size on its next pass.
		/// </summary>
		private bool processingIncoming;
		
		private int windowAdjustCount;
		private long timeoutTicks;
		private int requestCount;
		private int pendingStatus;
		private bool lastReadMatched;
		private int readLimit;

		public bool active;
		public long GetTimeoutTicks()
		{
			return timeoutTicks;
		}
		public void SetTimeoutTicks(long value)
		{
			timeoutTicks = value;
		}
		public int GetWindowAdjustCount()
		{
			return windowAdjustCount;
		}
		public void SetWindowAdjustCount(int value)
		{
			windowAdjustCount = value;
		}
		public int GetReadLimit()
		{
			return readLimit;
		}
		public void SetReadLimit(int value)
		{
			readLimit = value;
		}
		public string GetDelimiter()
		{
			return delimiter;
		}
		public bool WasLastReadMatched()
		{
			return lastReadMatched;
		}
		public void SetDelimiter(string value)
		{
			delimiter = value;
		}
		/// <summary>
		/// Used by the parent SshSession class to pass data to this channel.
		/// </summary>
		public void ProcessIncomingData(byte[] data)
		{
			processingIncoming = true;
			try
			{
				if (data != null)
				{
					if (data.Length != 0)
					{
						incomingBuffer.Append(data);
					}
				}
				// One args object is reused for every event and cleared and rewound before each
				// notification, so its contents change on the next pass.
				DataEventArgs args = new DataEventArgs();
				// With readChunkSize 4 and 10 bytes buffered, handlers get 4 bytes, then 4 more,
				// and 2 bytes wait for the next call. With readChunkSize 0, the whole buffer goes
				// out in one event.
				while (true)
				{
					if (incomingBuffer.GetLength() < readChunkSize)
					{
						break;
					}
					if (incomingBuffer.GetLength() <= 0)
					{
						break;
					}
					if (readChunkSize > 0)
					{
						data = incomingBuffer.Slice(0, readChunkSize);
						incomingBuffer = incomingBuffer.Remove(0, readChunkSize);
					}
					else
					{
						data = incomingBuffer.ToArray();
						incomingBuffer.Clear();
					}
					args.Clear();
					args.WriteBlob(data);
					args.Rewind();
					// Without a session the bytes are still removed from the buffer, but no
					// handler sees them.
					if (session != null)
					{
						session.NotifyChannelRequest(this, args);
					}
				}
			}
			finally
			{
				// Reset in finally so that, even after a handler throws, later SetReadChunkSize
				// calls can flush the buffer again.
				processingIncoming = false;
			}
		}
		public void ProcessDelimitedData(byte[] data)
		{
			if (data != null)
			{
				if (data.Length != 0)
				{
					incomingBuffer.Append(data);
				}
			}
			// An empty delimiter leaves array null, so num stays -1 and only readLimit can split
			// the data.
			byte[] array = ((delimiter.Length > 0) ? BufferHelper.GetBytes(delimiter) : null);
			DataEventArgs args = new DataEventArgs();
			bool flag;
			while (true)
			{
				int num;
				if (array != null)
				{
					num = incomingBuffer.IndexOf(array);
				}
				else
				{
					num = -1;
				}
				int num2 = num;
				// A match counts only if the delimiter starts within readLimit bytes, or if
				// readLimit is 0 or less. With readLimit 5, delimiter CR LF and buffer "abc" CR LF
				// "xyz", the match is at 3: "abc" is delivered and 5 bytes are removed, leaving
				// "xyz".
				flag = num2 >= 0 && (readLimit <= 0 || num2 <= readLimit);
				if (flag)
				{
					data = incomingBuffer.Slice(0, num2);
					incomingBuffer = incomingBuffer.Remove(0, num2 + array.Length);
				}
				else
				{
					if (readLimit <= 0)
					{
						break;
					}
					// With no match, a readLimit piece is cut only once the buffer also holds room
					// for a delimiter starting at readLimit. With readLimit 5 and a 2-byte
					// delimiter, 6 unmatched bytes wait; at 7 bytes the first 5 are delivered.
					if (incomingBuffer.GetLength() < readLimit + ((array != null) ? array.Length : 0))
					{
						break;
					}
					if (incomingBuffer.GetLength() > readLimit)
					{
						data = incomingBuffer.Slice(0, readLimit);
						incomingBuffer = incomingBuffer.Remove(0, readLimit);
					}
					else
					{
						data = incomingBuffer.ToArray();
						incomingBuffer.Clear();
					}
				}
				// Exposed through WasLastReadMatched, so a handler can tell a delimiter-terminated
				// piece (delimiter stripped) from one cut at readLimit.
				lastReadMatched = flag;
				args.Clear();
				args.WriteBlob(data);
				args.Rewind();
				if (session != null)
				{
					session.NotifyChannelRequest(this, args);
				}
			}
		}
		public int GetReadChunkSize()
		{
			return readChunkSize;
		}
		/// <summary>
		/// Changing the size flushes already buffered bytes at once under the new size, unless the
		/// call comes during delivery.
		/// </summary>
		public void SetReadChunkSize(int value)
		{
			readChunkSize = value;
			if (!processingIncoming)
			{
				ProcessIncomingData(null);
			}
		}
		private string description = "";
		private AeadCiphers.ByteQueue2 receiveBuffer = new AeadCiphers.ByteQueue2();
		private bool windowAdjustEnabled = true;
		private AeadCiphers.ByteQueue2 incomingBuffer = new AeadCiphers.ByteQueue2();
		private string delimiter = "";
		internal SshChannel(SshSession owner, string type, string channelDescription)
		{
			session = owner;
			channelType = type;
			description = channelDescription;
		}
		public void SetRemoteParameters(int id, int window, int packetLimit)
		{
			localId = id;
			remotePacketLimit = packetLimit;
			remoteWindow = window;
		}
		public void SetLocalParameters(int id, long window, int packetLimit)
		{
			remoteId = id;
			localPacketLimit = packetLimit;
			localWindow = window;
		}
		public bool HasBufferedData()
		{
			lock (receiveBuffer)
			{
				return receiveBuffer.GetLength() > 0;
			}
		}
		public int GetBufferedCount()
		{
			lock (receiveBuffer)
			{
				return receiveBuffer.GetLength();
			}
		}
		public byte[] ReadBufferedBytes()
		{
			lock (receiveBuffer)
			{
				return receiveBuffer.ToArray();
			}
		}
		public void AppendReceivedData(byte[] data, int offset, int length)
		{
			lock (receiveBuffer)
			{
				receiveBuffer.Write(data, offset, offset + length);
			}
		}
		/// <summary>
		/// A count equal to the buffered length clears the queue; any other count removes that many
		/// bytes from the front.
		/// </summary>
		public void DiscardBufferedData(int count)
		{
			lock (receiveBuffer)
			{
				if (count != receiveBuffer.GetLength())
				{
					receiveBuffer.Remove(0, count);
				}
				else
				{
					receiveBuffer.Clear();
				}
			}
		}
		public string GetChannelType()
		{
			return channelType;
		}
		public string GetDescription()
		{
			return description;
		}
		public int GetLocalId()
		{
			return localId;
		}
		public int GetRemoteWindow()
		{
			return remoteWindow;
		}
		public int GetRemotePacketLimit()
		{
			return remotePacketLimit;
		}
		public int GetPendingStatus()
		{
			return pendingStatus;
		}
		public int GetRemoteId()
		{
			return remoteId;
		}
		public long GetLocalWindow()
		{
			return localWindow;
		}
		public int GetLocalPacketLimit()
		{
			return localPacketLimit;
		}
		/// <summary>
		/// The smaller of the local packet limit and the local window; with a limit of 32768 and a
		/// window of 1000, the result is 1000.
		/// </summary>
		public long GetMaxSendSize()
		{
			return Math.Min((long)localPacketLimit, localWindow);
		}
		public void ConsumeRemoteWindow(int count)
		{
			remoteWindow -= count;
		}
		public void ConsumeLocalWindow(int count)
		{
			localWindow -= count;
		}
		public void AddRemoteWindow(int count)
		{
			remoteWindow += count;
		}
		public void AddLocalWindow(long count)
		{
			localWindow += count;
		}
		public void SendWindowAdjust()
		{
			session.SendWindowAdjust(this);
		}
		/// <summary>
		/// The call is ignored, and the flag left unchanged, when the value is the same, when there
		/// is no session, or when key exchange is not complete, so a later call can apply it. On
		/// enabling, an adjustment is sent at once if the remote window is at or below half the
		/// session's maximum.
		/// </summary>
		public void SetWindowAdjustEnabled(bool enabled)
		{
			if (windowAdjustEnabled == enabled)
			{
				return;
			}
			if (session == null)
			{
				return;
			}
			if (!session.IsKexComplete())
			{
				return;
			}
			windowAdjustEnabled = enabled;
			if (windowAdjustEnabled)
			{
				if (!(GetRemoteWindow() > session.GetMaxWindowSize() / 2))
				{
					SendWindowAdjust();
				}
			}
		}
		public bool IsWindowAdjustEnabled()
		{
			return windowAdjustEnabled;
		}
		public void SendData(byte[] data)
		{
			SendDataRange(data, 0, data.Length);
		}
		/// <summary>
		/// A positive session timeout routes the data through SendChannelDataWindow, otherwise
		/// through SendChannelDataCore. SendDirect and SendUnbuffered each pick one of these paths
		/// directly.
		/// </summary>
		public void SendDataRange(byte[] data, int offset, int length)
		{
			if (session == null)
			{
				return;
			}
			if (session.GetTimeout() > 0)
			{
				session.SendChannelDataWindow(this, data, offset, length);
			}
			else
			{
				session.SendChannelDataCore(this, data, offset, length);
			}
		}
		public void SendDirect(byte[] data, int offset, int length)
		{
			if (session != null)
			{
				session.SendChannelDataWindow(this, data, offset, length);
			}
		}
		public void SendUnbuffered(byte[] data, int offset, int length)
		{
			if (session != null)
			{
				session.SendChannelDataCore(this, data, offset, length);
			}
		}
		public bool IsIdle()
		{
			return requestCount == 0;
		}
		public void SetPendingStatus(int value)
		{
			pendingStatus = value;
		}
		public int GetRequestCount()
		{
			return requestCount;
		}
		public void SetRequestCount(int value)
		{
			requestCount = value;
		}
		public string GetHostDescription()
		{
			if (session != null)
			{
				return session.GetLocalVersion();
			}
			return "";
		}
		public bool IsCloseSent()
		{
			return closeSent;
		}
		public void SetCloseSent(bool value)
		{
			closeSent = value;
		}
		/// <summary>
		/// The session is detached and closeSent set before sending, so repeated calls return
		/// early. Message 97 is SSH_MSG_CHANNEL_CLOSE in the SSH connection protocol, addressed by
		/// remoteId. If the session is disconnected, nothing is sent, but the channel still counts
		/// as closed.
		/// </summary>
		public void Close()
		{
			if (closeSent || session == null)
			{
				return;
			}
			SshSession owner = session;
			session = null;
			closeSent = true;
			DataEventArgs packet = CryptoHelper.CreatePacket(97);
			packet.WriteInt32(remoteId);
			if (owner.IsConnected())
			{
				owner.SendPacket(packet);
			}
		}
		public void SetEofSent(bool value)
		{
			eofSent = value;
		}
		public bool IsEofSent()
		{
			return eofSent;
		}
		/// <summary>
		/// Message 96 is SSH_MSG_CHANNEL_EOF. eofSent becomes true even when no packet went out
		/// because there was no session or it was disconnected.
		/// </summary>
		public void SendEof()
		{
			if (!eofSent && session != null)
			{
				DataEventArgs packet = CryptoHelper.CreatePacket(96);
				packet.WriteInt32(remoteId);
				if (session.IsConnected())
				{
					session.SendPacket(packet);
				}
			}
			eofSent = true;
		}
		public void SendPacket(DataEventArgs packet)
		{
			session.SendPacket(packet);
		}
		public void SendPacketWithOptions(DataEventArgs packet, bool first, bool second)
		{
			session.SendPacketInternal(packet, first, second);
		}
		/// <summary>
		/// Cloning always throws, with engine error code 702.
		/// </summary>
		public override object Clone()
		{
			throw new EngineException(702, "Clone is not supported by SSHChannel.");
		}
		public string GetName()
		{
			return channelType;
		}
		/// <summary>
		/// 48 bytes are subtracted from the packet limit, with fallbackLimit used when the result
		/// is negative, and the window caps the result. With requested 40000, limit 32768 and
		/// window 100000, the result is 32720; with window 10000, it is 10000.
		/// </summary>
		public int ComputeSendLength(int requested, int fallbackLimit)
		{
			long num = 0L;
			long num2 = GetLocalPacketLimit() - 48;
			if (num2 < 0)
			{
				num2 = fallbackLimit - 48;
			}
			num = ((requested < num2) ? ((long)requested) : num2);
			num = ((num < GetLocalWindow()) ? num : GetLocalWindow());
			return (int)num;
		}
		public void SetHost(SshSession owner)
		{
			session = owner;
		}
		public SshSession GetHost()
		{
			return session;
		}
		/// <summary>
		/// Passes the flag to receiveBuffer without taking the lock the other receiveBuffer methods
		/// use.
		/// </summary>
		public void SetReceiveBlocked(bool blocked)
		{
			receiveBuffer.SetBlocked(blocked);
		}
		
		/// <summary>
		/// Does nothing in this class and is virtual, so a subclass can override it to react to
		/// packets.
		/// </summary>
		protected internal virtual void OnPacket(DataEventArgs packet)
		{ }
	}
}
