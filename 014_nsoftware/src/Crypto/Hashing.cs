using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>
	/// One running hash or HMAC, chosen by name: .NET's IncrementalHash where the platform has
	/// the algorithm, BouncyCastle digests for the rest (SHA-224, RIPEMD-160, SHA-3 fallback).
	/// Names are matched without case, dashes or underscores ("SHA256", "sha-256", "hmacsha256").
	/// </summary>
	internal sealed class HashCalculator
	{
		private IncrementalHash incremental;
		private IDigest digest;
		private IMac mac;

		public string Name { get; private set; }
		public bool IsMac { get; private set; }
		public int Length { get; private set; }

		public static string Normalize(string name)
		{
			// Null becomes an empty name, which fails later as unsupported; "hmac-sha-256" and
			// "HMAC_SHA256" both become "HMACSHA256".
			return (name ?? "").Replace("-", "").Replace("_", "").Replace(" ", "").ToUpperInvariant();
		}

		public static HashCalculator Create(string name, byte[] key)
		{
			string n = Normalize(name);
			// Any non-null key, even an empty one, selects HMAC, so "SHA256" with a key gives
			// HMAC-SHA256.
			bool isMac = key != null || n.StartsWith("HMAC", StringComparison.Ordinal);
			// The prefix is dropped so one table serves both modes: "HMACSHA256" is looked up as
			// "SHA256".
			if (n.StartsWith("HMAC", StringComparison.Ordinal)) n = n.Substring(4);
			HashCalculator h = new HashCalculator { Name = n, IsMac = isMac };
			// An HMAC name given without a key runs with an empty key.
			if (isMac && key == null) key = new byte[0];
			HashAlgorithmName? dotnet = null;
			switch (n)
			{
				// Aliases get one canonical Name; MD5 and SHA-3 keep the normalized name.
				case "SHA1": case "SHA": dotnet = HashAlgorithmName.SHA1; h.Name = "SHA1"; break;
				case "SHA256": case "SHA2256": dotnet = HashAlgorithmName.SHA256; h.Name = "SHA256"; break;
				case "SHA384": case "SHA2384": dotnet = HashAlgorithmName.SHA384; h.Name = "SHA384"; break;
				case "SHA512": case "SHA2512": dotnet = HashAlgorithmName.SHA512; h.Name = "SHA512"; break;
				case "MD5": dotnet = HashAlgorithmName.MD5; break;
				// When the platform lacks SHA-3, dotnet stays null and BouncyCastle serves the
				// same name below, which is why SHA-3 appears in both switches.
				case "SHA3256": if (SHA3_256.IsSupported) dotnet = HashAlgorithmName.SHA3_256; break;
				case "SHA3384": if (SHA3_384.IsSupported) dotnet = HashAlgorithmName.SHA3_384; break;
				case "SHA3512": if (SHA3_512.IsSupported) dotnet = HashAlgorithmName.SHA3_512; break;
			}
			if (dotnet.HasValue)
			{
				h.incremental = isMac ? IncrementalHash.CreateHMAC(dotnet.Value, key) : IncrementalHash.CreateHash(dotnet.Value);
				h.Length = h.incremental.HashLengthInBytes;
				return h;
			}
			IDigest d;
			switch (n)
			{
				case "SHA224": d = new Sha224Digest(); break;
				case "RIPEMD160": case "RMD160": d = new RipeMD160Digest(); break;
				case "SHA3224": d = new Sha3Digest(224); break;
				case "SHA3256": d = new Sha3Digest(256); break;
				case "SHA3384": d = new Sha3Digest(384); break;
				case "SHA3512": d = new Sha3Digest(512); break;
				case "MD4": d = new MD4Digest(); break;
				default: throw new CryptographicException("Unsupported hash algorithm: " + name);
			}
			if (isMac)
			{
				h.mac = new HMac(d);
				h.mac.Init(new KeyParameter(key));
				h.Length = h.mac.GetMacSize();
			}
			else
			{
				h.digest = d;
				h.Length = d.GetDigestSize();
			}
			return h;
		}

		public void Update(byte[] data, int offset, int count)
		{
			// A null buffer or a count of zero or less adds nothing, so a null message hashes like
			// an empty one.
			if (data == null || count <= 0) return;
			if (incremental != null) incremental.AppendData(data, offset, count);
			else if (mac != null) mac.BlockUpdate(data, offset, count);
			else digest.BlockUpdate(data, offset, count);
		}

		/// <summary>Returns the value and leaves the calculator ready for a new message.</summary>
		public byte[] Finish()
		{
			// Every path leaves the state empty for the next message: GetHashAndReset resets, and
			// BouncyCastle's DoFinal resets the digest or MAC. An HMAC keeps its key.
			if (incremental != null) return incremental.GetHashAndReset();
			byte[] output = new byte[Length];
			if (mac != null) mac.DoFinal(output, 0);
			else digest.DoFinal(output, 0);
			return output;
		}

		public void Reset()
		{
			// IncrementalHash is reset by computing a value and discarding it.
			if (incremental != null) incremental.GetHashAndReset();
			else if (mac != null) mac.Reset();
			else digest.Reset();
		}

		public static byte[] Compute(string name, byte[] data)
		{
			HashCalculator h = Create(name, null);
			h.Update(data, 0, data == null ? 0 : data.Length);
			return h.Finish();
		}
	}

	/// <summary>Named message digest with running updates.</summary>
	internal class DigestEngine
	{
		private HashCalculator hash;
		private byte[] value;

		public void SetAlgorithm(string name)
		{
			hash = HashCalculator.Create(name, null);
			value = null;
		}

		public void Update(byte[] data, bool final)
		{
			Update(data, 0, data == null ? 0 : data.Length, final);
		}

		public void Update(byte[] data, int offset, int count, bool final)
		{
			hash.Update(data, offset, count);
			// Finish resets the hash, so after a final update further updates start a new message
			// while the value waits for GetHash.
			if (final) value = hash.Finish();
		}

		public byte[] GetHash()
		{
			// Without a final update this finishes what was fed so far. The value is handed out
			// once: a second call with no updates in between returns the hash of an empty message.
			if (value == null) value = hash.Finish();
			byte[] result = value;
			value = null;
			return result;
		}

		public void Reset()
		{
			hash.Reset();
			value = null;
		}

		public byte[] ComputeHash(byte[] data)
		{
			// Resetting first keeps data from earlier non-final updates out of the result.
			Reset();
			Update(data, true);
			return GetHash();
		}

		public int GetLength() { return hash.Length; }

		public static byte[] Compute(string name, byte[] data) { return HashCalculator.Compute(name, data); }
	}

	/// <summary>Named HMAC with running updates.</summary>
	internal partial class HmacEngine
	{
		private HashCalculator hash;
		private byte[] value;

		public void Initialize(string name, byte[] key)
		{
			// A key, even an empty one, forces HMAC mode, so a plain name such as "SHA256" also
			// yields HMAC-SHA256.
			hash = HashCalculator.Create(name, key ?? new byte[0]);
			value = null;
		}

		public void Update(byte[] data, bool final) { Update(data, 0, data == null ? 0 : data.Length, final); }

		public void Update(byte[] data, int offset, int count, bool final)
		{
			hash.Update(data, offset, count);
			if (final) value = hash.Finish();
		}

		public byte[] GetMac()
		{
			if (value == null) value = hash.Finish();
			byte[] result = value;
			value = null;
			return result;
		}

		public int GetLength() { return hash.Length; }
	}

	/// <summary>SHAKE256 with a chosen output length, as a HashAlgorithm (BouncyCastle).</summary>
	internal partial class ShakeHash2 : HashAlgorithm
	{
		private ShakeDigest shake = new ShakeDigest(256);
		private int outputBits = 512;

		public ShakeHash2()
		{
			HashSizeValue = outputBits;
		}

		public void SetOutputBits(int bits)
		{
			// The output length is bits / 8 rounded down; 256 bits gives 32 bytes. HashSizeValue
			// is kept in step so HashSize reports it.
			outputBits = bits;
			HashSizeValue = bits;
		}

		public override void Initialize()
		{
			shake.Reset();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			shake.BlockUpdate(array, ibStart, cbSize);
		}

		protected override byte[] HashFinal()
		{
			byte[] output = new byte[outputBits / 8];
			// OutputFinal also resets the SHAKE state, so the instance can take the next message.
			shake.OutputFinal(output, 0, output.Length);
			return output;
		}
	}

	/// <summary>SHA-256 as the engine's default HashAlgorithm.</summary>
	internal class DefaultHashAlgorithm : HashAlgorithm
	{
		private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

		public DefaultHashAlgorithm()
		{
			HashSizeValue = 256;
		}

		public override void Initialize()
		{
			hash.GetHashAndReset();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			hash.AppendData(array, ibStart, cbSize);
		}

		protected override byte[] HashFinal()
		{
			return hash.GetHashAndReset();
		}
	}

	/// <summary>TLS 1.2 pseudo-random function, P_SHA256 (RFC 5246 section 5).</summary>
	internal static partial class TlsPrf
	{
		/// <summary>
		/// labelSeed is label and seed already joined. A(0) is labelSeed, A(i) = HMAC(secret,
		/// A(i-1)), and each block is HMAC(secret, A(i) + labelSeed). For 48 bytes two 32-byte
		/// blocks run and the second is cut to 16 bytes.
		/// </summary>
		public static byte[] Compute(byte[] secret, byte[] labelSeed, int length)
		{
			byte[] output = new byte[length];
			using (HMACSHA256 hmac = new HMACSHA256(secret))
			{
				byte[] a = labelSeed;
				int filled = 0;
				while (filled < length)
				{
					a = hmac.ComputeHash(a);
					byte[] input = new byte[a.Length + labelSeed.Length];
					Buffer.BlockCopy(a, 0, input, 0, a.Length);
					Buffer.BlockCopy(labelSeed, 0, input, a.Length, labelSeed.Length);
					byte[] block = hmac.ComputeHash(input);
					int n = Math.Min(block.Length, length - filled);
					Buffer.BlockCopy(block, 0, output, filled, n);
					filled += n;
				}
			}
			return output;
		}
	}

	/// <summary>r and s of an ECDSA/DSA signature.</summary>
	internal partial class SignatureComponents
	{
		public byte[] R;
		public byte[] S;
	}

	/// <summary>DER form of (r, s) signatures and tidying of key parameters for export.</summary>
	internal static partial class SignatureCodec
	{
		public static byte[] Encode(byte[] r, byte[] s)
		{
			// The result is SEQUENCE { INTEGER r, INTEGER s }, with each value written as
			// non-negative.
			System.Formats.Asn1.AsnWriter writer = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
			writer.PushSequence();
			// Leading zeros are removed so fixed-width values, such as a 32-byte r starting 00 01,
			// come out in minimal form.
			writer.WriteIntegerUnsigned(StripZeros(r));
			writer.WriteIntegerUnsigned(StripZeros(s));
			writer.PopSequence();
			return writer.Encode();
		}

		public static bool TryDecode(byte[] signature, SignatureComponents components)
		{
			try
			{
				// BER is read so encodings that are not strict DER still parse.
				System.Formats.Asn1.AsnReader reader = new System.Formats.Asn1.AsnReader(signature, System.Formats.Asn1.AsnEncodingRules.BER);
				System.Formats.Asn1.AsnReader sequence = reader.ReadSequence();
				// ReadIntegerBytes keeps the 00 sign byte before a value whose top bit is set;
				// StripZeros turns 00 80 into 80.
				components.R = StripZeros(sequence.ReadIntegerBytes().ToArray());
				components.S = StripZeros(sequence.ReadIntegerBytes().ToArray());
				// Data after the sequence or a third element inside it fails the check, yet R and
				// S are already set on components.
				return !reader.HasData && !sequence.HasData;
			}
			catch (System.Formats.Asn1.AsnContentException)
			{
				return false;
			}
		}

		internal static byte[] StripZeros(byte[] value)
		{
			if (value == null) return null;
			// At least one byte is kept: 00 00 7F becomes 7F and 00 00 00 becomes 00. Null and
			// empty input come back as is, as does input with no leading zero; otherwise a new
			// array is returned.
			int i = 0;
			while (i < value.Length - 1 && value[i] == 0) i++;
			if (i == 0) return value;
			byte[] result = new byte[value.Length - i];
			Buffer.BlockCopy(value, i, result, 0, result.Length);
			return result;
		}

		/// <summary>Drops leading zero bytes of the RSA values.</summary>
		public static void NormalizeRsa(ref RSAParameters p)
		{
			// Null fields stay null, so a public-only key keeps D and the primes unset.
			p.Modulus = StripZeros(p.Modulus);
			p.Exponent = StripZeros(p.Exponent);
			p.D = StripZeros(p.D);
			p.P = StripZeros(p.P);
			p.Q = StripZeros(p.Q);
			p.DP = StripZeros(p.DP);
			p.DQ = StripZeros(p.DQ);
			p.InverseQ = StripZeros(p.InverseQ);
		}

		/// <summary>Drops leading zero bytes of the DSA values.</summary>
		public static void NormalizeDsa(ref DSAParameters p)
		{
			p.P = StripZeros(p.P);
			p.Q = StripZeros(p.Q);
			p.G = StripZeros(p.G);
			p.Y = StripZeros(p.Y);
			p.X = StripZeros(p.X);
		}
	}
}
