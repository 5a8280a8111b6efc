using System.Threading.Tasks;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>
	/// The server side of a SOCKS5 handshake (no authentication) on a local connection of the
	/// tunnel server, when no forward target is configured: the handshake names the target the
	/// connection's channel is then opened to (the sync twin's SocksHandshake). The state goes from
	/// greeting (1) to request (2) to done (0); each call takes one whole message.
	/// </summary>
	internal class PendingForward
	{
		public const int StateDone = 0;
		public const int StateGreeting = 1;
		public const int StateRequest = 2;

		private int state;
		private string destinationHost = "";
		private int destinationPort;
		private readonly string originHost;
		private readonly int originPort;
		private readonly SshChannel2 channel;
		private readonly SshConnectionBase connection;

		public PendingForward(SshConnectionBase connection, SshChannel2 channel)
		{
			this.connection = connection;
			this.channel = channel;
			originHost = connection.GetRemoteAddress();
			originPort = connection.GetRemotePort();
			state = StateGreeting;
		}

		public int GetState() { return state; }
		/// <summary>The destination host the request names ("" until then).</summary>
		public string GetDestinationHost() { return destinationHost; }
		public int GetDestinationPort() { return destinationPort; }
		public string GetOriginHost() { return originHost; }
		public int GetOriginPort() { return originPort; }
		public SshChannel2 GetChannel() { return channel; }
		public SshConnectionBase GetConnection() { return connection; }

		/// <summary>One handshake message from the local connection; the reply goes back on it.</summary>
		public async Task ProcessInputAsync(byte[] data)
		{
			DataEventArgs message = new DataEventArgs(data);
			if (state == StateGreeting)
			{
				message.ReadByte();
				int count = message.ReadByte();
				byte[] methods = message.ReadBytes(count);
				// Method 0 means no authentication; if it is not offered, 255 refuses every method.
				int chosen = 255;
				for (int i = 0; i < methods.Length; i++)
				{
					if (methods[i] == 0)
					{
						chosen = 0;
						break;
					}
				}
				await connection.WriteBytesAsync(new byte[] { 5, (byte)chosen }).ConfigureAwait(false);
				state = StateRequest;
			}
			else if (state == StateRequest)
			{
				byte version = message.ReadByte();
				int command = message.ReadByte();
				int reserved = message.ReadByte();
				int reply = 0;
				// Only version 5 CONNECT (command 1) with a zero reserved byte is accepted; anything
				// else gets reply code 7.
				if (version == 5 && command == 1 && reserved == 0)
				{
					int addressType = message.ReadByte();
					if (addressType == 1)
					{
						int address = message.ReadInt32();
						destinationHost = (address >> 24 & 255) + "." + (address >> 16 & 255) + "." + (address >> 8 & 255) + "." + (address & 255);
					}
					else if (addressType == 3)
					{
						destinationHost = BufferHelper.ToAsciiString(message.ReadBytes(message.ReadByte()));
					}
					else if (addressType == 4)
					{
						byte[] address = message.ReadBytes(16);
						for (int i = 0; i < 16; i++)
						{
							destinationHost += BufferHelper.ToHex(address[i]);
							// A colon after every two bytes but the last gives eight groups.
							if (i % 2 == 1 && i < 15) destinationHost += ":";
						}
					}
					else
					{
						// Reply code 8: the address type is not supported. The port is still read.
						reply = 8;
					}
					destinationPort = message.ReadUInt16();
				}
				else
				{
					reply = 7;
				}
				DataEventArgs answer = new DataEventArgs();
				answer.WriteByte(5);
				answer.WriteByte(reply);
				answer.WriteByte(0);
				answer.WriteByte(1);
				answer.WriteInt32(0);
				answer.WriteUInt16(0);
				await connection.WriteBytesAsync(answer.ToArray()).ConfigureAwait(false);
				// Any failure code drops the local connection after the reply is sent.
				if (reply != 0) await connection.SetBlockingAsync(false).ConfigureAwait(false);
				// The handshake ends after one request, even after a failure.
				state = StateDone;
			}
		}
	}
}
