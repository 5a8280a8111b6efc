using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AeadCiphers
{
	/// <summary>
	/// Managed replacement for the Windows CNG (bcrypt.dll) calls the engine's CNG classes make.
	/// Handles are keys of an in-process table; algorithm handles remember the chaining mode,
	/// key handles the key, and the operations run on System.Security.Cryptography (AES, 3DES,
	/// AES-GCM) with the same calling conventions (NTSTATUS-style return codes, IV updated in
	/// place).
	/// </summary>
	internal static partial class BCryptNative
	{
		public const string ChainingModeProperty = "ChainingMode";
		public const string ChainingModeCbc = "ChainingModeCBC";
		public const string ChainingModeEcb = "ChainingModeECB";
		public const string ChainingModeCfb = "ChainingModeCFB";
		public const string ChainingModeGcm = "ChainingModeGCM";
		public const string ChainModeCbc = ChainingModeCbc;
		public const string ChainModeEcb = ChainingModeEcb;
		public const string ChainModeCfb = ChainingModeCfb;
		public const string ObjectLengthProperty = "ObjectLength";
		public const string MessageBlockLengthProperty = "MessageBlockLength";
		public const string AuthTagLengthProperty = "AuthTagLength";
		public const string KeyDataBlob = "KeyDataBlob";
		public const string KeyDataBlobType = KeyDataBlob;
		public const string DhAlgorithmId = "DH";
		public const string FullPrivateBlob = "RSAFULLPRIVATEBLOB";
		public const string PrivateBlob = "RSAPRIVATEBLOB";
		public const string PublicBlob = "RSAPUBLICBLOB";

		/// <summary>"KDBM" little-endian, the BCRYPT_KEY_DATA_BLOB magic.</summary>
		public static readonly byte[] KeyDataBlobMagic = { 0x4B, 0x44, 0x42, 0x4D };
		public static readonly byte[] KeyDataBlobHeader = KeyDataBlobMagic;
		public static readonly byte[] RsaPublicMagic = Encoding.ASCII.GetBytes("RSA1");
		public static readonly byte[] RsaPrivateMagic = Encoding.ASCII.GetBytes("RSA2");
		public static readonly byte[] RsaFullPrivateMagic = Encoding.ASCII.GetBytes("RSA3");

		/// <summary>
		/// The values follow NTSTATUS codes; the uint-returning methods return the same bits.
		/// </summary>
		internal const int StatusSuccess = 0;
		internal const int StatusInvalidParameter = unchecked((int)0xC000000D);
		internal const int StatusInvalidHandle = unchecked((int)0xC0000008);
		internal const int StatusAuthTagMismatch = unchecked((int)0xC000A002);
		internal const int StatusBufferTooSmall = unchecked((int)0xC0000023);
		internal const int StatusNotSupported = unchecked((int)0xC00000BB);

		internal sealed class AlgorithmHandle
		{
			public string Name;
			public string ChainingMode = ChainingModeCbc;
			public int MessageBlockLength;
		}

		internal sealed class KeyHandleState
		{
			public AlgorithmHandle Algorithm;
			public byte[] Key;
			public int MessageBlockLength;
			public RSA Rsa;
			public bool Exportable = true;
		}

		private static readonly ConcurrentDictionary<long, object> handles = new ConcurrentDictionary<long, object>();
		private static long nextHandle = 0x1000;

		internal static IntPtr Register(object value)
		{
			// The counter is incremented before use, so the first handle is 0x1001; IntPtr.Zero is
			// never issued, and ids are never reused.
			long id = Interlocked.Increment(ref nextHandle);
			handles[id] = value;
			return new IntPtr(id);
		}

		internal static T Lookup<T>(IntPtr handle) where T : class
		{
			object value;
			// Returns null both for an unknown id and for a handle of another type, so callers can
			// probe one handle as either kind.
			return handles.TryGetValue(handle.ToInt64(), out value) ? value as T : null;
		}

		internal static void Release(IntPtr handle)
		{
			object value;
			handles.TryRemove(handle.ToInt64(), out value);
		}

		public static int OpenAlgorithmProvider(out IntPtr algorithm, string name, string provider, int flags)
		{
			// Upper-casing lets "aes" match the name comparisons below.
			algorithm = Register(new AlgorithmHandle { Name = name.ToUpperInvariant() });
			return StatusSuccess;
		}

		public static int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string name, string provider, int flags)
		{
			return OpenAlgorithmProvider(out algorithm, name, provider, flags);
		}

		public static int CloseAlgorithmProvider(IntPtr algorithm, int flags)
		{
			Release(algorithm);
			return StatusSuccess;
		}

		public static int DestroyKey(IntPtr key)
		{
			Release(key);
			return StatusSuccess;
		}

		public static int SetPropertyValue(IntPtr handle, string property, byte[] value, int flags)
		{
			AlgorithmHandle algorithm = Lookup<AlgorithmHandle>(handle);
			KeyHandleState key = Lookup<KeyHandleState>(handle);
			if (algorithm == null && key == null) return StatusInvalidHandle;
			if (property == ChainingModeProperty)
			{
				// CNG strings are UTF-16 with a terminating NUL; trimming it lets the mode match
				// the constants.
				string mode = Encoding.Unicode.GetString(value).TrimEnd('\0');
				if (algorithm != null) algorithm.ChainingMode = mode;
				else key.Algorithm.ChainingMode = mode;
				return StatusSuccess;
			}
			if (property == MessageBlockLengthProperty)
			{
				// Four or more bytes are read as an int in machine byte order; a shorter value
				// uses its first byte only, and an empty array throws.
				int length = value.Length >= 4 ? BitConverter.ToInt32(value, 0) : value[0];
				if (algorithm != null)
				{
					if (algorithm.Name == "3DES" || algorithm.Name == "AES")
					{
						// AES and 3DES accept a block length only once the algorithm is in CFB
						// mode, so the chaining mode must be set first. Key handles skip this
						// check.
						if (algorithm.ChainingMode != ChainingModeCfb) return StatusNotSupported;
					}
					algorithm.MessageBlockLength = length;
				}
				else
				{
					key.MessageBlockLength = length;
				}
				return StatusSuccess;
			}
			// Unknown properties are accepted and ignored.
			return StatusSuccess;
		}

		public static void SetProperty(IntPtr handle, string property, byte[] value)
		{
			int status = SetPropertyValue(handle, property, value, 0);
			if (status != StatusSuccess) throw new CryptographicException("BCryptSetProperty failed with status " + status + ".");
		}

		public static int BCryptSetProperty(IntPtr handle, string property, byte[] value, int flags)
		{
			return SetPropertyValue(handle, property, value, flags);
		}

		public static int SetKeyProperty(IntPtr key, string property, byte[] value, int size, int flags)
		{
			return SetPropertyValue(key, property, value, flags);
		}

		public static byte[] GetProperty(IntPtr handle, string property)
		{
			if (property == ObjectLengthProperty)
			{
				return BitConverter.GetBytes(64);
			}
			if (property == AuthTagLengthProperty)
			{
				// Three ints follow: minimum tag length 12, maximum 16, step 1, the same for every
				// handle.
				byte[] lengths = new byte[12];
				BitConverter.GetBytes(12).CopyTo(lengths, 0);
				BitConverter.GetBytes(16).CopyTo(lengths, 4);
				BitConverter.GetBytes(1).CopyTo(lengths, 8);
				return lengths;
			}
			AlgorithmHandle algorithm = Lookup<AlgorithmHandle>(handle);
			if (property == ChainingModeProperty && algorithm != null)
			{
				// The NUL terminator is added back to match the form SetPropertyValue accepts.
				return Encoding.Unicode.GetBytes(algorithm.ChainingMode + "\0");
			}
			throw new CryptographicException("BCryptGetProperty: property " + property + " is not available.");
		}

		/// <summary>Imports a KeyDataBlob: magic, version, key length, key.</summary>
		public static uint ImportKey(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, IntPtr keyObject, int objectLength, byte[] blob, int blobLength, uint flags)
		{
			key = IntPtr.Zero;
			AlgorithmHandle alg = Lookup<AlgorithmHandle>(algorithm);
			if (alg == null) return unchecked((uint)StatusInvalidHandle);
			// The blob layout is: magic at 0, version at 4, key length at 8, and the key from 12
			// on; magic and version are not read. For example, a 44-byte blob carries a 32-byte
			// key.
			if (blob == null || blobLength < 12) return unchecked((uint)StatusInvalidParameter);
			int keyLength = BitConverter.ToInt32(blob, 8);
			if (keyLength < 0 || 12 + keyLength > blobLength) return unchecked((uint)StatusInvalidParameter);
			byte[] material = new byte[keyLength];
			Array.Copy(blob, 12, material, 0, keyLength);
			// The key takes the algorithm's MessageBlockLength as it is now, and later changes to
			// the algorithm do not reach it. The chaining mode, by contrast, is read live through
			// Algorithm on every call.
			key = Register(new KeyHandleState { Algorithm = alg, Key = material, MessageBlockLength = alg.MessageBlockLength });
			return 0;
		}

		public static uint BCryptImportKey(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, IntPtr keyObject, int objectLength, byte[] blob, int blobLength, uint flags)
		{
			return ImportKey(algorithm, importKey, blobType, out key, keyObject, objectLength, blob, blobLength, flags);
		}

		public static int GenerateSymmetricKey(IntPtr algorithm, out IntPtr key, byte[] keyObject, int objectLength, byte[] secret, int secretLength, int flags)
		{
			key = IntPtr.Zero;
			AlgorithmHandle alg = Lookup<AlgorithmHandle>(algorithm);
			if (alg == null) return StatusInvalidHandle;
			byte[] material = new byte[secretLength];
			Array.Copy(secret, material, secretLength);
			key = Register(new KeyHandleState { Algorithm = alg, Key = material, MessageBlockLength = alg.MessageBlockLength });
			return StatusSuccess;
		}

		private const int BlockPaddingFlag = 1;

		public static int Encrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags)
		{
			return Transform(key, true, input, inputLength, iv, ivLength, output, outputLength, out written, flags);
		}

		public static int Decrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags)
		{
			return Transform(key, false, input, inputLength, iv, ivLength, output, outputLength, out written, flags);
		}

		public static int BCryptEncrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags)
		{
			return Encrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out written, flags);
		}

		public static int BCryptDecrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags)
		{
			return Decrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out written, flags);
		}

		private static SymmetricAlgorithm CreateAlgorithm(KeyHandleState state)
		{
			SymmetricAlgorithm algorithm;
			switch (state.Algorithm.Name)
			{
				case "3DES": case "3DES_112": algorithm = TripleDES.Create(); break;
				case "DES": algorithm = DES.Create(); break;
				// Any name other than 3DES, 3DES_112 or DES runs as AES.
				default: algorithm = Aes.Create(); break;
			}
			algorithm.Key = state.Key;
			return algorithm;
		}

		private static int Transform(IntPtr keyHandle, bool encrypt, byte[] input, int inputLength, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags)
		{
			written = 0;
			KeyHandleState state = Lookup<KeyHandleState>(keyHandle);
			if (state == null) return StatusInvalidHandle;
			try
			{
				// The input is copied, so inputLength may be shorter than the array.
				byte[] data = new byte[inputLength];
				Array.Copy(input, data, inputLength);
				byte[] result;
				// XTS-AES ignores the chaining mode and the padding flag.
				if (state.Algorithm.Name == "XTS-AES")
				{
					result = Xts(state, encrypt, data, iv);
				}
				else
				{
					using (SymmetricAlgorithm algorithm = CreateAlgorithm(state))
					{
						PaddingMode padding = (flags & BlockPaddingFlag) != 0 ? PaddingMode.PKCS7 : PaddingMode.None;
						// The IV is sized to the cipher block, 16 bytes for AES and 8 for
						// DES/3DES. A shorter IV is zero-filled, and a longer one is cut.
						byte[] ivValue = new byte[algorithm.BlockSize / 8];
						if (iv != null) Array.Copy(iv, ivValue, Math.Min(ivLength, ivValue.Length));
						switch (state.Algorithm.ChainingMode)
						{
							case ChainingModeEcb:
								result = encrypt ? algorithm.EncryptEcb(data, padding) : algorithm.DecryptEcb(data, padding);
								break;
							case ChainingModeCfb:
								// MessageBlockLength is in bytes and the feedback size in bits.
								// For example, 16 gives 128-bit CFB; 0 falls back to 8-bit CFB.
								int feedback = state.MessageBlockLength > 0 ? state.MessageBlockLength * 8 : 8;
								result = encrypt ? algorithm.EncryptCfb(data, ivValue, padding, feedback) : algorithm.DecryptCfb(data, ivValue, padding, feedback);
								// The IV is advanced by the ciphertext (the output when
								// encrypting, the input when decrypting), so the next call
								// continues the same stream.
								if (iv != null) UpdateCfbIv(iv, ivLength, encrypt ? result : data, feedback / 8);
								break;
							default:
								result = encrypt ? algorithm.EncryptCbc(data, ivValue, padding) : algorithm.DecryptCbc(data, ivValue, padding);
								// In CBC the next IV is the last ciphertext block. Input shorter
								// than one block leaves the IV unchanged.
								byte[] lastCipher = encrypt ? result : data;
								if (iv != null && lastCipher.Length >= ivValue.Length)
								{
									Array.Copy(lastCipher, lastCipher.Length - ivValue.Length, iv, 0, Math.Min(ivLength, ivValue.Length));
								}
								break;
						}
					}
				}
				// With a null output this is only a size query, yet the cipher has already run and
				// the caller's IV has already been advanced; the same holds when
				// StatusBufferTooSmall is returned.
				if (output == null)
				{
					written = result.Length;
					return StatusSuccess;
				}
				if (result.Length > outputLength) return StatusBufferTooSmall;
				Array.Copy(result, output, result.Length);
				written = result.Length;
				return StatusSuccess;
			}
			catch (CryptographicException)
			{
				// Only CryptographicException, such as bad padding or a wrong key size, becomes a
				// status; other exceptions propagate.
				return StatusInvalidParameter;
			}
		}

		private static void UpdateCfbIv(byte[] iv, int ivLength, byte[] cipher, int segment)
		{
			if (cipher.Length == 0) return;
			byte[] register = new byte[ivLength + cipher.Length];
			Array.Copy(iv, register, ivLength);
			Array.Copy(cipher, 0, register, ivLength, cipher.Length);
			// The old IV and the new ciphertext act as a shift register; the newest ivLength bytes
			// are kept. With ivLength 16 and 5 cipher bytes, the new IV is the last 11 old bytes
			// followed by the 5 cipher bytes.
			Array.Copy(register, register.Length - ivLength, iv, 0, ivLength);
		}

		/// <summary>XTS-AES (IEEE 1619) over whole blocks; the IV holds the data-unit number.</summary>
		private static byte[] Xts(KeyHandleState state, bool encrypt, byte[] data, byte[] iv)
		{
			// The first half of the key encrypts data and the second half encrypts the tweak; a
			// 64-byte key gives two AES-256 keys.
			int half = state.Key.Length / 2;
			byte[] k1 = new byte[half], k2 = new byte[half];
			Array.Copy(state.Key, k1, half);
			Array.Copy(state.Key, half, k2, 0, half);
			// MessageBlockLength sets the data-unit size; when it is 0, the whole input is one
			// unit.
			int unit = state.MessageBlockLength > 0 ? state.MessageBlockLength : data.Length;
			// The starting unit number is the first 8 IV bytes in machine order; it grows by one
			// per unit.
			ulong sector = iv != null && iv.Length >= 8 ? BitConverter.ToUInt64(iv, 0) : 0;
			byte[] output = new byte[data.Length];
			using (Aes a1 = Aes.Create())
			using (Aes a2 = Aes.Create())
			{
				a1.Key = k1;
				a2.Key = k2;
				for (int start = 0; start < data.Length; start += unit, sector++)
				{
					byte[] tweak = new byte[16];
					BitConverter.GetBytes(sector).CopyTo(tweak, 0);
					tweak = a2.EncryptEcb(tweak, PaddingMode.None);
					int end = Math.Min(data.Length, start + unit);
					// Only whole 16-byte blocks are transformed; a partial tail of a unit stays
					// zero in the output.
					for (int b = start; b + 16 <= end; b += 16)
					{
						byte[] block = new byte[16];
						for (int i = 0; i < 16; i++) block[i] = (byte)(data[b + i] ^ tweak[i]);
						block = encrypt ? a1.EncryptEcb(block, PaddingMode.None) : a1.DecryptEcb(block, PaddingMode.None);
						for (int i = 0; i < 16; i++) output[b + i] = (byte)(block[i] ^ tweak[i]);
						SystemCrypto.Mul2(tweak);
					}
				}
			}
			return output;
		}

		/// <summary>
		/// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO: nonce, associated data, the tag buffer
		/// (TagPointer) and the chaining flags. The running GCM state stays with it between
		/// chained calls.
		/// </summary>
		internal struct AuthenticatedCipherModeInfo : IDisposable
		{
			public byte[] Nonce;
			public byte[] AuthData;
			public int TagSize;
			public IntPtr TagPointer;
			public int Flags;
			public int MacContextSize;
			internal GcmStream Stream;

			public AuthenticatedCipherModeInfo(byte[] nonce, byte[] associatedData, byte[] tag, int macContextSize)
			{
				Nonce = nonce;
				AuthData = associatedData ?? new byte[0];
				TagSize = tag == null ? 16 : tag.Length;
				// The tag lives in unmanaged memory and at least 1 byte is allocated, even for an
				// empty tag. The struct is copied by value, so every copy shares TagPointer, and
				// only one copy may call Dispose.
				TagPointer = Marshal.AllocHGlobal(Math.Max(1, TagSize));
				if (tag != null && tag.Length > 0) Marshal.Copy(tag, 0, TagPointer, tag.Length);
				Flags = 0;
				MacContextSize = macContextSize;
				Stream = null;
			}

			public void SetTag(byte[] tag)
			{
				if (tag == null) return;
				if (tag.Length != TagSize)
				{
					if (TagPointer != IntPtr.Zero) Marshal.FreeHGlobal(TagPointer);
					TagSize = tag.Length;
					TagPointer = Marshal.AllocHGlobal(Math.Max(1, TagSize));
				}
				Marshal.Copy(tag, 0, TagPointer, tag.Length);
			}

			public void Dispose()
			{
				if (TagPointer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(TagPointer);
					TagPointer = IntPtr.Zero;
				}
				Stream = null;
			}
		}

		public static byte[] Encrypt(IntPtr key, byte[] data, byte[] macContext, ref AuthenticatedCipherModeInfo info)
		{
			return Authenticated(key, data, ref info, true);
		}

		public static byte[] Decrypt(IntPtr key, byte[] data, byte[] macContext, ref AuthenticatedCipherModeInfo info)
		{
			return Authenticated(key, data, ref info, false);
		}

		private const int ChainCallsFlag = 1;

		private static byte[] Authenticated(IntPtr keyHandle, byte[] data, ref AuthenticatedCipherModeInfo info, bool encrypt)
		{
			KeyHandleState state = Lookup<KeyHandleState>(keyHandle);
			// Unlike Transform, the authenticated path throws instead of returning a status.
			if (state == null) throw new CryptographicException("Invalid key handle.");
			// The GCM state starts on the first call only; Nonce and AuthData changes made between
			// chained calls have no effect until the message is finished.
			if (info.Stream == null)
			{
				info.Stream = new GcmStream(state.Key);
				info.Stream.Start(info.Nonce, info.AuthData);
			}
			byte[] output = new byte[data.Length];
			info.Stream.Process(data, 0, data.Length, output, 0, encrypt);
			// Without ChainCallsFlag the tag is finished and Stream is cleared, so the next call
			// with the same info starts a new message. With the flag, the returned plaintext has
			// not been checked against any tag yet.
			if ((info.Flags & ChainCallsFlag) == 0)
			{
				byte[] tag = info.Stream.Finish();
				info.Stream = null;
				if (encrypt)
				{
					Marshal.Copy(tag, 0, info.TagPointer, Math.Min(info.TagSize, tag.Length));
				}
				else
				{
					byte[] expected = new byte[info.TagSize];
					Marshal.Copy(info.TagPointer, expected, 0, info.TagSize);
					byte[] computed = new byte[info.TagSize];
					// The computed tag is cut to TagSize, so a tag shorter than 16 bytes is
					// checked only on its leading bytes; if TagSize exceeds the computed length,
					// the extra bytes compare as zero.
					Array.Copy(tag, computed, Math.Min(tag.Length, computed.Length));
					if (!CryptographicOperations.FixedTimeEquals(expected, computed))
					{
						// The decrypted buffer is dropped here, so no plaintext reaches the caller
						// after a tag mismatch on the final call.
						throw new EngineException(2001, "Failed to decrypt: invalid cipher/tag.");
					}
				}
			}
			return output;
		}

		/// <summary>BCRYPT_PSS_PADDING_INFO.</summary>
		internal partial struct PssPaddingInfo
		{
			public string AlgorithmId;
			public int SaltSize;
		}

		/// <summary>BCRYPT_PKCS1_PADDING_INFO.</summary>
		internal struct Pkcs1PaddingInfo
		{
			public string AlgorithmId;
		}
	}

	/// <summary>RSA part of the CNG replacement: key handles hold a System.Security.Cryptography.RSA.</summary>
	internal static partial class BCryptNative2
	{
		public const int PadPkcs1 = 2;
		public const int PadPss = 8;
		public const int AllowPlaintextExportFlag = 2;

		internal static IntPtr RegisterRsa(RSA rsa)
		{
			// RSA handles share the symmetric table and are freed with BCryptNative.Release.
			return BCryptNative.Register(new BCryptNative.KeyHandleState { Rsa = rsa });
		}

		private static RSA Get(IntPtr key)
		{
			BCryptNative.KeyHandleState state = BCryptNative.Lookup<BCryptNative.KeyHandleState>(key);
			return state == null ? null : state.Rsa;
		}

		private static void WriteLe(System.IO.Stream s, int value)
		{
			s.Write(BitConverter.GetBytes(value), 0, 4);
		}

		/// <summary>Writes a BCRYPT_RSAKEY_BLOB (header then big-endian values).</summary>
		public static uint ExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr reserved, byte[] output, int outputLength, out int written, int flags)
		{
			written = 0;
			RSA rsa = Get(key);
			if (rsa == null) return unchecked((uint)BCryptNative.StatusInvalidHandle);
			bool full = blobType == BCryptNative.FullPrivateBlob;
			bool priv = full || blobType == BCryptNative.PrivateBlob;
			RSAParameters p = rsa.ExportParameters(priv);
			System.IO.MemoryStream ms = new System.IO.MemoryStream();
			byte[] magic = full ? BCryptNative.RsaFullPrivateMagic : priv ? BCryptNative.RsaPrivateMagic : BCryptNative.RsaPublicMagic;
			ms.Write(magic, 0, 4);
			// The header is magic, bit length, exponent bytes, modulus bytes, and the two prime
			// lengths. A 2048-bit key with exponent 65537 gives 2048, 3, 256, 128, 128.
			WriteLe(ms, p.Modulus.Length * 8);
			WriteLe(ms, p.Exponent.Length);
			WriteLe(ms, p.Modulus.Length);
			// A public blob records zero-length primes and carries no primes.
			WriteLe(ms, priv ? p.P.Length : 0);
			WriteLe(ms, priv ? p.Q.Length : 0);
			ms.Write(p.Exponent, 0, p.Exponent.Length);
			ms.Write(p.Modulus, 0, p.Modulus.Length);
			if (priv)
			{
				ms.Write(p.P, 0, p.P.Length);
				ms.Write(p.Q, 0, p.Q.Length);
				if (full)
				{
					// After the primes, a full blob holds exponent1, exponent2, the coefficient
					// and then the private exponent.
					ms.Write(p.DP, 0, p.DP.Length);
					ms.Write(p.DQ, 0, p.DQ.Length);
					ms.Write(p.InverseQ, 0, p.InverseQ.Length);
					ms.Write(p.D, 0, p.D.Length);
				}
			}
			byte[] blob = ms.ToArray();
			written = blob.Length;
			// Written already holds the blob size, so a null output serves as a size query.
			if (output == null) return 0;
			if (outputLength < blob.Length) return unchecked((uint)BCryptNative.StatusBufferTooSmall);
			Array.Copy(blob, output, blob.Length);
			return 0;
		}

		public static uint SetProperty(IntPtr key, string property, byte[] value, int size, uint flags)
		{
			// Only the handle is checked; no property is stored.
			return Get(key) == null ? unchecked((uint)BCryptNative.StatusInvalidHandle) : 0u;
		}

		private static HashAlgorithmName Hash(string id)
		{
			// A null algorithm id means SHA-1.
			return CryptoEngine.ToHashAlgorithmName(id ?? "SHA1");
		}

		private static uint Sign(IntPtr key, string algorithmId, RSASignaturePadding padding, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int written)
		{
			written = 0;
			RSA rsa = Get(key);
			if (rsa == null) return unchecked((uint)BCryptNative.StatusInvalidHandle);
			if (signature == null)
			{
				// A size query returns the modulus size in bytes; 2048 bits gives 256.
				written = rsa.KeySize / 8;
				return 0;
			}
			byte[] value = new byte[hashLength];
			Array.Copy(hash, value, hashLength);
			byte[] result = rsa.SignHash(value, Hash(algorithmId), padding);
			if (result.Length > signatureLength) return unchecked((uint)BCryptNative.StatusBufferTooSmall);
			Array.Copy(result, signature, result.Length);
			written = result.Length;
			return 0;
		}

		public static uint SignHashPss(IntPtr key, ref BCryptNative.PssPaddingInfo info, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int written, int flags)
		{
			return Sign(key, info.AlgorithmId, RSASignaturePadding.Pss, hash, hashLength, signature, signatureLength, out written);
		}

		public static uint SignHashPkcs1(IntPtr key, ref BCryptNative.Pkcs1PaddingInfo info, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int written, int flags)
		{
			return Sign(key, info.AlgorithmId, RSASignaturePadding.Pkcs1, hash, hashLength, signature, signatureLength, out written);
		}

		private static uint Verify(IntPtr key, string algorithmId, RSASignaturePadding padding, byte[] hash, int hashLength, byte[] signature, int signatureLength)
		{
			RSA rsa = Get(key);
			if (rsa == null) return unchecked((uint)BCryptNative.StatusInvalidHandle);
			byte[] value = new byte[hashLength];
			Array.Copy(hash, value, hashLength);
			byte[] sig = new byte[signatureLength];
			Array.Copy(signature, sig, signatureLength);
			return rsa.VerifyHash(value, sig, Hash(algorithmId), padding) ? 0u : 0xC000A000u;
		}

		public static uint VerifySignaturePss(IntPtr key, ref BCryptNative.PssPaddingInfo info, byte[] hash, int hashLength, byte[] signature, int signatureLength, int flags)
		{
			return Verify(key, info.AlgorithmId, RSASignaturePadding.Pss, hash, hashLength, signature, signatureLength);
		}

		public static uint VerifySignaturePkcs1(IntPtr key, ref BCryptNative.Pkcs1PaddingInfo info, byte[] hash, int hashLength, byte[] signature, int signatureLength, int flags)
		{
			return Verify(key, info.AlgorithmId, RSASignaturePadding.Pkcs1, hash, hashLength, signature, signatureLength);
		}
	}

	/// <summary>GF(2^128) helpers of the XTS code.</summary>
	internal static class SystemCrypto
	{
		/// <summary>Multiplies the 16-byte little-endian tweak by x (IEEE 1619 alpha).</summary>
		public static void Mul2(byte[] tweak)
		{
			int carry = 0;
			for (int i = 0; i < 16; i++)
			{
				int next = tweak[i] >> 7;
				tweak[i] = (byte)((tweak[i] << 1) | carry);
				carry = next;
			}
			// A bit carried out of byte 15 wraps into byte 0 as 0x87 (x^128 = x^7 + x^2 + x + 1).
			// A tweak with only the top bit of byte 15 set becomes 0x87 followed by 15 zero bytes.
			if (carry != 0) tweak[0] ^= 0x87;
		}
	}

	/// <summary>Rest of the CNG RSA class: key handles from the managed CNG replacement.</summary>
	internal partial class CngRsaAlgorithm
	{
		private void ImportRsaParameters(RSAParameters parameters)
		{
			// The previous handle is released first, so the table does not keep the old key.
			ClearRsa();
			RSA rsa = RSA.Create();
			rsa.ImportParameters(parameters);
			keyHandle = BCryptNative2.RegisterRsa(rsa);
			rsaParameters = parameters;
			KeySizeValue = rsa.KeySize;
		}

		private void CreateKey(int keySize)
		{
			// ClearRsa resets rsaParameters, and nothing sets them here, so they stay default for
			// a generated key.
			ClearRsa();
			RSA rsa = RSA.Create(keySize);
			keyHandle = BCryptNative2.RegisterRsa(rsa);
			KeySizeValue = keySize;
		}

		public void ClearRsa()
		{
			if (keyHandle != IntPtr.Zero)
			{
				BCryptNative.Release(keyHandle);
				keyHandle = IntPtr.Zero;
			}
			rsaParameters = default(RSAParameters);
		}

		private RSA CurrentRsa()
		{
			BCryptNative.KeyHandleState state = BCryptNative.Lookup<BCryptNative.KeyHandleState>(keyHandle);
			// Also thrown after ClearRsa, or when the handle holds no RSA key.
			if (state == null || state.Rsa == null) throw new EngineException("Specified RSA keys are invalid.");
			return state.Rsa;
		}

		private static RSAEncryptionPadding Padding(bool oaep, string digestOid)
		{
			if (!oaep) return RSAEncryptionPadding.Pkcs1;
			// A null digest selects OAEP with SHA-1.
			HashAlgorithmName hash = CryptoEngine.ToHashAlgorithmName(digestOid ?? "SHA1");
			return RSAEncryptionPadding.CreateOaep(hash);
		}

		public byte[] EncryptRsa(byte[] data, bool oaep, byte[] label, string encodingOid, string digestOid)
		{
			return CurrentRsa().Encrypt(data, Padding(oaep, digestOid));
		}

		public byte[] DecryptRsa(byte[] data, bool oaep, byte[] label, string encodingOid, string digestOid)
		{
			return CurrentRsa().Decrypt(data, Padding(oaep, digestOid));
		}
	}
}
