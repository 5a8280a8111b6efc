using System;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AeadCiphers
{
	/// <summary>
	/// One Config() entry: "Name", "Name[index]" (a query) or "Name[index]=value" (a setting).
	/// Names compare without regard to case.
	/// </summary>
	internal partial class ConfigArgs
	{
		private readonly string name;
		private readonly string index;
		private readonly string value;
		private readonly bool isSet;

		public ConfigArgs(string text)
		{
			text = text ?? "";
			int eq = text.IndexOf('=');
			string key = eq >= 0 ? text.Substring(0, eq) : text;
			isSet = eq >= 0;
			value = eq >= 0 ? text.Substring(eq + 1) : "";
			key = key.Trim();
			int open = key.IndexOf('[');
			if (open >= 0 && key.EndsWith("]", StringComparison.Ordinal))
			{
				index = key.Substring(open + 1, key.Length - open - 2);
				key = key.Substring(0, open);
			}
			else
			{
				index = "";
			}
			name = key.Trim();
		}

		public string GetName() { return name; }

		public bool Is(string candidate) { return string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase); }
		public bool IsName(string candidate) { return Is(candidate); }
		public bool IsKey(string candidate) { return Is(candidate); }
		public bool NameEquals(string candidate) { return Is(candidate); }

		/// <summary>True for a query (no "=value").</summary>
		public bool IsGet() { return !isSet; }
		public bool IsQuery() { return !isSet; }

		/// <summary>The text in brackets after the name ("" when none).</summary>
		public string GetIndex() { return index; }
		public string GetTarget() { return index; }

		/// <summary>The bracket index as a number, -1 when there is none.</summary>
		public int GetIndexNumber()
		{
			return int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : -1;
		}

		public string GetRawValue() { return value; }
		public string GetValue() { return value.Trim(); }
		public string GetString() { return GetValue(); }
		public string GetText() { return GetValue(); }
		public string GetValueOrNull() { string v = GetValue(); return v.Length == 0 ? null : v; }

		/// <summary>"true", "yes", "on" or a non-zero number.</summary>
		public bool GetBool()
		{
			string v = GetValue();
			if (bool.TryParse(v, out bool b)) return b;
			if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) return n != 0;
			return v.Equals("yes", StringComparison.OrdinalIgnoreCase) || v.Equals("on", StringComparison.OrdinalIgnoreCase);
		}

		public bool GetBoolValue() { return GetBool(); }

		/// <summary>A decimal number, or hexadecimal with a "0x" prefix.</summary>
		public long GetLong()
		{
			string v = GetValue();
			try
			{
				if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Convert.ToInt64(v.Substring(2), 16);
				return long.Parse(v, NumberStyles.Integer, CultureInfo.InvariantCulture);
			}
			catch (FormatException ex)
			{
				throw new EngineException(ex, ConnectionBase.ErrorUnsupported, "Invalid numeric value for " + name + ": \"" + v + "\".");
			}
		}

		public int GetInt() { return (int)GetLong(); }
		public int GetIntValue() { return GetInt(); }
	}

	/// <summary>
	/// The compressing side of an SSH "zlib" stream: raw deflate data continued across packets,
	/// each chunk completed with a sync flush so the peer can decompress it at once. The zlib
	/// header is written by the caller.
	/// </summary>
	internal class ZlibDeflater
	{
		private readonly MemoryStream output = new MemoryStream();
		private readonly DeflateStream deflate;
		private int readPosition;

		public ZlibDeflater()
		{
			deflate = new DeflateStream(output, CompressionLevel.Optimal, true);
		}

		/// <summary>Starts a chunk; output of the previous chunk has been read.</summary>
		public void BeginChunk()
		{
			output.SetLength(0);
			readPosition = 0;
		}

		public void SetInput(byte[] data, int offset, int length) { deflate.Write(data, offset, length); }

		/// <summary>Compresses the input given so far and flushes it to a byte boundary.</summary>
		public void Deflate() { deflate.Flush(); }

		/// <summary>Copies compressed output into the buffer; returns the count.</summary>
		public int ReadOutput(byte[] buffer, int offset, int length)
		{
			byte[] data = output.GetBuffer();
			int count = Math.Min(length, (int)output.Length - readPosition);
			Buffer.BlockCopy(data, readPosition, buffer, offset, count);
			readPosition += count;
			return count;
		}

		/// <summary>True when all compressed output of the chunk has been read.</summary>
		public bool NeedsInput() { return readPosition >= output.Length; }

		/// <summary>Copies what is left of the chunk's output.</summary>
		public int Finish(byte[] buffer, int offset, int length) { return ReadOutput(buffer, offset, length); }
	}

	/// <summary>
	/// The decompressing side of an SSH "zlib" stream: raw inflate across packets, the zlib
	/// header having been checked and skipped by the caller.
	/// </summary>
	internal class ZlibInflater
	{
		private readonly FeedStream feed = new FeedStream();
		private readonly DeflateStream inflate;

		public ZlibInflater()
		{
			inflate = new DeflateStream(feed, CompressionMode.Decompress, true);
		}

		public void SetInput(byte[] data, int offset, int length) { feed.Add(data, offset, length); }

		/// <summary>Decompresses into the buffer; returns the count (0 when more input is needed).</summary>
		public int Inflate(byte[] buffer, int offset, int length)
		{
			try
			{
				return length == 0 ? 0 : inflate.Read(buffer, offset, length);
			}
			catch (InvalidDataException ex)
			{
				throw new EngineException(ex, SshSession.ErrorDataFormat, "Invalid compressed data: " + ex.Message);
			}
		}

		/// <summary>Compressed bytes not yet consumed.</summary>
		public int AvailableInput() { return feed.Available; }

		/// <summary>A read-only stream fed with the compressed packets.</summary>
		private sealed class FeedStream : Stream
		{
			private readonly ScpIO.ObjectList chunks = new ScpIO.ObjectList();
			private int position;
			public int Available;

			public void Add(byte[] data, int offset, int length)
			{
				if (length <= 0) return;
				chunks.Add(BufferHelper.Copy(data, offset, length));
				Available += length;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int done = 0;
				while (done < count && chunks.Count > 0)
				{
					byte[] chunk = (byte[])chunks[0];
					int n = Math.Min(count - done, chunk.Length - position);
					Buffer.BlockCopy(chunk, position, buffer, offset + done, n);
					position += n;
					done += n;
					if (position == chunk.Length)
					{
						chunks.RemoveAt(0);
						position = 0;
					}
				}
				Available -= done;
				return done;
			}

			public override bool CanRead { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override void Flush() { }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
			public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
		}
	}

	/// <summary>
	/// A GSS-API mechanism token as SSH carries it: a DER OBJECT IDENTIFIER, possibly inside the
	/// [APPLICATION 0] wrapper of an initial context token (RFC 2743 section 3.1).
	/// </summary>
	internal class GssApiToken
	{
		private string oid = "";

		public GssApiToken() { }

		public GssApiToken(byte[] token)
		{
			AsnReader reader = new AsnReader(token, AsnEncodingRules.BER);
			if (reader.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.Application, 0, true)))
			{
				reader = reader.ReadSequence(new Asn1Tag(TagClass.Application, 0, true));
			}
			oid = reader.ReadObjectIdentifier();
		}

		public string GetMechanismOid() { return oid; }
		public void SetMechanismOid(string value) { oid = value ?? ""; }

		/// <summary>The DER encoding of the mechanism OID.</summary>
		public byte[] EncodeMechanismOid()
		{
			AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
			writer.WriteObjectIdentifier(oid);
			return writer.Encode();
		}
	}

	/// <summary>A channel request handed to ISshSessionControl.ApplyRequest (no member is read).</summary>
	internal class ChannelRequestInfo
	{
	}

	/// <summary>
	/// Firewall (proxy) settings of a connection and the proxy handshakes: HTTP CONNECT tunnel,
	/// SOCKS4, SOCKS4A and SOCKS5 (with user/password authentication).
	/// </summary>
	internal partial class NativeFirewall : ICloneable
	{
		public const int TypeNone = 0;
		public const int TypeTunnel = 1;
		public const int TypeSocks4 = 2;
		public const int TypeSocks5 = 3;
		public const int TypeSocks4A = 10;
		public const int ErrorFirewall = ConnectionBase.ErrorFirewall;

		public int FirewallType;
		public string Host = "";
		public int Port;
		public string User = "";
		public string Password = "";

		public object Clone() { return MemberwiseClone(); }

		public int DefaultPort()
		{
			return FirewallType == TypeTunnel ? 80 : 1080;
		}

		/// <summary>Asks the proxy on the connected socket for a connection to host:port.</summary>
		public void Negotiate(Socket socket, string host, int port, int timeoutSeconds)
		{
			socket.ReceiveTimeout = timeoutSeconds > 0 ? timeoutSeconds * 1000 : 0;
			try
			{
				switch (FirewallType)
				{
					case TypeTunnel: Tunnel(socket, host, port); break;
					case TypeSocks4: Socks4(socket, host, port, false); break;
					case TypeSocks4A: Socks4(socket, host, port, true); break;
					case TypeSocks5: Socks5(socket, host, port); break;
				}
			}
			catch (SocketException ex)
			{
				throw new EngineException(ex, ErrorFirewall, "Firewall error: " + ex.Message);
			}
			finally
			{
				socket.ReceiveTimeout = 0;
			}
		}

		private static void SendAll(Socket s, byte[] data)
		{
			int sent = 0;
			while (sent < data.Length) sent += s.Send(data, sent, data.Length - sent, SocketFlags.None);
		}

		private static byte[] ReceiveExact(Socket s, int count)
		{
			byte[] data = new byte[count];
			int got = 0;
			while (got < count)
			{
				int n = s.Receive(data, got, count - got, SocketFlags.None);
				if (n == 0) throw new EngineException(ErrorFirewall, "Firewall closed the connection.");
				got += n;
			}
			return data;
		}

		private void Tunnel(Socket s, string host, int port)
		{
			StringBuilder request = new StringBuilder();
			request.Append("CONNECT ").Append(host).Append(':').Append(port).Append(" HTTP/1.1\r\n");
			request.Append("Host: ").Append(host).Append(':').Append(port).Append("\r\n");
			if (!string.IsNullOrEmpty(User))
			{
				string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
				request.Append("Proxy-Authorization: Basic ").Append(credentials).Append("\r\n");
			}
			request.Append("\r\n");
			SendAll(s, Encoding.ASCII.GetBytes(request.ToString()));
			// The reply header is read byte by byte so nothing after it is consumed.
			StringBuilder header = new StringBuilder();
			while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
			{
				header.Append((char)ReceiveExact(s, 1)[0]);
				if (header.Length > 16384) throw new EngineException(ErrorFirewall, "Firewall reply too long.");
			}
			string status = header.ToString().Split('\n')[0].Trim();
			string[] parts = status.Split(' ');
			if (parts.Length < 2 || parts[1] != "200")
				throw new EngineException(ErrorFirewall, "Firewall error: " + status);
		}

		private void Socks4(Socket s, string host, int port, bool remoteResolve)
		{
			byte[] address;
			if (remoteResolve && !IPAddress.TryParse(host, out _))
			{
				address = new byte[] { 0, 0, 0, 1 };
			}
			else
			{
				IPAddress ip = IPAddress.TryParse(host, out IPAddress parsed) ? parsed : Array.Find(Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork);
				if (ip == null) throw new EngineException(ErrorFirewall, "SOCKS4 needs an IPv4 address for " + host + ".");
				address = ip.GetAddressBytes();
			}
			using (MemoryStream req = new MemoryStream())
			{
				req.WriteByte(4);
				req.WriteByte(1);
				req.WriteByte((byte)(port >> 8));
				req.WriteByte((byte)port);
				req.Write(address, 0, 4);
				byte[] user = Encoding.ASCII.GetBytes(User ?? "");
				req.Write(user, 0, user.Length);
				req.WriteByte(0);
				if (address[0] == 0)
				{
					byte[] name = Encoding.ASCII.GetBytes(host);
					req.Write(name, 0, name.Length);
					req.WriteByte(0);
				}
				SendAll(s, req.ToArray());
			}
			byte[] reply = ReceiveExact(s, 8);
			if (reply[1] != 90) throw new EngineException(ErrorFirewall, "SOCKS4 request rejected (code " + reply[1] + ").");
		}

		private void Socks5(Socket s, string host, int port)
		{
			bool withPassword = !string.IsNullOrEmpty(User);
			SendAll(s, withPassword ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] choice = ReceiveExact(s, 2);
			if (choice[0] != 5 || choice[1] == 0xFF) throw new EngineException(ErrorFirewall, "SOCKS5 server accepts none of the offered authentication methods.");
			if (choice[1] == 2)
			{
				byte[] user = Encoding.UTF8.GetBytes(User ?? "");
				byte[] pass = Encoding.UTF8.GetBytes(Password ?? "");
				using (MemoryStream auth = new MemoryStream())
				{
					auth.WriteByte(1);
					auth.WriteByte((byte)user.Length);
					auth.Write(user, 0, user.Length);
					auth.WriteByte((byte)pass.Length);
					auth.Write(pass, 0, pass.Length);
					SendAll(s, auth.ToArray());
				}
				if (ReceiveExact(s, 2)[1] != 0) throw new EngineException(ErrorFirewall, "SOCKS5 authentication failed.");
			}
			using (MemoryStream req = new MemoryStream())
			{
				req.WriteByte(5);
				req.WriteByte(1);
				req.WriteByte(0);
				if (IPAddress.TryParse(host, out IPAddress ip))
				{
					req.WriteByte(ip.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)4 : (byte)1);
					byte[] a = ip.GetAddressBytes();
					req.Write(a, 0, a.Length);
				}
				else
				{
					byte[] name = Encoding.ASCII.GetBytes(host);
					req.WriteByte(3);
					req.WriteByte((byte)name.Length);
					req.Write(name, 0, name.Length);
				}
				req.WriteByte((byte)(port >> 8));
				req.WriteByte((byte)port);
				SendAll(s, req.ToArray());
			}
			byte[] head = ReceiveExact(s, 4);
			if (head[1] != 0) throw new EngineException(ErrorFirewall, "SOCKS5 request failed (code " + head[1] + ").");
			int rest = head[3] == 1 ? 4 : head[3] == 4 ? 16 : ReceiveExact(s, 1)[0];
			ReceiveExact(s, rest + 2);
		}
	}
}

namespace nsoftware.RaldaRix
{
	/// <summary>The firewall (proxy) a component connects through.</summary>
	public class Firewall : ICloneable
	{
		private readonly AeadCiphers.NativeFirewall obj;

		public Firewall() : this(new AeadCiphers.NativeFirewall()) { }

		internal Firewall(AeadCiphers.NativeFirewall obj)
		{
			this.obj = obj;
		}

		internal AeadCiphers.NativeFirewall Unwrap() { return obj; }

		public object Clone() { return new Firewall((AeadCiphers.NativeFirewall)obj.Clone()); }

		public FirewallTypes FirewallType { get { return (FirewallTypes)obj.FirewallType; } set { obj.FirewallType = (int)value; } }
		public string Host { get { return obj.Host; } set { obj.Host = value ?? ""; } }
		public int Port { get { return obj.Port; } set { obj.Port = value; } }
		public string User { get { return obj.User; } set { obj.User = value ?? ""; } }
		public string Password { get { return obj.Password; } set { obj.Password = value ?? ""; } }
	}
}
