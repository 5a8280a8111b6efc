using System;
using System.Collections.Generic;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>Engine error codes of TLS handshake failures.</summary>
	internal static class HandshakeAlerts
	{
		/// <summary>The peers could not agree, or a handshake message was malformed or unexpected.</summary>
		public const int ErrorHandshake = 280;
		/// <summary>No protocol version both sides have enabled.</summary>
		public const int ErrorProtocolVersion = 281;
		/// <summary>A renegotiation_info extension did not match the earlier Finished messages.</summary>
		public const int ErrorRenegotiation = 282;
	}

	/// <summary>One TLS extension: its type and body, with readers for the bodies a server looks into.</summary>
	internal class TlsExtension
	{
		public readonly int Type;
		public readonly byte[] Data;

		public TlsExtension(int type, byte[] data)
		{
			Type = type;
			Data = data;
		}

		/// <summary>The body of a pre_shared_key extension (identities, then binders).</summary>
		public byte[] pskData { get { return Data; } }

		/// <summary>The 16-bit values of a list with a 2-byte length (supported_groups, signature_algorithms).</summary>
		private AlgorithmList ReadList()
		{
			AlgorithmList values = new AlgorithmList();
			Packet reader = new Packet(Data);
			int length = reader.ReadUInt16();
			for (int i = 0; i + 1 < length; i += 2)
			{
				values.Add(reader.ReadUInt16());
			}
			return values;
		}

		public AlgorithmList GetSupportedGroups() { return ReadList(); }
		public AlgorithmList GetSignatureSchemes() { return ReadList(); }

		/// <summary>The entries of a ClientHello key_share: group and key exchange value.</summary>
		public List<KeyShareEntry> GetKeyShares()
		{
			List<KeyShareEntry> shares = new List<KeyShareEntry>();
			Packet reader = new Packet(Data);
			int end = reader.ReadUInt16() + 2;
			while (reader.GetPosition() + 4 <= end)
			{
				int group = reader.ReadUInt16();
				shares.Add(new KeyShareEntry(group, reader.ReadRaw(reader.ReadUInt16())));
			}
			return shares;
		}
	}

	/// <summary>The extensions of a handshake message in their order.</summary>
	internal class ExtensionList
	{
		private readonly List<TlsExtension> items = new List<TlsExtension>();

		public void Add(TlsExtension extension) { items.Add(extension); }

		public bool Contains(int type) { return Get(type) != null; }

		public TlsExtension Get(int type)
		{
			foreach (TlsExtension extension in items)
			{
				if (extension.Type == type) return extension;
			}
			return null;
		}

		/// <summary>The wire form: a 2-byte length, then each type, 2-byte length and body.</summary>
		public byte[] Encode()
		{
			Packet body = new Packet();
			foreach (TlsExtension extension in items)
			{
				body.WriteUInt16(extension.Type);
				body.WriteUInt16(extension.Data.Length);
				body.WriteBytes(extension.Data);
			}
			Packet result = new Packet();
			result.WriteUInt16(body.GetLength());
			result.WriteBytes(body.ToArray());
			return result.ToArray();
		}
	}

	/// <summary>A ClientHello body (RFC 8446 section 4.1.2) as read by the server.</summary>
	internal class ClientHelloMessage
	{
		/// <summary>The whole message with its 4-byte handshake header, as it enters the transcript.</summary>
		public byte[] rawData = LicenseChecker.DefaultValue;
		public int clientVersion;
		public byte[] random;
		public byte[] sessionId;
		public int[] cipherSuites;
		public byte[] compressionMethods;
		public ExtensionList extensions = new ExtensionList();

		public byte[] RawBytes { get { return rawData; } }

		/// <summary>Reads the body from data at offset[0] and leaves offset[0] just past it.</summary>
		public void Parse(byte[] data, int[] offset)
		{
			Packet reader = new Packet(data);
			reader.SetPosition(offset[0]);
			clientVersion = reader.ReadUInt16();
			random = reader.ReadRaw(32);
			sessionId = reader.ReadRaw(reader.ReadByteValue());
			cipherSuites = new int[reader.ReadUInt16() / 2];
			for (int i = 0; i < cipherSuites.Length; i++)
			{
				cipherSuites[i] = reader.ReadUInt16();
			}
			compressionMethods = reader.ReadRaw(reader.ReadByteValue());
			int extensionsLength = reader.ReadOptionalLength();
			int end = reader.GetPosition() + extensionsLength;
			while (reader.GetPosition() + 4 <= end)
			{
				int type = reader.ReadUInt16();
				extensions.Add(new TlsExtension(type, reader.ReadRaw(reader.ReadUInt16())));
			}
			offset[0] = reader.GetPosition();
		}

		/// <summary>The versions of the supported_versions extension, or the legacy version alone without it.</summary>
		public int[] GetSupportedVersions()
		{
			TlsExtension supported = extensions.Get(43);
			if (supported == null)
			{
				return new int[] { clientVersion };
			}
			int count = supported.Data[0] / 2;
			int[] versions = new int[count];
			for (int i = 0; i < count; i++)
			{
				versions[i] = (supported.Data[1 + 2 * i] << 8) | supported.Data[2 + 2 * i];
			}
			return versions;
		}
	}

	/// <summary>A session ticket the server issued and can resume (TLS 1.3 PSK).</summary>
	internal class SessionTicket
	{
		public byte[] Identity;
		/// <summary>The resumption master secret of the session the ticket came from.</summary>
		public byte[] ResumptionSecret;
		public byte[] Nonce;
		public int CipherSuite;
		public int MaxEarlyData;
		/// <summary>The psk_key_exchange_modes the client sent with it.</summary>
		public byte[] KeyExchangeMode = LicenseChecker.DefaultValue;
		/// <summary>When the ticket was issued (Clock milliseconds) and for how many seconds it holds; 0 is no limit.</summary>
		public long IssuedAt = Clock.Now();
		public long LifetimeSeconds;

		/// <summary>The ticket identity, empty when there is none.</summary>
		public byte[] GetIdentity() { return Identity ?? LicenseChecker.DefaultValue; }

		/// <summary>Whether the ticket's lifetime has run out.</summary>
		public bool IsExpired() { return LifetimeSeconds > 0 && Clock.Now() > IssuedAt + LifetimeSeconds * 1000; }
	}
}
