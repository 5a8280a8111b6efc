using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace AeadCiphers
{
	/// <summary>
	/// The engine's all-purpose crypto object: one hash/HMAC or one cipher per instance, plus the
	/// static helpers (random data, hashes, PBKDF2, Diffie-Hellman, EC keys, ML-KEM).
	/// Hashes, HMAC, AES, 3DES, DES, RSA, DH and NIST ECDH use System.Security.Cryptography; the
	/// ciphers .NET lacks (Blowfish, CAST-128, Twofish, Serpent, RC4, RC2, raw ChaCha20 and
	/// Poly1305 for chacha20-poly1305@openssh.com), X25519 and ML-KEM use BouncyCastle.
	/// </summary>
	internal partial class CryptoEngine
	{
		/// <summary>
		/// This is the ML-KEM-768 ciphertext length. X25519 public keys are 32 bytes.
		/// </summary>
		public const int MLKEM768_CIPHERTEXT_SIZE = 1088;
		public const int X25519_PK_SIZE = 32;

		/// <summary>Algorithm ids reported by GetAlgorithmId.</summary>
		internal const int IdNone = 0, IdAes = 1, IdTripleDes = 2, IdDes = 3, IdBlowfish = 4, IdCast128 = 5, IdArcfour = 6, IdTwofish = 7, IdSerpent = 8, IdRc2 = 9,
			IdChacha20 = 10, IdAesCcm = 14, IdAesGcm = 15, IdChachaPoly = 16,
			IdMd5 = 21, IdSha1 = 23, IdSha224 = 24, IdSha256 = 25, IdSha512 = 27, IdRipemd160 = 28, IdSha384 = 30;

		private int algorithmId;

		// hash / HMAC
		private HashCalculator hash;
		private byte[] hashValue;

		// block and stream ciphers
		private ICryptoTransform transform;
		private IBufferedCipher bcCipher;
		private IStreamCipher streamCipher;
		private bool decrypting;
		private byte[] cipherKey;

		// AEAD
		private byte[] aeadNonce;
		/// <summary>
		/// Empty rather than null, so the AEAD paths and Poly1305Tag can always read it.
		/// </summary>
		private byte[] aeadData = new byte[0];
		private int aeadTagLength = 16;

		// RSA verification
		private RSA rsa;

		// ---------- hashing and HMAC ----------

		private static int HashId(string normalized)
		{
			switch (normalized)
			{
				case "MD5": return IdMd5;
				case "SHA1": return IdSha1;
				case "SHA224": return IdSha224;
				case "SHA256": return IdSha256;
				case "SHA384": return IdSha384;
				case "SHA512": return IdSha512;
				case "RIPEMD160": return IdRipemd160;
				default: return 0;
			}
		}

		public void SetAlgorithm(string name)
		{
			hash = HashCalculator.Create(name, null);
			hashValue = null;
			// Names outside the HashId list, such as SHA-3, report 0.
			algorithmId = HashId(hash.Name);
		}

		public void SetHashAlgorithm(string name) { SetAlgorithm(name); }

		public void InitHmac(string name, byte[] key)
		{
			// A null key becomes an empty one, the form GetMacSize uses for HMAC. Passing null is
			// the form used for plain hashes.
			hash = HashCalculator.Create(name, key ?? new byte[0]);
			hashValue = null;
			algorithmId = HashId(hash.Name);
		}

		public void HashUpdateRange(byte[] data, int offset, int count, bool final)
		{
			hash.Update(data, offset, count);
			// The value is kept, so GetHashValue returns it without finishing again.
			if (final) hashValue = hash.Finish();
		}

		/// <summary>
		/// Null data counts as zero bytes.
		/// </summary>
		public void HashUpdate(byte[] data, bool final) { HashUpdateRange(data, 0, data == null ? 0 : data.Length, final); }
		public void Update(byte[] data, bool final) { HashUpdate(data, final); }
		public void Update(byte[] data, int offset, int count, bool final) { HashUpdateRange(data, offset, count, final); }
		public void UpdateFinal(byte[] data, bool final) { HashUpdate(data, final); }

		/// <summary>The value of the last finished message (finishing the running one if needed).</summary>
		public byte[] GetHashValue()
		{
			// Finishes the running message only if no value is stored yet.
			if (hashValue == null) hashValue = hash.Finish();
			return hashValue;
		}

		/// <summary>
		/// Clearing the stored value makes the next call finish the next message.
		/// </summary>
		public byte[] Finish() { byte[] v = GetHashValue(); hashValue = null; return v; }
		public byte[] GetDigest() { return Finish(); }

		public void ResetHash()
		{
			hash.Reset();
			hashValue = null;
		}

		public byte[] ComputeHash(byte[] data)
		{
			// Resetting first keeps data from earlier Update calls out of the result.
			ResetHash();
			HashUpdate(data, true);
			return Finish();
		}

		public int GetHashLength() { return hash.Length; }

		public int GetAlgorithmId() { return algorithmId; }

		// ---------- UMAC ----------

		/// <summary>UMAC is not available in this build; SshAlgorithms does not offer it.</summary>
		public void InitUmac(byte[] key, int tagBits)
		{
			throw new CryptographicException("UMAC is not supported.");
		}

		public void UmacUpdate(byte[] data, int offset, int count) { throw new CryptographicException("UMAC is not supported."); }
		public void UmacFinish(byte[] nonce) { throw new CryptographicException("UMAC is not supported."); }
		public byte[] GetUmacTag() { throw new CryptographicException("UMAC is not supported."); }

		// ---------- ciphers ----------

		/// <summary>
		/// Sets up a cipher. The direction chosen here applies to every later Encrypt/Decrypt
		/// call (SSH counter mode initialises the inbound cipher for encryption and "decrypts"
		/// the counter blocks with it).
		/// </summary>
		public void InitCipher(string name, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding)
		{
			// Names are case-insensitive. A null name becomes "" and ends in the not-supported
			// exception.
			string n = (name ?? "").ToLowerInvariant();
			decrypting = decrypt;
			// The key array is kept as passed. The AEAD paths read it on every message.
			cipherKey = key;
			transform = null;
			bcCipher = null;
			streamCipher = null;
			// All transform fields stay null, so Transform returns a copy of the input.
			if (n == "none")
			{
				algorithmId = IdNone;
				return;
			}
			// These name checks must stay ahead of the generic "aes" prefix test below, or
			// "aes128-gcm" would become plain AES. For the same reason "chacha20-poly1305" is
			// tested before "chacha20".
			if (n == "aes-gcm" || n.StartsWith("aes-gcm", StringComparison.Ordinal) || n.StartsWith("aes128-gcm", StringComparison.Ordinal) || n.StartsWith("aes256-gcm", StringComparison.Ordinal))
			{
				algorithmId = IdAesGcm;
				aeadNonce = iv == null ? null : (byte[])iv.Clone();
				return;
			}
			if (n == "aes-ccm")
			{
				algorithmId = IdAesCcm;
				aeadNonce = iv == null ? null : (byte[])iv.Clone();
				return;
			}
			if (n == "chacha20-poly1305")
			{
				algorithmId = IdChachaPoly;
				// No nonce is taken from iv here. It must come from SetAeadNonce, and any nonce
				// left by an earlier InitCipher or SetAeadNonce stays in place until then.
				return;
			}
			if (n == "chacha20")
			{
				algorithmId = IdChacha20;
				ChaChaEngine chacha = new ChaChaEngine();
				// The 8-byte nonce is zero-filled or cut to length. For a stream cipher the
				// direction flag does not change the output.
				chacha.Init(!decrypt, new ParametersWithIV(new KeyParameter(key), PadIv(iv, 8)));
				streamCipher = chacha;
				return;
			}
			if (n == "arcfour" || n == "rc4" || n.StartsWith("arcfour", StringComparison.Ordinal))
			{
				algorithmId = IdArcfour;
				RC4Engine rc4 = new RC4Engine();
				rc4.Init(!decrypt, new KeyParameter(key));
				streamCipher = rc4;
				return;
			}
			SymmetricAlgorithm dotnet = null;
			IBlockCipher block = null;
			// Any remaining "aes" name ("aes128-ctr", "aes256-cbc") is plain AES. The chaining
			// comes from mode, not from the name.
			if (n.StartsWith("aes", StringComparison.Ordinal) || n == "rijndael") { algorithmId = IdAes; dotnet = Aes.Create(); }
			else if (n == "3des" || n == "tripledes" || n == "des-ede3" || n == "des3" || n == "3des-ede") { algorithmId = IdTripleDes; dotnet = TripleDES.Create(); }
			else if (n == "des") { algorithmId = IdDes; dotnet = DES.Create(); }
			else if (n == "blowfish") { algorithmId = IdBlowfish; block = new BlowfishEngine(); }
			else if (n == "cast128" || n == "cast5") { algorithmId = IdCast128; block = new Cast5Engine(); }
			else if (n == "twofish" || n.StartsWith("twofish", StringComparison.Ordinal)) { algorithmId = IdTwofish; block = new TwofishEngine(); }
			else if (n == "serpent" || n.StartsWith("serpent", StringComparison.Ordinal)) { algorithmId = IdSerpent; block = new SerpentEngine(); }
			else if (n == "rc2") { algorithmId = IdRc2; block = new RC2Engine(); }
			else throw new CryptographicException("Could not create symmetric algorithm: \"" + name + "\" not supported.");

			if (dotnet != null)
			{
				// Every mode other than ECB or CFB runs as CBC. For example, a caller asking for
				// CTR or OFB gets CBC.
				dotnet.Mode = mode == CipherMode.ECB || mode == CipherMode.CFB ? mode : CipherMode.CBC;
				// This is CFB with 8-bit feedback, matching the 8-bit CfbBlockCipher on the
				// BouncyCastle path.
				if (mode == CipherMode.CFB) dotnet.FeedbackSize = 8;
				// PaddingMode has no member with value 0, so an unset value (default) means no
				// padding rather than an error.
				dotnet.Padding = padding == (PaddingMode)0 ? PaddingMode.None : padding;
				dotnet.Key = key;
				// ECB has no IV. Otherwise the IV is cut or zero-filled to the block size: 16
				// bytes for AES, 8 for DES and 3DES.
				if (dotnet.Mode != CipherMode.ECB) dotnet.IV = PadIv(iv, dotnet.BlockSize / 8);
				transform = decrypt ? dotnet.CreateDecryptor() : dotnet.CreateEncryptor();
				return;
			}
			IBlockCipher chained = mode == CipherMode.ECB ? block : mode == CipherMode.CFB ? (IBlockCipher)new CfbBlockCipher(block, 8) : new CbcBlockCipher(block);
			// Only PKCS7 adds padding on this path. Any other mode means none, so a final call
			// must end on a whole block.
			bcCipher = padding == PaddingMode.PKCS7 ? new PaddedBufferedBlockCipher(chained, new Pkcs7Padding()) : new BufferedBlockCipher(chained);
			ICipherParameters parameters = new KeyParameter(key);
			// The IV is sized to the engine's block: 8 bytes for Blowfish, CAST-128 and RC2, 16
			// for Twofish and Serpent.
			if (mode != CipherMode.ECB) parameters = new ParametersWithIV(parameters, PadIv(iv, block.GetBlockSize()));
			bcCipher.Init(!decrypt, parameters);
		}

		public void Init(string name, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding) { InitCipher(name, key, iv, decrypt, mode, padding); }

		private static byte[] PadIv(byte[] iv, int length)
		{
			byte[] result = new byte[length];
			if (iv != null) Array.Copy(iv, result, Math.Min(length, iv.Length));
			return result;
		}

		public bool IsNoneCipher() { return algorithmId == IdNone && transform == null && bcCipher == null && streamCipher == null; }
		public bool IsAead() { return algorithmId == IdAesGcm || algorithmId == IdChachaPoly || algorithmId == IdAesCcm; }

		/// <summary>
		/// Runs data through the cipher in the direction chosen at InitCipher. final ends the
		/// message (padding is added or removed then).
		/// </summary>
		public byte[] Transform(byte[] data, int offset, int count, bool final)
		{
			// AEAD init leaves transform, bcCipher and streamCipher null, so this test must come
			// first. Otherwise the input would fall through to the plain copy below.
			if (IsAead())
			{
				return decrypting ? DecryptAead(data, offset, count, final) : EncryptAead(data, offset, count, final);
			}
			if (streamCipher != null)
			{
				// Stream output has the same length as the input; final has no effect.
				byte[] output = new byte[count];
				streamCipher.ProcessBytes(data, offset, count, output, 0);
				return output;
			}
			if (bcCipher != null)
			{
				// GetOutputSize allows for padding on the final call. Trim drops what was not
				// written.
				byte[] output = new byte[bcCipher.GetOutputSize(count)];
				int written = bcCipher.ProcessBytes(data, offset, count, output, 0);
				if (final) written += bcCipher.DoFinal(output, written);
				return Trim(output, written);
			}
			if (transform == null)
			{
				return DerTlv.Slice(data, offset, count);
			}
			if (final)
			{
				// Padding is added or removed only here.
				return transform.TransformFinalBlock(data, offset, count);
			}
			// The extra OutputBlockSize leaves room for a block a padding decryptor held back from
			// an earlier call.
			byte[] result = new byte[count + transform.OutputBlockSize];
			// An empty non-final chunk returns an empty array without touching the transform.
			int n = count == 0 ? 0 : transform.TransformBlock(data, offset, count, result, 0);
			return Trim(result, n);
		}

		private static byte[] Trim(byte[] data, int length)
		{
			// When fully written, the same array is returned rather than a copy.
			if (data.Length == length) return data;
			byte[] result = new byte[length];
			Array.Copy(data, result, length);
			return result;
		}

		public byte[] Encrypt(byte[] data, int offset, int count, bool final) { return Transform(data, offset, count, final); }
		public byte[] Decrypt(byte[] data, int offset, int count, bool final) { return Transform(data, offset, count, final); }
		public byte[] Process(byte[] data, int offset, int count, bool final) { return Transform(data, offset, count, final); }

		/// <summary>Nonce, tag length and associated data of the next AEAD message.</summary>
		public void SetAeadNonce(byte[] nonce, int tagLength, byte[] associatedData, bool reset)
		{
			// The nonce is cloned, so later changes to the caller's array do not alter it. Nonce,
			// tag length and associated data apply to every following message until set again.
			aeadNonce = nonce == null ? null : (byte[])nonce.Clone();
			aeadTagLength = tagLength;
			aeadData = associatedData ?? new byte[0];
		}

		public void SetAeadNonce(byte[] nonce, int tagLength, byte[] associatedData) { SetAeadNonce(nonce, tagLength, associatedData, true); }

		/// <summary>Returns ciphertext followed by the tag.</summary>
		public byte[] EncryptAead(byte[] data, int offset, int count, bool final)
		{
			byte[] plain = DerTlv.Slice(data, offset, count);
			// The output layout is the ciphertext, then the tag: count + aeadTagLength bytes.
			byte[] output = new byte[count + aeadTagLength];
			switch (algorithmId)
			{
				case IdAesGcm:
					// This constructor fixes the tag size and rejects sizes outside the range .NET
					// allows for GCM.
					using (System.Security.Cryptography.AesGcm gcm = new System.Security.Cryptography.AesGcm(cipherKey, aeadTagLength))
					{
						byte[] tag = new byte[aeadTagLength];
						byte[] cipher = new byte[count];
						gcm.Encrypt(aeadNonce, plain, cipher, tag, aeadData);
						Buffer.BlockCopy(cipher, 0, output, 0, count);
						Buffer.BlockCopy(tag, 0, output, count, aeadTagLength);
					}
					return output;
				case IdAesCcm:
					using (System.Security.Cryptography.AesCcm ccm = new System.Security.Cryptography.AesCcm(cipherKey))
					{
						byte[] tag = new byte[aeadTagLength];
						byte[] cipher = new byte[count];
						ccm.Encrypt(aeadNonce, plain, cipher, tag, aeadData);
						Buffer.BlockCopy(cipher, 0, output, 0, count);
						Buffer.BlockCopy(tag, 0, output, count, aeadTagLength);
					}
					return output;
				case IdChachaPoly:
					{
						// A new engine per message restarts the keystream at block 0 with the
						// current nonce, so consecutive messages never share keystream position.
						ChaChaEngine chacha = ChachaAtBlockZero(out byte[] polyKey);
						chacha.ProcessBytes(plain, 0, count, output, 0);
						// The MAC covers the associated data followed by the ciphertext, with no
						// padding or length fields. The tag fills the 16 bytes after the
						// ciphertext.
						byte[] tag = Poly1305Tag(polyKey, aeadData, output, count);
						Buffer.BlockCopy(tag, 0, output, count, 16);
						return output;
					}
				default:
					throw new CryptographicException("The cipher is not an AEAD cipher.");
			}
		}

		/// <summary>Input is ciphertext followed by the tag; returns the plaintext or throws when the tag does not match.</summary>
		public byte[] DecryptAead(byte[] data, int offset, int count, bool final)
		{
			// count includes the tag. For example, 48 input bytes with a 16-byte tag leave 32
			// bytes of ciphertext.
			int length = count - aeadTagLength;
			if (length < 0) throw new CryptographicException("The message is shorter than its tag.");
			byte[] cipher = DerTlv.Slice(data, offset, length);
			byte[] tag = DerTlv.Slice(data, offset + length, aeadTagLength);
			byte[] plain = new byte[length];
			switch (algorithmId)
			{
				case IdAesGcm:
					using (System.Security.Cryptography.AesGcm gcm = new System.Security.Cryptography.AesGcm(cipherKey, aeadTagLength))
					{
						// A tag mismatch makes Decrypt throw a CryptographicException, and the
						// plaintext is not returned.
						gcm.Decrypt(aeadNonce, cipher, tag, plain, aeadData);
					}
					return plain;
				case IdAesCcm:
					using (System.Security.Cryptography.AesCcm ccm = new System.Security.Cryptography.AesCcm(cipherKey))
					{
						ccm.Decrypt(aeadNonce, cipher, tag, plain, aeadData);
					}
					return plain;
				case IdChachaPoly:
					{
						ChaChaEngine chacha = ChachaAtBlockZero(out byte[] polyKey);
						byte[] expected = Poly1305Tag(polyKey, aeadData, cipher, length);
						// The tag is checked before anything is decrypted, so a forged message
						// never yields plaintext. FixedTimeEquals returns false on a length
						// mismatch, so only a 16-byte tag length can pass here.
						if (!CryptographicOperations.FixedTimeEquals(expected, tag))
						{
							throw new CryptographicException("The computed authentication tag did not match the input authentication tag.");
						}
						chacha.ProcessBytes(cipher, 0, length, plain, 0);
						return plain;
					}
				default:
					throw new CryptographicException("The cipher is not an AEAD cipher.");
			}
		}

		/// <summary>
		/// chacha20-poly1305@openssh.com: ChaCha20 with the 64-bit sequence-number nonce; block 0
		/// gives the Poly1305 key and the payload starts at block 1.
		/// </summary>
		private ChaChaEngine ChachaAtBlockZero(out byte[] polyKey)
		{
			ChaChaEngine chacha = new ChaChaEngine();
			// The direction flag is always true because ChaCha20 XORs the keystream either way.
			// The nonce is cut or zero-filled to the 8 bytes this engine takes, so a 4-byte
			// sequence number gets 4 zero bytes appended.
			chacha.Init(true, new ParametersWithIV(new KeyParameter(cipherKey), PadIv(aeadNonce, 8)));
			byte[] block0 = new byte[64];
			// Encrypting 64 zero bytes consumes keystream block 0. Its first 32 bytes become the
			// Poly1305 key, and the next ProcessBytes on this engine starts at block 1, where the
			// payload belongs.
			chacha.ProcessBytes(new byte[64], 0, 64, block0, 0);
			polyKey = DerTlv.Slice(block0, 0, 32);
			return chacha;
		}

		private static byte[] Poly1305Tag(byte[] key, byte[] associatedData, byte[] cipher, int length)
		{
			Poly1305 mac = new Poly1305();
			mac.Init(new KeyParameter(key));
			mac.BlockUpdate(associatedData, 0, associatedData.Length);
			mac.BlockUpdate(cipher, 0, length);
			byte[] tag = new byte[16];
			mac.DoFinal(tag, 0);
			return tag;
		}

		// ---------- RSA verification ----------

		public void ImportParameters(RSAParameters parameters)
		{
			rsa = RSA.Create();
			rsa.ImportParameters(parameters);
		}

		public void ImportRsaParameters(RSAParameters parameters) { ImportParameters(parameters); }

		public bool VerifyHash(byte[] signature, byte[] hashValueToCheck, string hashName)
		{
			// .NET takes the hash before the signature, the reverse of this method's parameter
			// order.
			return rsa.VerifyHash(hashValueToCheck, signature, ToHashAlgorithmName(hashName), RSASignaturePadding.Pkcs1);
		}

		/// <summary>PKCS#1 v1.5 or, with pss set, RSASSA-PSS (the MGF hash and salt length follow the signature hash in .NET).</summary>
		public bool VerifySignature(byte[] signature, byte[] hashValueToCheck, string hashName, bool pss, string mgfHashOid, int saltLength, bool flag)
		{
			return rsa.VerifyHash(hashValueToCheck, signature, ToHashAlgorithmName(hashName), pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
		}

		internal static HashAlgorithmName ToHashAlgorithmName(string name)
		{
			switch (HashCalculator.Normalize(name))
			{
				case "MD5": return HashAlgorithmName.MD5;
				case "SHA1": case "SHA": case "1.3.14.3.2.26": return HashAlgorithmName.SHA1;
				case "SHA384": case "2.16.840.1.101.3.4.2.2": return HashAlgorithmName.SHA384;
				case "SHA512": case "2.16.840.1.101.3.4.2.3": return HashAlgorithmName.SHA512;
				case "SHA3256": return HashAlgorithmName.SHA3_256;
				case "SHA3384": return HashAlgorithmName.SHA3_384;
				case "SHA3512": return HashAlgorithmName.SHA3_512;
				// Every name not listed falls back to SHA-256, including SHA224 and RIPEMD160.
				default: return HashAlgorithmName.SHA256;
			}
		}

		// ---------- static helpers ----------

		public static void FillRandom(byte[] buffer, int offset, int count) { RandomGenerator.FillRandom(buffer, offset, count); }
		public static byte[] RandomBytes(int count) { return RandomGenerator.GetBytes(count); }

		/// <summary>Random int from 0 up to, not including, max.</summary>
		public static int NextRandom(int max) { return RandomNumberGenerator.GetInt32(max); }

		/// <summary>Self-signed certificates are signed with SHA-256.</summary>
		public static bool PreferSha1() { return false; }
		public static bool UseSha1Signatures() { return false; }

		public static byte[] Hash(string name, byte[] data) { return HashCalculator.Compute(name, data); }
		public static byte[] ComputeHash(string name, byte[] data) { return Hash(name, data); }

		public static byte[] ComputeHmac(string name, byte[] key, byte[] data)
		{
			HashCalculator h = HashCalculator.Create(name, key ?? new byte[0]);
			h.Update(data, 0, data.Length);
			return h.Finish();
		}

		/// <summary>PBKDF2 (RFC 8018) with HMAC over the named hash ("hmacsha256", "HMACSHA3_512" ...).</summary>
		public static byte[] DeriveKeyPbkdf2(string prfName, byte[] password, byte[] salt, int iterations, int length)
		{
			string n = HashCalculator.Normalize(prfName);
			// This turns "HMACSHA256" into "SHA256".
			if (n.StartsWith("HMAC", StringComparison.Ordinal)) n = n.Substring(4);
			HashAlgorithmName algorithm = ToHashAlgorithmName(n);
			// Because ToHashAlgorithmName maps unknown names (SHA224 among them) to SHA-256, only
			// names it maps exactly take the .NET path. SHA-3 goes there only when the platform
			// supports it; all else uses BouncyCastle.
			if (n == "SHA256" || n == "SHA384" || n == "SHA512" || n == "SHA1" || n == "SHA" || (n.StartsWith("SHA3", StringComparison.Ordinal) && SHA3_256.IsSupported))
			{
				return Rfc2898DeriveBytes.Pbkdf2(password ?? new byte[0], salt, iterations, algorithm, length);
			}
			Org.BouncyCastle.Crypto.Generators.Pkcs5S2ParametersGenerator generator = new Org.BouncyCastle.Crypto.Generators.Pkcs5S2ParametersGenerator(DigestFor(n));
			generator.Init(password ?? new byte[0], salt, iterations);
			// The generator takes bits, so 32 bytes becomes 256.
			return ((KeyParameter)generator.GenerateDerivedMacParameters(length * 8)).GetKey();
		}

		private static IDigest DigestFor(string normalized)
		{
			switch (normalized)
			{
				case "SHA224": return new Org.BouncyCastle.Crypto.Digests.Sha224Digest();
				case "SHA3256": return new Org.BouncyCastle.Crypto.Digests.Sha3Digest(256);
				case "SHA3384": return new Org.BouncyCastle.Crypto.Digests.Sha3Digest(384);
				case "SHA3512": return new Org.BouncyCastle.Crypto.Digests.Sha3Digest(512);
				case "MD5": return new Org.BouncyCastle.Crypto.Digests.MD5Digest();
				// Unlisted names fall back to SHA-256.
				default: return new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
			}
		}

		/// <summary>Random private x (bits - 1 bits, at least 2) and public g^x mod p.</summary>
		public static Asn1Integer[] GenerateDhKeyPair(Asn1Integer generator, Asn1Integer prime, int bits)
		{
			// This is the byte count for bits - 1 bits. For bits = 2048: 2047 bits, so 256 bytes,
			// with 1 excess bit.
			int byteCount = Math.Max(1, (bits - 1 + 7) / 8);
			System.Numerics.BigInteger x;
			do
			{
				byte[] random = RandomGenerator.GetBytes(byteCount);
				int excess = byteCount * 8 - (bits - 1);
				// Clears the excess top bits. With 1 excess bit the first byte is masked with
				// 0x7F. A whole excess byte (8) is left unmasked.
				if (excess > 0 && excess < 8) random[0] &= (byte)(0xFF >> excess);
				// The bytes are read as unsigned big-endian, so x is never negative.
				x = new System.Numerics.BigInteger(random, true, true);
			}
			while (x < 2 || x >= prime.Value - 1);
			Asn1Integer privateValue = new Asn1Integer(x);
			return new Asn1Integer[] { privateValue, generator.ModPow(privateValue, prime) };
		}

		/// <summary>peerPublic^privateValue mod prime, after checking 1 &lt; peerPublic &lt; prime - 1.</summary>
		public static Asn1Integer ComputeDhSecret(Asn1Integer peerPublic, Asn1Integer privateValue, Asn1Integer prime, Asn1Integer generator)
		{
			// Rejects 0, 1, prime - 1 and anything at or above prime, whose powers give only
			// trivial secrets.
			if (peerPublic.Value <= 1 || peerPublic.Value >= prime.Value - 1)
			{
				throw new CryptographicException("Invalid Diffie-Hellman public value.");
			}
			return peerPublic.ModPow(privateValue, prime);
		}

		public static EcdsaKey CreateEcKey(int curveId) { return EcdsaKey.Generate(curveId); }

		public static byte[] ComputeEcdhSecret(EcdsaKey own, EcdsaKey peer) { return own.Agree(peer); }

		/// <summary>ML-KEM key pair (FIPS 203, BouncyCastle): [decapsulation key, encapsulation key].</summary>
		public static byte[][] GenerateMlKemKeyPair(int size)
		{
			Org.BouncyCastle.Crypto.Parameters.MLKemParameters parameters = MlKemParameters(size);
			Org.BouncyCastle.Crypto.Generators.MLKemKeyPairGenerator generator = new Org.BouncyCastle.Crypto.Generators.MLKemKeyPairGenerator();
			generator.Init(new Org.BouncyCastle.Crypto.Parameters.MLKemKeyGenerationParameters(new SecureRandom(), parameters));
			AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
			byte[] privateKey = ((Org.BouncyCastle.Crypto.Parameters.MLKemPrivateKeyParameters)pair.Private).GetEncoded();
			byte[] publicKey = ((Org.BouncyCastle.Crypto.Parameters.MLKemPublicKeyParameters)pair.Public).GetEncoded();
			return new byte[][] { privateKey, publicKey };
		}

		private static Org.BouncyCastle.Crypto.Parameters.MLKemParameters MlKemParameters(int size)
		{
			switch (size)
			{
				case 512: return Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_512;
				case 1024: return Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_1024;
				// Any size other than 512 or 1024 gives ML-KEM-768.
				default: return Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_768;
			}
		}

		public static byte[] MlKemDecapsulate(byte[] privateKey, byte[] ciphertext)
		{
			// Only ML-KEM-768 private keys are accepted here, whatever size GenerateMlKemKeyPair
			// was given.
			Org.BouncyCastle.Crypto.Parameters.MLKemPrivateKeyParameters key = Org.BouncyCastle.Crypto.Parameters.MLKemPrivateKeyParameters.FromEncoding(Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_768, privateKey);
			Org.BouncyCastle.Crypto.Kems.MLKemDecapsulator decapsulator = new Org.BouncyCastle.Crypto.Kems.MLKemDecapsulator(Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_768);
			decapsulator.Init(key);
			byte[] secret = new byte[decapsulator.SecretLength];
			decapsulator.Decapsulate(ciphertext, 0, ciphertext.Length, secret, 0, secret.Length);
			return secret;
		}

		/// <summary>Encapsulates to an ML-KEM-768 public key: [ciphertext, shared secret].</summary>
		public static byte[][] MlKemEncapsulate(byte[] publicKey)
		{
			Org.BouncyCastle.Crypto.Parameters.MLKemPublicKeyParameters key = Org.BouncyCastle.Crypto.Parameters.MLKemPublicKeyParameters.FromEncoding(Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_768, publicKey);
			Org.BouncyCastle.Crypto.Kems.MLKemEncapsulator encapsulator = new Org.BouncyCastle.Crypto.Kems.MLKemEncapsulator(Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_768);
			encapsulator.Init(new ParametersWithRandom(key, new SecureRandom()));
			byte[] ciphertext = new byte[encapsulator.EncapsulationLength];
			byte[] secret = new byte[encapsulator.SecretLength];
			encapsulator.Encapsulate(ciphertext, 0, ciphertext.Length, secret, 0, secret.Length);
			return new byte[][] { ciphertext, secret };
		}

		/// <summary>Block size in bits for an algorithm id (8 for the stream ciphers and chacha).</summary>
		public static int GetBlockBits(int id)
		{
			switch (id)
			{
				case IdAes: case IdAesGcm: case IdAesCcm: case IdTwofish: case IdSerpent: return 128;
				case IdTripleDes: case IdDes: case IdBlowfish: case IdCast128: case IdRc2: return 64;
				// Every id not listed gets 64, including IdNone, IdArcfour, IdChacha20 and
				// IdChachaPoly.
				default: return 64;
			}
		}

		public static int GetBlockSize(string cipherName)
		{
			string n = (cipherName ?? "").ToLowerInvariant();
			// Matching is by substring, so "3des-cbc" or "cast128-cbc" give 64. Everything else,
			// ChaCha and RC4 included, gives 128.
			if (n.Contains("des") || n.Contains("blowfish") || n.Contains("cast") || n.Contains("rc2")) return 64;
			return 128;
		}

		/// <summary>Digest length in bytes.</summary>
		public static int GetHashSize(string hashName)
		{
			return HashCalculator.Create(hashName, null).Length;
		}

		/// <summary>HMAC length in bytes.</summary>
		public static int GetMacSize(string macName)
		{
			return HashCalculator.Create(macName, new byte[0]).Length;
		}
	}

	/// <summary>
	/// Diffie-Hellman hashes in which the shared secret is fed to the hash directly after the
	/// given input (the key-agreement object of FIPS mode): H(input || K [|| extra]), where input
	/// already holds the mpint length prefix of K.
	/// </summary>
	internal static partial class FipsKeyAgreement
	{
		public static byte[] DeriveHash(Asn1Integer peerPublic, Asn1Integer ownPublic, Asn1Integer privateValue, Asn1Integer prime, Asn1Integer generator, string algorithmId, string hashName, byte[] input, byte[] extra)
		{
			// An invalid peer value throws here before anything is hashed.
			Asn1Integer shared = CryptoEngine.ComputeDhSecret(peerPublic, privateValue, prime, generator);
			HashCalculator h = HashCalculator.Create(hashName, null);
			h.Update(input, 0, input == null ? 0 : input.Length);
			// K goes in with no length prefix of its own, since input already ends with it.
			byte[] secret = shared.ToUnsignedByteArray();
			h.Update(secret, 0, secret.Length);
			if (extra != null) h.Update(extra, 0, extra.Length);
			return h.Finish();
		}
	}

	/// <summary>Cipher front end of the ECIES code: a CryptoEngine cipher with AEAD settings.</summary>
	internal partial class SymmetricCipher2
	{
		/// <summary>
		/// Each instance owns its engine, so cipher and AEAD state are not shared.
		/// </summary>
		private readonly CryptoEngine engine = new CryptoEngine();

		public void Initialize(string name, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string config)
		{
			engine.InitCipher(name, key, iv, decrypt, mode, padding);
		}

		public void SetAeadParameters(byte[] nonce, int tagLength, byte[] associatedData, bool reset)
		{
			engine.SetAeadNonce(nonce, tagLength, associatedData, reset);
		}

		public byte[] Encrypt(byte[] data, int offset, int count, bool final) { return engine.Encrypt(data, offset, count, final); }
		public byte[] Decrypt(byte[] data, int offset, int count, bool final) { return engine.Decrypt(data, offset, count, final); }
		public byte[] EncryptAead(byte[] data, int offset, int count, bool final) { return engine.EncryptAead(data, offset, count, final); }
		public byte[] DecryptAead(byte[] data, int offset, int count, bool final) { return engine.DecryptAead(data, offset, count, final); }
	}
}
