/*
 * Sets up the per-direction SSH packet ciphers, MAC transforms and compression from negotiated
 * algorithm names, and runs packet bytes through them. ConfigureInbound and ConfigureOutbound each
 * call CreateCipher, which fills IncomingPacket or PendingPacket and stores a nonce or counter
 * array that TransformStream and DecryptReceiveBuffer later advance in place.
 * AppendToReceiveBuffer and DecryptReceiveBuffer share ReceiveBuffer, with SendSequence marking
 * bytes buffered and RekeyCounter marking bytes already transformed. Other helpers encode host key
 * blobs, pick a common algorithm, and copy packets with password and response fields overwritten.
 */
using System;
using System.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using FileTransfer;
using CertificateModel;

namespace FileTransfer
{
	internal abstract partial class SshSessionBase : SshConnectionBase
	{
		protected internal void ConfigureInbound(string e, byte[] o, byte[] @as, string by, byte[] ce, string @do)
		{
			try
			{
				if(IsX11Forwarded)
				{
					PacketsIn=0;
				}

				KeyClientToServer = null;
				
				CreateCipher(e,false,@as,o);

				// Stores the cipher block size in bytes.
				ReadOffset = (CipherTransform.GetBlockSizeBits(IncomingPacket.GetAlgorithmId())/8);

				// The original name is tested here, because CreateCipher's renaming to "arcfour"
				// only affects its own copy. The first 1536 keystream bytes are discarded and any
				// error from that step is ignored.
				if((e.Equals("arcfour128")) || (e.Equals("arcfour256")))
				{
					try
					{
						IncomingPacket.Decrypt(new byte[1536], 0, 1536, false);
					}
					catch(Exception)
					{
					}
				}
				
				if(by.Equals("none"))
				{
					LastPacket = null;
					ChannelCount = 0;
				}
				else
				{
					String[] hmac = StringHelper.Split(by, "-");
					string algo = StringHelper.Join("", hmac, 0, 2);
					if (algo.Equals("hmacsha2"))
                    {
						if(hmac.Length < 3 || hmac[2].Equals("256"))
                        {
							algo = "hmacsha256";
						}
						else
                        {
							algo = "hmacsha" + hmac[2];
                        }
                    }
					IsPaused = (hmac[hmac.Length - 1].Equals("etm@openssh.com"));
                    LastPacket = null;
                    LastReply = null;
                    if (algo.StartsWith("umac", StringComparison.Ordinal)) {
                        if (LicenseChecker.IsFipsMode) {
                            throw new CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
                        }

                        ChannelCount = algo.StartsWith("umac64", StringComparison.Ordinal) ? 64 : 128;
                        LastReply = new CipherTransform();
                        LastReply.InitUmac(ce, ChannelCount);
                    } else {
                        LastPacket = new CipherTransform();
                        LastPacket.InitHmac(algo, ce);
                        ChannelCount = (8 * LastPacket.GetHashLength());
                    }
					
					// The test matches "-96" anywhere in the name. For "hmac-sha1-96",
					// ChannelCount is 160, then 96, then 12 bytes after the division below.
					if(by.IndexOf("-96", StringComparison.Ordinal)>-1)
					{
						ChannelCount = 96;
					}
					ChannelCount/=8;
				}

				// Only the exact name "zlib" creates the compressor and its 64 KiB buffer. Any
				// other value leaves both null.
				if(@do.Equals("zlib"))
				{
					HostKeyInfo = new Compressor();
					SendKeyBuffer = new byte[65536];
				}
				else
				{
					HostKeyInfo = null;
					SendKeyBuffer = null;
				}

				IsHostKeyKnown = false;
			}
			catch (CryptographicException e1)
			{
				String msg = "Error calculating encryption keyset: " + SshException.GetMessage(e1);
				throw new SshException(ErrorGenerateX, msg);
			}
		}

		/// <summary>
		/// When o is true the method fills PendingPacket and IvServerToClient; otherwise it fills
		/// IncomingPacket and KeyClientToServer. That nonce/counter field stays null for CBC and
		/// stream ciphers, which sends TransformStream down its non-counter path.
		/// </summary>
		protected internal void CreateCipher(string e, bool	o, byte[] @as, byte []by)
		{
			if(o)
				PendingPacket=new CipherTransform();
			else
				IncomingPacket=new CipherTransform();

            if (((e.EndsWith("-gcm@openssh.com", StringComparison.Ordinal)) && (e.StartsWith("aes", StringComparison.Ordinal))) || ((e.EndsWith("_GCM", StringComparison.Ordinal)) && (e.StartsWith("AEAD_AES_", StringComparison.Ordinal))))
            {
				if(o){
					// The IV is cloned so that later in-place counter increments leave the
					// caller's array untouched.
					IvServerToClient = (byte[])by.Clone();
					PendingPacket.Initialize("aes-gcm", @as, by, true, CipherMode.CBC, PaddingMode.None);
				}
				else {
					KeyClientToServer = (byte[])by.Clone();
					IncomingPacket.Initialize("aes-gcm", @as, by, false, CipherMode.CBC, PaddingMode.None);
				}
			}
			else if(e.ToLower(CultureInfo.InvariantCulture).Equals("chacha20-poly1305@openssh.com"))
			{
				if(LicenseChecker.IsFipsMode)
				{
					throw new SshException(ErrorCipherInit, "Could not create symmetric algorithm: " + e + ". Not supported in FIPS mode.");
				}
				// Key bytes 0 to 31 key the packet cipher and bytes 32 to 63 go to WriteBuffer or
				// ReadBuffer for ComputeChachaPacketLength, so the key must hold at least 64
				// bytes. The nonce field is the packet sequence number masked to 32 bits.
				byte[] t2= new byte[32];
				Array.Copy(@as,0,t2,0,32);

				if(o)
				{
					IvServerToClient = StringHelper.ToBytes(((long)PacketsOut) & 0x00000000FFFFFFFFL);
					PendingPacket.Initialize("chacha20-poly1305", t2, by, true, CipherMode.CBC, PaddingMode.None);
					WriteBuffer = StringHelper.CopyOf(@as,32,32);
				}
				else 
				{
					KeyClientToServer = StringHelper.ToBytes(((long)PacketsIn) & 0x00000000FFFFFFFFL);
					IncomingPacket.Initialize("chacha20-poly1305", t2, by, false, CipherMode.CBC, PaddingMode.None);
					ReadBuffer = StringHelper.CopyOf(@as,32,32);
				}
			}
            else if (e.EndsWith("-ctr", StringComparison.Ordinal))
            {
                // For example, "aes192-ctr" becomes "aes", while a non-aes name such as "3des-ctr"
                // keeps "3des". The cipher runs in ECB with a zero IV; the cloned IV becomes the
                // counter that TransformStream advances.
                e = StringHelper.Substring(e, 0, e.Length - 4);
                if (e.StartsWith("aes", StringComparison.Ordinal))
                {
                    e = "aes";
                }
                if (o)
                {
                    IvServerToClient = (byte[])by.Clone();
                    PendingPacket.Initialize(e, @as, LicenseChecker.ZeroIv, false, CipherMode.ECB, PaddingMode.None);
                }
                else {
					KeyClientToServer = (byte[])by.Clone();
					IncomingPacket.Initialize(e, @as, LicenseChecker.ZeroIv, false, CipherMode.ECB, PaddingMode.None);
				}
			}
			else
			{
				if(e.EndsWith("-cbc", StringComparison.Ordinal))
				{
					e=StringHelper.Substring(e,0,e.Length-4);
				}

				if(e.StartsWith("aes", StringComparison.Ordinal))
				{
					e = "aes";
				}

				if(e.StartsWith("arcfour", StringComparison.Ordinal))
				{
					e = "arcfour";
				}

				if(o){
					IvServerToClient = null;
					PendingPacket.Initialize(e, @as, by, true, CipherMode.CBC, PaddingMode.None);
				}
				else {
					KeyClientToServer=null;
					IncomingPacket.Initialize(e, @as, by, false, CipherMode.CBC, PaddingMode.None);
				}
			}
		}

		/// <summary>
		/// Mirrors ConfigureInbound for PendingPacket, writing its results to WriteOffset,
		/// IsReadOnly, PendingReply or ScratchPacket, and ChannelIndex.
		/// </summary>
		protected internal void ConfigureOutbound(string e, byte[] o, byte[] @as, string by, byte[] ce, string @do)
		{
			try
			{
				if(IsX11Forwarded)
				{
					PacketsOut=0;
				}

				IvServerToClient = null;

				CreateCipher(e,true,@as,o);

				WriteOffset = (CipherTransform.GetBlockSizeBits(PendingPacket.GetAlgorithmId())/8);

				if((e.Equals("arcfour128")) || (e.Equals("arcfour256")))
				{
					try
					{
						PendingPacket.Encrypt(new byte[1536], 0, 1536, false);
					}
					catch(Exception)
					{
					}
				}

				if(by.Equals("none"))
				{
					PendingReply = null;
					ChannelIndex = 0;
				}
				else
				{
					String[] hmac = StringHelper.Split(by, "-");
					string algo = StringHelper.Join("", hmac, 0, 2);
					if (algo.Equals("hmacsha2"))
					{
						if (hmac.Length < 3 || hmac[2].Equals("256"))
						{
							algo = "hmacsha256";
						}
						else
						{
							algo = "hmacsha" + hmac[2];
						}
					}
					IsReadOnly = (hmac[hmac.Length - 1].Equals("etm@openssh.com"));
					PendingReply = null;
					ScratchPacket = null;
					if (algo.StartsWith("umac", StringComparison.Ordinal)) {
						if (LicenseChecker.IsFipsMode) {
							throw new CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
						}

						ChannelIndex = algo.StartsWith("umac64", StringComparison.Ordinal) ? 64 : 128;
						ScratchPacket = new CipherTransform();
						ScratchPacket.InitUmac(ce, ChannelIndex);
					} else {
						PendingReply = new CipherTransform();
						PendingReply.InitHmac(algo, ce);
						ChannelIndex = (8 * PendingReply.GetHashLength());
					}
					if(by.IndexOf("-96", StringComparison.Ordinal)>-1)
					{
						ChannelIndex = 96;
					}
					ChannelIndex /= 8;
				}
				// Sized to the MAC length in bytes, so "none" gives an empty array.
				ReceiveKeyBuffer = new byte[ChannelIndex];

				if (@do.Equals("zlib"))
				{
					IdleTimer = new Decompressor();
					SendIvBuffer = new byte[65536];
				}
				else
				{
					IdleTimer = null;
					SendIvBuffer = null;
				}

				IsDisposed = false;
			}
			catch (CryptographicException e1)
			{
				String msg = "Error calculating decryption keyset: " + SshException.GetMessage(e1);
				throw new SshException(ErrorGenerateX, msg);
			}
		}

		/// <summary>
		/// When e is a counter, builds ceil(by/blockLen) counter blocks and runs them through the
		/// cipher. It then XORs the first by result bytes with the input. For example, by=40 with
		/// 16-byte blocks builds 48 bytes and advances e three times, so the next call continues
		/// the stream. Each output byte is written after its input byte is read, so ce may be the
		/// same buffer and offset as o.
		/// </summary>
		protected internal int TransformStream(byte[] e, byte[] o, int @as, int by, byte[] ce, int @do, bool @if)
		{
			if(e != null)
			{
				int n = ((by +e.Length-1) / e.Length);
				byte[] p=new byte[n*e.Length];
			
				for(int i=0;i<n;i++) { 
					Array.Copy(e,0,p,e.Length*i,e.Length);
					IncrementCounter(e);
				}

				if(@if)
					p = PendingPacket.Encrypt(p, 0, p.Length, false);
				else 
					p = IncomingPacket.Decrypt(p, 0, p.Length, false);

				for (int i = 0; i < by; i++) 
					ce[@do+i] = (byte)(p[i] ^ o[@as + i]);

				return by;
			}
			// Without a counter the data goes straight through the cipher, and the count returned
			// is the transform's output length.
			byte[] b;
			if(@if)
				b = PendingPacket.Encrypt(o, @as, by, false);
			else
				b = IncomingPacket.Decrypt(o, @as, by, false);

			Array.Copy(b,0,ce,@do,b.Length);
	
			return b.Length;
			
		}

		/// <summary>
		/// Big-endian increment with carry. For example, {0x00,0xFF} becomes {0x01,0x00}, and an
		/// all-0xFF array wraps to zeros.
		/// </summary>
		public static void IncrementCounter(byte[] e)
		{
			for(int i=(e.Length-1); i>=0; i--)
			{
				if((e[i] & 0xFF)==0xFF)
				{
					e[i]=0;
				}
				else 
				{
					e[i]=(byte)(e[i]+1);
					break;
				}
			}
		}

		/// <summary>
		/// Returns 0 when there is no host certificate or it lacks a private key.
		/// </summary>
		protected internal int GetSelectedKeyType()
		{
			if(HostCertificate==null) return 0;
			if(!HostCertificate.HasPrivateKey()) return 0;
			return HostCertificate.GetKeyType();
		}

		/// <summary>
		/// Builds an SSH public key blob: the algorithm name string, then the key fields in the
		/// order written below.
		/// </summary>
		protected internal byte[] EncodeHostKey(CertificateHandle e)
		{
			Packet b = new Packet();
			object rawKey = ExportKey(e, true);

			if (rawKey is RSAParameters)
			{
				RSAParameters rp = (RSAParameters)rawKey;
				b.WriteString("ssh-rsa");
				b.WriteBytes(new BigNumber(1, rp.Exponent).ToByteArray());
				b.WriteBytes(new BigNumber(1, rp.Modulus).ToByteArray());
			}
			else if (rawKey is EcCurveKey)
			{
				if (((EcCurveKey)rawKey).IsEdwards())
				{
					EcCurveKey ed = (EcCurveKey)rawKey;
					// A CurveId of 3 writes "ssh-ed25519"; any other Edwards curve writes
					// "ssh-ed448".
					b.WriteString(ed.CurveId == 3 ? "ssh-ed25519" : "ssh-ed448" );
					b.WriteBytes(ed.PublicKey);
				} else {
					EcCurveKey dk = (EcCurveKey)rawKey;
					string curveName = EcCurveNames.GetName(dk.CurveId);
					b.WriteString("ecdsa-sha2-" + curveName);
					b.WriteString(curveName);
					b.WriteBytes(dk.EncodePoint(false));
				}
			}
			else
			{
				// Any key that is neither RSA nor EC is cast to DSAParameters, and the cast throws
				// if it is some other type.
				DSAParameters dp = (DSAParameters)rawKey;
				b.WriteString("ssh-dss");
				b.WriteBytes(new BigNumber(1, dp.P).ToByteArray());
				b.WriteBytes(new BigNumber(1, dp.Q).ToByteArray());
				b.WriteBytes(new BigNumber(1, dp.G).ToByteArray());
				b.WriteBytes(new BigNumber(1, dp.Y).ToByteArray());
			}
			
			return b.ToArray();
		}

		/// <summary>
		/// Picks the first entry in SupportedKeys whose key type fits the requested algorithm: type
		/// 1 for RSA names, 3 for ECDSA, 4 for Edwards, and any other type for DSS names. If
		/// nothing fits, HostCertificate keeps its previous value.
		/// </summary>
		protected internal byte[] GetHostKeyBlob(string e)
		{
			int i = 0;
			CertificateHandle key = null;
			while(i<SupportedKeys.Count)
			{
				key = (CertificateHandle)SupportedKeys[i];
				if (key.GetKeyType() == 1 && (e.Equals("ssh-rsa") || e.Equals("rsa-sha2-256") || e.Equals("rsa-sha2-512") || (!key.IsX509() && e.Equals("x509v3-sign-rsa"))))
				{
					break;
				}
                else if (key.GetKeyType() == 3 && (e.Equals("ecdsa-sha2-nistp256") || e.Equals("ecdsa-sha2-nistp384") || e.Equals("ecdsa-sha2-nistp521")))
                {
                    break;
                }
                else if (key.GetKeyType() == 4 && (e.Equals("ssh-ed25519") || e.Equals("ssh-ed448")))
                {
                    break;
                } 
				else if (key.GetKeyType() != 1 && key.GetKeyType() != 3 && key.GetKeyType() != 4 && (e.Equals("ssh-dss") || (!key.IsX509() && e.Equals("x509v3-sign-dss"))))
				{
					break;
				}
				key = null;
				i++;
			}

			if(key != null)
				HostCertificate = key;

			// RSA and DSS names, or a selected key of type 3 or 4, get a plain key blob. Anything
			// else returns the certificate's own encoding.
			if (StringHelper.MatchesName("ssh-rsa", e) || StringHelper.MatchesName("rsa-sha2-256", e) || StringHelper.MatchesName("rsa-sha2-512", e) || StringHelper.MatchesName("rsa-sha2-256-cert-v01@openssh.com", e) || StringHelper.MatchesName("rsa-sha2-512-cert-v01@openssh.com", e) || StringHelper.MatchesName("ssh-dss", e) || GetSelectedKeyType() == 3 || GetSelectedKeyType() == 4)
				return EncodeHostKey(HostCertificate);

			return GetHostCertificate().GetEncoded();
		}

		protected internal virtual SshChannel2 CreateChannel(SshSessionBase e, string o, string @as)
		{
			return new SshChannel2(e, o, (@as ?? ""));
		}

		protected internal SshChannel2 GetChannelById(string e)
		{
			if (!Properties.ContainsKey(e))
			{
				throw new SshException(InvalidChannelErrorCode, "Invalid channel id.");
			}
			return (SshChannel2)CollectionHelper.Get(Properties, e);
		}

		/// <summary>
		/// Preference follows e. For example, e={"a","b"} and o={"b","a"} returns "a". The result
		/// is null when nothing matches.
		/// </summary>
		protected internal static string FindCommonAlgorithm(string[] e, string[] o)
		{
			for (int i = 0; i<e.Length; i++)
			{
				for (int j = 0; j<o.Length; j++)
				{
					if (StringHelper.MatchesName(e[i], o[j]))
					{
						return e[i];
					}
				}
			}

			return null;
		}

		public static int ReadMessageType(Packet e)
		{
			return e.GetByte(0);
		}

		private int ComputeChachaPacketLength(byte[] e, int o, byte[] @as, byte[] by, int ce, bool @do)
		{
			if (LicenseChecker.IsFipsMode)
			{
				throw new SshException("Chacha is not supported in FIPS compliance mode.");
			}

			byte[] output = StringHelper.CopyOf(e, o, 4);

			CipherTransform cipher = new CipherTransform();

			cipher.Initialize("chacha20", @do ? WriteBuffer : ReadBuffer, @as, false, CipherMode.CBC, PaddingMode.None);

			output = cipher.Decrypt(output, 0, 4, true);
			if (by != null)
			{
				Array.Copy(output, 0, by, ce, 4);
				return 0;
			}

			return StringHelper.ReadInt32(output, 0, 4);
		}

		/// <summary>
		/// Appends at SendSequence. If the copy fails, for example by overrunning ReceiveBuffer, a
		/// disconnect SshException is thrown and SendSequence is not advanced.
		/// </summary>
		private void AppendToReceiveBuffer(byte[] e, int o, int @as)
		{
			try
			{
				Array.Copy(e, o, ReceiveBuffer, SendSequence, @as);
			}
			catch (Exception e1)
			{
				string msg = "Packet processing failed: " + SshException.GetMessage(e1);
				throw new SshException(e1, ErrorDisconnect, msg);
			}

			SendSequence += @as;
		}

		private void DecryptReceiveBuffer()
		{
			if (IsOutboundEncryptionEnabled())
			{
				// Waits until the whole packet is buffered, with ReceiveSequence as the expected
				// total length.
				if (SendSequence >= ReceiveSequence)
				{

					try
					{
						// For algorithm id 15, the length minus 4 length bytes and 16 tag bytes
						// must be a multiple of 16. For example, 52 gives 32 and passes, while 50
						// gives 30 and is rejected.
						if (PendingPacket.GetAlgorithmId() == 15 && ((ReceiveSequence - 4 - 16) % 16) != 0)
						{
							throw new SshException(ErrorRekey, "Invalid packet.");
						}

						// The 4 length bytes are passed to SetNonce with the current nonce. The
						// result is written back after them, and the nonce is incremented once per
						// packet.
						byte[] n = new byte[4];
						Array.Copy(ReceiveBuffer, 0, n, 0, n.Length);
						PendingPacket.SetNonce(IvServerToClient, 16, n, true);
						byte[] o = PendingPacket.TransformAead(ReceiveBuffer, 4, SendSequence - RekeyCounter - 4, true);
						Array.Copy(o, 0, ReceiveBuffer, RekeyCounter + 4, o.Length);
						IncrementCounter(IvServerToClient);
						RekeyCounter += o.Length;
					}
					catch (Exception e)
					{
						string msg = "Packet decryption failed: " + SshException.GetMessage(e);
						throw new SshException(ErrorDisconnect, msg);
					}
				}
			}
			else
			{
				if ((PendingPacket != null) && (!PendingPacket.IsNoneCipher()))
				{
					// Only whole blocks are transformed. For example, with SendSequence 37,
					// RekeyCounter 16 and 16-byte blocks, 16 bytes are processed and 5 wait for
					// more data.
					int bytesToDecrypt = ((SendSequence - RekeyCounter) / WriteOffset) * WriteOffset;
					if (bytesToDecrypt > 0)
					{
						try
						{
							RekeyCounter+=TransformStream(IvServerToClient, ReceiveBuffer, RekeyCounter, bytesToDecrypt, ReceiveBuffer, RekeyCounter, true);                      
                        }
						catch (Exception e)
						{
							string msg = "Packet decryption failed: " + SshException.GetMessage(e);
							throw new SshException(ErrorDisconnect, msg);
						}
					}
				}
			}
		}

		/// <summary>
		/// Despite the name, this is true only when the cipher exists and is AEAD.
		/// </summary>
		private bool IsInboundEncryptionEnabled()
		{
			return IncomingPacket != null && IncomingPacket.IsAead();
		}

		private bool IsOutboundEncryptionEnabled()
		{
			return PendingPacket != null && PendingPacket.IsAead();
		}

		/// <summary>
		/// Exact, case-sensitive match against five names.
		/// </summary>
		private bool IsAeadCipher(string e)
		{
			return e.Equals("aes128-gcm@openssh.com")
				   || e.Equals("aes256-gcm@openssh.com")
				   || e.Equals("AEAD_AES_128_GCM")
				   || e.Equals("AEAD_AES_256_GCM")
				   || e.Equals("chacha20-poly1305@openssh.com");
		}

		/// <summary>
		/// Returns a copy of the packet with secret bytes overwritten by 42 ('*'), where o is the
		/// offset of the message type byte. If a type-50 request is too short or is not a
		/// "password" request, the original array is returned instead of a copy.
		/// </summary>
		private byte[] MaskSensitiveFields(byte[] e, int o)
		{
			byte[] m = new byte[e.Length];
			Array.Copy(e, 0, m, 0, m.Length);
			Packet packet = new Packet(m);
			packet.Skip(o);
			byte b = packet.ReadByte();

			if (b == 50)
			{
				packet.ReadString();

				packet.ReadString();

				if (packet.Remaining() == 0)
				{
					return e;
				}
				
				if(!packet.ReadString().Equals("password"))
				{
					return e;
				}

				// When the flag is set, a second length-prefixed string that follows the first is
				// masked too.
				bool flag = packet.ReadBoolean();
				int num = packet.ReadInt32();
				for (int i = 0; i < num; i++)
				{
					m[packet.GetPosition() + i] = 42;
				}

				if (flag)
				{
					packet.Skip(num);
					num = packet.ReadInt32();
					for (int i = 0; i < num; i++)
					{
						m[packet.GetPosition() + i] = 42;
					}
				}
				return m;
			}

			if (b == 61)
			{
				// Masks each length-prefixed string in a counted list, skipping past each one to
				// reach the next length.
				int num2 = packet.ReadInt32();
				for (int i = 0; i < num2; i++)
				{
					int num3 = packet.ReadInt32();
					for (int j = 0; j < num3; j++)
					{
						m[packet.GetPosition() + j] = 42;
					}

					packet.Skip(num3);
				}

				return m;
			}

			// For types 31 and 33, only the first length-prefixed string is masked.
			if (b == 31 || b == 33)
			{
				int num4 = packet.ReadInt32();
				for (int i = 0; i < num4; i++)
				{
					m[packet.GetPosition() + i] = 42;
				}
			}

			return m;
		}
	}
}
