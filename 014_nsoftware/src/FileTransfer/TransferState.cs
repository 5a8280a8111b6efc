/*
 * Carries what one transfer needs: the target, the remote handle, the data buffer, progress
 * counters, the open streams and two queues that pair sent request ids with reply packets. Changes
 * to either queue lock on the instance, while peeks and counts read without a lock, so callers
 * check the counts before peeking. CloseAsync releases the streams when the transfer is finished.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class TransferState
	{
		public string Host = "";
		public string RemotePath = "";
		public int Port;
		/// <summary>
		/// 0 means not started; TryNegotiateAsync then moves it through phases 1 to 4 until it
		/// reaches ModeMaximum.
		/// </summary>
		public int Phase;
		/// <summary>
		/// Null until the remote open succeeds; a non-null handle lets a new transfer skip the open
		/// step.
		/// </summary>
		public byte[] Handle;
		public int RetryCount;
		public bool CloseOnDispose = true;
		public bool Verify = true;
		public long FileSize;
		public long Offset;
		public long TotalBytes;
		public long Position;
		public int Flags;
		public int MaxParallel = 3;
		/// <summary>
		/// Number of bytes in Buffer to send; Position counts how many of them have been sent so
		/// far.
		/// </summary>
		public int Size;
		public byte[] Buffer;
		public int BufferCount = 8;
		public bool Enabled;
		public bool KeepAlive;
		public bool Verbose;
		public bool ReadOnly;
		public bool Append;
		public bool Overwrite;
		public bool Resume;
		public string UserName = "";
		public string Password = "";
		public string LocalPath = "";
		public string Fingerprint = "";
		public string Label = "";
		public int Timeout;
		public int MaxRetries;
		public int Retries;
		public int Window;
		/// <summary>
		/// Holds -1 before any write request; CreateWriteRequest updates it after each one.
		/// </summary>
		public int LastAckId = -1;
		public string FileName = "";
		public long ElapsedTicks;
		public long LastActivity;
		public CertificateModel.LocalFileStream ControlChannel;
		public CertificateModel.LocalFileStream DataChannel;
		public byte[] Nonce;
		public byte[] Salt;
		public byte[] Iv;
		public ChunkInfo Credentials;
		public FileInfoRecord Options;
		public SshException PendingError;
		public CertificateModel.AlgorithmList Spare = new CertificateModel.AlgorithmList();
		/// <summary>
		/// Ids of sent requests still waiting for a reply, oldest first.
		/// </summary>
		private CertificateModel.AlgorithmList ackIds = new CertificateModel.AlgorithmList();
		/// <summary>
		/// Reply packets, kept in priority order by FileHelpers.InsertByPriority.
		/// </summary>
		private CertificateModel.AlgorithmList packets = new CertificateModel.AlgorithmList();

		public bool ContainsAck(int id)
		{
			return ackIds.Contains(id);
		}

		public void EnqueuePacket(Packet packet)
		{
			lock (this)
			{
				FileHelpers.InsertByPriority(packet, packets);
			}
		}

		/// <summary>
		/// Takes no lock and expects at least one packet, so callers check PacketCount first.
		/// </summary>
		public Packet PeekPacket()
		{
			return (Packet) packets[0];
		}

		public void DequeuePacket()
		{
			lock (this)
			{
				packets.RemoveAt(0);
			}
		}

		public int PacketCount()
		{
			return packets.Count;
		}

		public void AddAck(int id)
		{
			lock (this)
			{
				ackIds.Add(id);
			}
		}

		/// <summary>
		/// Takes no lock and expects at least one id, so callers check AckCount first.
		/// </summary>
		public int PeekAck()
		{
			return (int) ackIds[0];
		}

		public void RemoveAck()
		{
			lock (this)
			{
				ackIds.RemoveAt(0);
			}
		}

		public int AckCount()
		{
			return ackIds.Count;
		}

		public async Task CloseAsync()
		{
			if (ControlChannel != null)
			{
				try
				{
					// The control stream is handled by FlushAsync before it is closed; IO errors from
					// either call are ignored so cleanup still reaches the data stream.
					await ControlChannel.FlushAsync().ConfigureAwait(false);
				}
				catch (System.IO.IOException)
				{
					// Ignore stream close errors.
				}

				// When CloseOnDispose is false the streams are only detached and not closed,
				// though the control stream is still flushed.
				if (CloseOnDispose)
				{
					try
					{
						ControlChannel.Close();
					}
					catch (System.IO.IOException)
					{
						// Ignore stream close errors.
					}
				}
				// Clearing the field makes a repeated call skip this stream.
				ControlChannel = null;
			}
			if (DataChannel != null)
			{
				if (CloseOnDispose)
				{
					try
					{
						DataChannel.Close();
					}
					catch (System.IO.IOException)
					{
						// Ignore stream close errors.
					}
				}
				DataChannel = null;
			}

			return;
		}
	}
}
