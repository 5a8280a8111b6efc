using System;
using System.Security.Cryptography;
using BigInteger = System.Numerics.BigInteger;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace AeadCiphers
{
	/// <summary>
	/// The engine's curve ids: 0 P-256, 1 P-384, 2 P-521, 3 Ed25519, 4 Ed448, 5 X25519, 6 X448,
	/// 7 secp256k1.
	/// </summary>
	internal static partial class CurveNames
	{
		/// <summary>
		/// BcName is set only for Weierstrass curves. GetNamedCurve and GetNamedCurveOid rely on
		/// its absence to skip the Edwards and Montgomery curves.
		/// </summary>
		internal sealed class Info
		{
			public int Id;
			public string SshName;
			public string Oid;
			public string[] Aliases;
			/// <summary>
			/// This is the coordinate length on Weierstrass curves and the raw key length
			/// otherwise. 521 bits round up to 66 bytes.
			/// </summary>
			public int FieldBytes;
			public int KeyBits;
			public string BcName;
		}

		/// <summary>
		/// Find compares trimmed, lowercased input with these strings exactly, so every name and
		/// alias must stay lowercase. The first match in table order wins.
		/// </summary>
		internal static readonly Info[] Curves =
		{
			new Info { Id = 0, SshName = "nistp256", Oid = "1.2.840.10045.3.1.7", Aliases = new[] { "p256", "p-256", "secp256r1", "prime256v1", "ecdsa-sha2-nistp256" }, FieldBytes = 32, KeyBits = 256, BcName = "P-256" },
			new Info { Id = 1, SshName = "nistp384", Oid = "1.3.132.0.34", Aliases = new[] { "p384", "p-384", "secp384r1", "ecdsa-sha2-nistp384" }, FieldBytes = 48, KeyBits = 384, BcName = "P-384" },
			new Info { Id = 2, SshName = "nistp521", Oid = "1.3.132.0.35", Aliases = new[] { "p521", "p-521", "secp521r1", "ecdsa-sha2-nistp521" }, FieldBytes = 66, KeyBits = 521, BcName = "P-521" },
			new Info { Id = 3, SshName = "ed25519", Oid = "1.3.101.112", Aliases = new[] { "ssh-ed25519", "ed25519" }, FieldBytes = 32, KeyBits = 256 },
			new Info { Id = 4, SshName = "ed448", Oid = "1.3.101.113", Aliases = new[] { "ssh-ed448", "ed448" }, FieldBytes = 57, KeyBits = 456 },
			new Info { Id = 5, SshName = "curve25519", Oid = "1.3.101.110", Aliases = new[] { "x25519", "curve25519" }, FieldBytes = 32, KeyBits = 256 },
			new Info { Id = 6, SshName = "curve448", Oid = "1.3.101.111", Aliases = new[] { "x448", "curve448" }, FieldBytes = 56, KeyBits = 448 },
			new Info { Id = 7, SshName = "secp256k1", Oid = "1.3.132.0.10", Aliases = new[] { "secp256k1", "k-256" }, FieldBytes = 32, KeyBits = 256, BcName = "secp256k1" },
		};

		public static Info Get(int id)
		{
			foreach (Info i in Curves) if (i.Id == id) return i;
			return null;
		}

		public static Info Find(string nameOrOid)
		{
			if (nameOrOid == null) return null;
			string n = nameOrOid.Trim().ToLowerInvariant();
			foreach (Info i in Curves)
			{
				if (i.Oid == n || i.SshName == n) return i;
				foreach (string a in i.Aliases) if (a == n) return i;
			}
			return null;
		}

		public static string GetName(int id)
		{
			Info i = Get(id);
			return i == null ? "" : i.SshName;
		}

		public static ECCurve DotNetCurve(int id)
		{
			switch (id)
			{
				case 0: return ECCurve.NamedCurves.nistP256;
				case 1: return ECCurve.NamedCurves.nistP384;
				case 2: return ECCurve.NamedCurves.nistP521;
				// Only ids in the table work here. For an unknown id, Get returns null and the Oid
				// access throws NullReferenceException.
				default: return ECCurve.CreateFromValue(Get(id).Oid);
			}
		}
	}

	/// <summary>
	/// An EC key on one of the engine's curves: the private value and the public point (X, Y) of
	/// a Weierstrass curve, or the raw private and public bytes of an Edwards/Montgomery curve.
	/// </summary>
	internal partial class EcdsaKey
	{
		/// <summary>
		/// -1 means no curve: lookups return null, GetOid gives "", and every Is… test is false.
		/// </summary>
		public int CurveId = -1;

		/// <summary>OID of the key's curve (for EdDSA keys also the signature algorithm OID), "" when unknown.</summary>
		public string GetOid()
		{
			CurveNames.Info info = CurveNames.Get(CurveId);
			return info == null ? "" : info.Oid;
		}
		public byte[] PrivateKey;
		public byte[] X;
		public byte[] Y;
		private byte[] publicKey;

		public EcdsaKey()
		{
		}

		public EcdsaKey(int curveId, byte[] publicKeyValue)
		{
			CurveId = curveId;
			PublicKey = publicKeyValue;
		}

		public int Curve { get { return CurveId; } set { CurveId = value; } }
		public byte[] D { get { return PrivateKey; } set { PrivateKey = value; } }

		/// <summary>Raw key bytes, or the uncompressed point 04||X||Y on a Weierstrass curve.</summary>
		public byte[] PublicKey
		{
			get
			{
				// On a Weierstrass curve X and Y win over the stored bytes, and the point is
				// re-encoded and padded each time, so the length is always 2n + 1.
				if (IsWeierstrass() && X != null && Y != null) return EncodePoint(false);
				return publicKey;
			}
			set
			{
				publicKey = value;
				// Only an uncompressed value (04 prefix) is split into X and Y, and only when
				// CurveId is already set to a Weierstrass curve. Other values stay in publicKey
				// and leave X and Y untouched. For P-256, 65 bytes give n = 32, with X from bytes
				// 1..32 and Y from bytes 33..64.
				if (IsWeierstrass() && value != null && value.Length > 1 && value[0] == 4)
				{
					int n = (value.Length - 1) / 2;
					X = DerTlv.Slice(value, 1, n);
					Y = DerTlv.Slice(value, 1 + n, n);
				}
			}
		}

		/// <summary>
		/// These ids must match the table rows that carry a BcName.
		/// </summary>
		public bool IsWeierstrass() { return CurveId == 0 || CurveId == 1 || CurveId == 2 || CurveId == 7; }
		public bool IsEdwards() { return CurveId == 3 || CurveId == 4; }
		public bool IsEd25519() { return CurveId == 3; }
		public bool IsEd448() { return CurveId == 4; }
		public bool IsX25519() { return CurveId == 5; }
		public bool IsX448() { return CurveId == 6; }
		public bool IsCurve25519Family() { return CurveId == 3 || CurveId == 5; }
		public bool IsCurve448Family() { return CurveId == 4 || CurveId == 6; }

		public bool HasPrivateKey() { return PrivateKey != null && PrivateKey.Length > 0; }
		/// <summary>
		/// This goes through the getter, so a Weierstrass key holding only X and Y counts as having
		/// a public key.
		/// </summary>
		public bool HasPublicKey() { byte[] p = PublicKey; return p != null && p.Length > 0; }

		public byte[] GetPrivateKey() { return PrivateKey; }
		public int GetCurveId() { return CurveId; }
		public string GetCurveOid() { CurveNames.Info i = CurveNames.Get(CurveId); return i == null ? "" : i.Oid; }

		/// <summary>Coordinate (or raw key) length in bytes.</summary>
		public int GetKeySize() { return GetFieldSize(CurveId); }

		public int GetPublicKeyLength()
		{
			int n = GetFieldSize(CurveId);
			// Gives 65 for P-256, 133 for P-521, 57 for Ed448 and 56 for X448.
			return IsWeierstrass() ? 2 * n + 1 : n;
		}

		/// <summary>
		/// Null on Edwards and Montgomery curves, since they have no BcName.
		/// </summary>
		public CurveDomain GetCurve() { return CurveDomain.GetNamedCurve(GetCurveOid(CurveId)); }

		public void SetCurve(string nameOrOid)
		{
			CurveNames.Info i = CurveNames.Find(nameOrOid);
			if (i == null) throw new CryptographicException("Unsupported EC curve: " + nameOrOid);
			CurveId = i.Id;
		}

		public bool IsValid(bool compressedPoints)
		{
			if (CurveNames.Get(CurveId) == null) return false;
			// A compressed value stored without X and Y fails here, 33 against 65 on P-256. A key
			// holding only the private part passes.
			if (HasPublicKey() && PublicKey.Length != GetPublicKeyLength()) return false;
			return HasPublicKey() || HasPrivateKey();
		}

		public void CheckPeerKey(EcdsaKey peer)
		{
			if (peer == null || peer.CurveId != CurveId) throw new CryptographicException("The peer key is on a different curve.");
			if (!peer.HasPublicKey()) throw new CryptographicException("The peer key has no public value.");
		}

		public void Clear()
		{
			// The private bytes are zeroed in place before the reference is dropped, so any other
			// holder of the same array sees zeros. CopyFrom clones, so its copies are not
			// affected.
			if (PrivateKey != null) Array.Clear(PrivateKey, 0, PrivateKey.Length);
			PrivateKey = null;
			X = Y = null;
			publicKey = null;
		}

		/// <summary>
		/// Arrays are cloned so that Clear on one key cannot wipe the other. The curve id is copied
		/// even without the private part.
		/// </summary>
		public void CopyFrom(EcdsaKey other, bool includePrivate)
		{
			CurveId = other.CurveId;
			X = other.X == null ? null : (byte[])other.X.Clone();
			Y = other.Y == null ? null : (byte[])other.Y.Clone();
			publicKey = other.publicKey == null ? null : (byte[])other.publicKey.Clone();
			PrivateKey = includePrivate && other.PrivateKey != null ? (byte[])other.PrivateKey.Clone() : null;
		}

		public byte[] EncodePoint(bool compressed)
		{
			// On other curves the stored bytes are returned as they are, and the compressed flag
			// has no effect.
			if (!IsWeierstrass()) return publicKey;
			int n = GetFieldSize(CurveId);
			// A missing X or Y pads to zeros, so a key without a point encodes as 04 followed by
			// zeros.
			byte[] x = PadTo(X, n);
			byte[] y = PadTo(Y, n);
			if (compressed)
			{
				byte[] c = new byte[n + 1];
				// The parity of Y sits in its last big-endian byte: 02 for even, 03 for odd. The
				// result is n + 1 bytes, 33 for P-256.
				c[0] = (byte)((y[n - 1] & 1) == 0 ? 2 : 3);
				Buffer.BlockCopy(x, 0, c, 1, n);
				return c;
			}
			byte[] result = new byte[2 * n + 1];
			result[0] = 4;
			Buffer.BlockCopy(x, 0, result, 1, n);
			Buffer.BlockCopy(y, 0, result, 1 + n, n);
			return result;
		}

		public byte[] EncodePublicKey(bool compressed) { return EncodePoint(compressed); }
		public byte[] EncodePublicPoint(bool compressed) { return EncodePoint(compressed); }

		public void DecodePublicKey(byte[] data) { PublicKey = data; }

		/// <summary>Derives the public value from the private value.</summary>
		public void ComputePublicKey()
		{
			if (!HasPrivateKey()) return;
			switch (CurveId)
			{
				case 3:
					{
						byte[] pk = new byte[Ed25519.PublicKeySize];
						Ed25519.GeneratePublicKey(PrivateKey, 0, pk, 0);
						publicKey = pk;
						break;
					}
				case 4:
					{
						byte[] pk = new byte[Ed448.PublicKeySize];
						Ed448.GeneratePublicKey(PrivateKey, 0, pk, 0);
						publicKey = pk;
						break;
					}
				case 5:
					{
						byte[] pk = new byte[X25519.PointSize];
						X25519.GeneratePublicKey(PrivateKey, 0, pk, 0);
						publicKey = pk;
						break;
					}
				case 6:
					{
						byte[] pk = new byte[X448.PointSize];
						X448.GeneratePublicKey(PrivateKey, 0, pk, 0);
						publicKey = pk;
						break;
					}
				default:
					{
						// Q = d·G through BouncyCastle's table, normalized to affine before the
						// coordinates are read. Only X and Y are set, and the getter encodes from
						// them.
						Org.BouncyCastle.Asn1.X9.X9ECParameters x9 = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName(CurveNames.Get(CurveId).BcName);
						Org.BouncyCastle.Math.EC.ECPoint q = x9.G.Multiply(new Org.BouncyCastle.Math.BigInteger(1, PrivateKey)).Normalize();
						int n = GetFieldSize(CurveId);
						// ToByteArrayUnsigned drops leading zeros, so each coordinate is padded
						// back to the field size.
						X = PadTo(q.AffineXCoord.ToBigInteger().ToByteArrayUnsigned(), n);
						Y = PadTo(q.AffineYCoord.ToBigInteger().ToByteArrayUnsigned(), n);
						break;
					}
			}
		}

		public static EcdsaKey Generate(int curveId)
		{
			EcdsaKey key = new EcdsaKey { CurveId = curveId };
			SecureRandom random = new SecureRandom();
			switch (curveId)
			{
				case 3:
					key.PrivateKey = new byte[Ed25519.SecretKeySize];
					Ed25519.GeneratePrivateKey(random, key.PrivateKey);
					break;
				case 4:
					key.PrivateKey = new byte[Ed448.SecretKeySize];
					Ed448.GeneratePrivateKey(random, key.PrivateKey);
					break;
				case 5:
					key.PrivateKey = new byte[X25519.ScalarSize];
					X25519.GeneratePrivateKey(random, key.PrivateKey);
					break;
				case 6:
					key.PrivateKey = new byte[X448.ScalarSize];
					X448.GeneratePrivateKey(random, key.PrivateKey);
					break;
				default:
					// Weierstrass keys come from .NET and return early, since the export already
					// holds the point.
					using (ECDiffieHellman ecdh = ECDiffieHellman.Create(CurveNames.DotNetCurve(curveId)))
					{
						ECParameters p = ecdh.ExportParameters(true);
						int n = GetFieldSize(curveId);
						key.PrivateKey = PadTo(p.D, n);
						key.X = PadTo(p.Q.X, n);
						key.Y = PadTo(p.Q.Y, n);
					}
					return key;
			}
			// Edwards and Montgomery keys derive their public bytes from the fresh private bytes.
			key.ComputePublicKey();
			return key;
		}

		/// <summary>Raw shared secret of this private key with the peer's public key.</summary>
		public byte[] Agree(EcdsaKey peer)
		{
			CheckPeerKey(peer);
			// On X25519 and X448 the raw bytes are used directly, and a false result from
			// BouncyCastle becomes a CryptographicException.
			if (CurveId == 5)
			{
				byte[] secret = new byte[X25519.PointSize];
				if (!X25519.CalculateAgreement(PrivateKey, 0, peer.PublicKey, 0, secret, 0)) throw new CryptographicException("X25519 agreement failed.");
				return secret;
			}
			if (CurveId == 6)
			{
				byte[] secret = new byte[X448.PointSize];
				if (!X448.CalculateAgreement(PrivateKey, 0, peer.PublicKey, 0, secret, 0)) throw new CryptographicException("X448 agreement failed.");
				return secret;
			}
			if (!IsWeierstrass()) throw new CryptographicException("Key agreement is not defined for this curve.");
			ECCurve curve = CurveNames.DotNetCurve(CurveId);
			int n = GetFieldSize(CurveId);
			using (ECDiffieHellman mine = ECDiffieHellman.Create())
			using (ECDiffieHellman other = ECDiffieHellman.Create())
			{
				// ImportParameters needs Q together with D, so the point is derived first when it
				// is missing.
				if (X == null || Y == null) ComputePublicKey();
				mine.ImportParameters(new ECParameters { Curve = curve, D = PadTo(PrivateKey, n), Q = new ECPoint { X = PadTo(X, n), Y = PadTo(Y, n) } });
				// The peer's point is taken from its X and Y, so the peer must have them, either
				// from an uncompressed PublicKey or from ComputePublicKey.
				other.ImportParameters(new ECParameters { Curve = curve, Q = new ECPoint { X = PadTo(peer.X, n), Y = PadTo(peer.Y, n) } });
				// The raw x-coordinate of the shared point, n bytes, with no KDF applied.
				return mine.DeriveRawSecretAgreement(other.PublicKey);
			}
		}

		/// <summary>Left-pads with zeros (or drops leading zeros) to exactly length bytes.</summary>
		public static byte[] PadTo(byte[] value, int length)
		{
			// A null value gives all zeros. An equal length returns the same array, not a copy. A
			// longer value keeps its low-order bytes: 33 bytes 00‖D padded to 32 drop the first
			// byte. [AB] padded to 3 gives 00 00 AB.
			if (value == null) return new byte[length];
			if (value.Length == length) return value;
			byte[] result = new byte[length];
			if (value.Length < length)
			{
				Buffer.BlockCopy(value, 0, result, length - value.Length, value.Length);
			}
			else
			{
				Buffer.BlockCopy(value, value.Length - length, result, 0, length);
			}
			return result;
		}

		public static int GetFieldSize(int curveId)
		{
			CurveNames.Info i = CurveNames.Get(curveId);
			return i == null ? 0 : i.FieldBytes;
		}

		public static int FindCurveId(string nameOrOid)
		{
			CurveNames.Info i = CurveNames.Find(nameOrOid);
			return i == null ? -1 : i.Id;
		}

		public static string GetCurveOid(int curveId)
		{
			CurveNames.Info i = CurveNames.Get(curveId);
			return i == null ? "" : i.Oid;
		}

		public static int GetKeyBits(int curveId)
		{
			CurveNames.Info i = CurveNames.Get(curveId);
			return i == null ? 0 : i.KeyBits;
		}

		public static string GetCurveName(int curveId) { return CurveNames.GetName(curveId); }

		/// <summary>OtherInfo of the single-step KDF (NIST SP 800-56A): the fields concatenated.</summary>
		public static byte[] BuildOtherInfo(byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
		{
			// Fields are joined with no lengths or separators, and null fields are skipped, so 2 +
			// 3 bytes give 5 bytes. Callers must pass each field already encoded.
			System.IO.MemoryStream ms = new System.IO.MemoryStream();
			foreach (byte[] part in new[] { algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo })
			{
				if (part != null) ms.Write(part, 0, part.Length);
			}
			return ms.ToArray();
		}

		/// <summary>Hash (1-6) or HMAC (7-11) name of an ECIES/KDF algorithm number.</summary>
		public static string GetHashName(int algorithm)
		{
			switch (algorithm)
			{
				case 1: return "SHA1";
				case 2: return "SHA224";
				case 3: return "SHA256";
				case 4: return "SHA384";
				case 5: return "SHA512";
				case 6: return "MD5";
				case 7: return "HMACSHA1";
				case 8: return "HMACSHA224";
				case 9: return "HMACSHA256";
				case 10: return "HMACSHA384";
				case 11: return "HMACSHA512";
				// Unknown numbers, including 0, fall back to SHA256 instead of failing.
				default: return "SHA256";
			}
		}
	}

	/// <summary>Prime field of an EC curve (ECFieldFp).</summary>
	internal class EcCurve
	{
		private readonly Asn1Integer prime;
		public EcCurve(Asn1Integer p) { prime = p; }
		public Asn1Integer GetPrime() { return prime; }
		public int GetFieldSize() { return prime.BitLength(); }
	}

	/// <summary>Curve equation y^2 = x^3 + ax + b over a field (EllipticCurve).</summary>
	internal class EcCurveField
	{
		private readonly object field;
		private readonly Asn1Integer a, b;
		private readonly byte[] seed;

		public EcCurveField(EcCurve fieldValue, Asn1Integer aValue, Asn1Integer bValue, byte[] seedValue)
		{
			field = fieldValue;
			a = aValue;
			b = bValue;
			seed = seedValue;
		}

		public object GetField() { return field; }
		public Asn1Integer GetA() { return a; }
		public Asn1Integer GetB() { return b; }
		public byte[] GetSeed() { return seed; }
	}

	/// <summary>Affine curve point (ECPoint).</summary>
	internal partial class SessionState
	{
		private readonly Asn1Integer x, y;
		public SessionState(Asn1Integer xValue, Asn1Integer yValue) { x = xValue; y = yValue; }
		public Asn1Integer GetX() { return x; }
		public Asn1Integer GetY() { return y; }
	}

	/// <summary>Curve domain parameters: curve, generator, order and cofactor (ECParameterSpec).</summary>
	internal class KeyPairInfo
	{
		private readonly EcCurveField curve;
		private readonly SessionState generator;
		private readonly Asn1Integer order;
		private readonly int cofactor;

		public KeyPairInfo(EcCurveField curveValue, SessionState generatorValue, Asn1Integer orderValue, int cofactorValue)
		{
			curve = curveValue;
			generator = generatorValue;
			order = orderValue;
			cofactor = cofactorValue;
		}

		public EcCurveField GetCurve() { return curve; }
		public SessionState GetGenerator() { return generator; }
		public Asn1Integer GetOrder() { return order; }
		public int GetCofactor() { return cofactor; }
	}

	/// <summary>
	/// Raw domain parameters of a curve (big-endian bytes): prime, a, b, generator, order and
	/// cofactor; the named curves come from BouncyCastle's curve table.
	/// </summary>
	internal partial class CurveDomain
	{
		public byte[] Prime, A, B, Gx, Gy, Order;
		public int Cofactor = 1;
		public byte[] Seed;
		private string name;

		public CurveDomain(byte[] prime, byte[] a, byte[] b, byte[] gx, byte[] gy, byte[] order, byte[] seed)
		{
			Prime = prime; A = a; B = b; Gx = gx; Gy = gy; Order = order; Seed = seed;
		}

		/// <summary>24577 marks a prime field.</summary>
		public int FieldType { get { return 24577; } }
		public int Degree { get { return BitLength(Prime); } }
		public int GetFieldBits() { return BitLength(Prime); }

		/// <summary>True when the field is an odd prime and the generator lies on y^2 = x^3 + ax + b.</summary>
		public bool IsValid()
		{
			// Big-endian unsigned input. A null array reads as zero, so a missing prime fails the
			// next test.
			BigInteger p = new BigInteger(Prime ?? new byte[0], true, true);
			if (p < 3 || p.IsEven) return false;
			BigInteger a = new BigInteger(A ?? new byte[0], true, true);
			BigInteger b = new BigInteger(B ?? new byte[0], true, true);
			BigInteger x = new BigInteger(Gx ?? new byte[0], true, true);
			BigInteger y = new BigInteger(Gy ?? new byte[0], true, true);
			if (x >= p || y >= p) return false;
			BigInteger left = BigInteger.ModPow(y, 2, p);
			BigInteger right = (BigInteger.ModPow(x, 3, p) + a * x + b) % p;
			if (right.Sign < 0) right += p;
			// The order only has to exceed 1, and the cofactor is not consulted.
			return left == right && new BigInteger(Order ?? new byte[0], true, true) > 1;
		}

		/// <summary>Curve OID of these parameters, or "" when they match no named curve.</summary>
		public string GetNamedCurveOid()
		{
			// Only GetNamedCurve sets name, so such domains skip the table comparison.
			if (name != null) return name;
			foreach (CurveNames.Info i in CurveNames.Curves)
			{
				if (i.BcName == null) continue;
				CurveDomain d = GetNamedCurve(i.Oid);
				// A match needs the same prime, a, b and Gx; Gy and the order are not compared.
				// Each row rebuilds its domain from BouncyCastle's table.
				if (d != null && Same(d.Prime, Prime) && Same(d.A, A) && Same(d.B, B) && Same(d.Gx, Gx)) return i.Oid;
			}
			return "";
		}

		private static bool Same(byte[] x, byte[] y)
		{
			// The values are compared as unsigned integers, so leading zero bytes don't matter: 00
			// 05 equals 05.
			return new Asn1Integer(1, x ?? new byte[0]).Equals(new Asn1Integer(1, y ?? new byte[0]));
		}

		/// <summary>Named curve by OID or name; null when unknown or not a Weierstrass curve.</summary>
		public static CurveDomain GetNamedCurve(string nameOrOid)
		{
			CurveNames.Info i = CurveNames.Find(nameOrOid);
			if (i == null || i.BcName == null) return null;
			Org.BouncyCastle.Asn1.X9.X9ECParameters x9 = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName(i.BcName);
			Org.BouncyCastle.Math.EC.ECPoint g = x9.G.Normalize();
			CurveDomain d = new CurveDomain(
				x9.Curve.Field.Characteristic.ToByteArrayUnsigned(),
				x9.Curve.A.ToBigInteger().ToByteArrayUnsigned(),
				x9.Curve.B.ToBigInteger().ToByteArrayUnsigned(),
				g.AffineXCoord.ToBigInteger().ToByteArrayUnsigned(),
				g.AffineYCoord.ToBigInteger().ToByteArrayUnsigned(),
				x9.N.ToByteArrayUnsigned(),
				x9.GetSeed());
			d.Cofactor = x9.H.IntValue;
			d.name = i.Oid;
			return d;
		}

		public static int BitLength(byte[] value)
		{
			return value == null ? 0 : (int)new BigInteger(value, true, true).GetBitLength();
		}

		/// <summary>Loads value reduced modulo p into result.</summary>
		public static void LoadElement(byte[] value, BigNumber p, ref BigNumber result)
		{
			if (result == null) result = new BigNumber();
			BigInteger v = new BigInteger(value ?? new byte[0], true, true);
			// The modulus is |p|. A zero modulus leaves the value unreduced.
			BigInteger m = BigInteger.Abs(BigNumber.ToSignedParts(p).Value);
			if (!m.IsZero) v %= m;
			BigNumber.FromSignedParts(new Asn1Integer(v), result);
		}
	}

	/// <summary>A point of an Edwards curve in affine coordinates.</summary>
	internal class EdPoint
	{
		/// <summary>
		/// (0, 1) is the neutral point on every twisted Edwards curve, so a new EdPoint is the
		/// identity.
		/// </summary>
		public BigInteger X = BigInteger.Zero;
		public BigInteger Y = BigInteger.One;

		public void Set(EdPoint other)
		{
			X = other.X;
			Y = other.Y;
		}
	}

	/// <summary>Ed25519 point.</summary>
	internal class CurvePoint : EdPoint { }
	/// <summary>Ed25519 point (result of a double scalar multiplication).</summary>
	internal class ScalarValue : EdPoint { }
	/// <summary>Ed448 point.</summary>
	internal class EdwardsPointState : EdPoint { }
	/// <summary>Ed448 point in working form.</summary>
	internal class FieldNumber : EdPoint { }
	/// <summary>Ed448 point prepared for addition.</summary>
	internal class FieldContext : EdPoint { }

	/// <summary>
	/// Edwards-curve arithmetic for Ed25519 and Ed448 (RFC 8032) on System.Numerics.BigInteger,
	/// plus X25519/X448 (BouncyCastle). Scalars are little-endian; 448-bit scalars are 14
	/// little-endian 32-bit words.
	/// </summary>
	internal static partial class EdwardsMath2
	{
		/// <summary>
		/// The curve is a·x² + y² = 1 + d·x²·y² over P, with group order L, base point B and
		/// encoding length Bytes.
		/// </summary>
		private sealed class Curve
		{
			public BigInteger P, D, A, L;
			public EdPoint B;
			public int Bytes;
		}

		private static readonly Curve C25519 = Make25519();
		private static readonly Curve C448 = Make448();

		private static Curve Make25519()
		{
			BigInteger p = BigInteger.Pow(2, 255) - 19;
			// A = p − 1 is −1 mod p.
			Curve c = new Curve { P = p, A = p - 1, Bytes = 32 };
			c.D = Mod(-121665 * Inverse(121666, p), p);
			c.L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
			// The base point has y = 4/5 mod p and the even x.
			BigInteger y = Mod(4 * Inverse(5, p), p);
			BigInteger x;
			RecoverX(c, y, false, out x);
			c.B = new EdPoint { X = x, Y = y };
			return c;
		}

		private static Curve Make448()
		{
			BigInteger p = BigInteger.Pow(2, 448) - BigInteger.Pow(2, 224) - 1;
			// D = p − 39081 is −39081 mod p.
			Curve c = new Curve { P = p, A = 1, D = p - 39081, Bytes = 57 };
			c.L = BigInteger.Pow(2, 446) - BigInteger.Parse("13818066809895115352007386748515426880336692474882178609894547503885");
			c.B = new EdPoint
			{
				X = BigInteger.Parse("224580040295924300187604334099896036246789641632564134246125461686950415467406032909029192869357953282578032075146446173674602635247710"),
				Y = BigInteger.Parse("298819210078481492676017930443930673437544040154080242095928241372331506189835876003536878655418784733982303233503462500531545062832660")
			};
			return c;
		}

		private static BigInteger Mod(BigInteger v, BigInteger m)
		{
			BigInteger r = BigInteger.Remainder(v, m);
			return r.Sign < 0 ? r + m : r;
		}

		private static BigInteger Inverse(BigInteger v, BigInteger p)
		{
			// Inverse by Fermat's little theorem, which needs p prime. A zero input gives 0 rather
			// than failing.
			return BigInteger.ModPow(Mod(v, p), p - 2, p);
		}

		private static bool RecoverX(Curve c, BigInteger y, bool odd, out BigInteger x)
		{
			BigInteger p = c.P;
			// From a·x² + y² = 1 + d·x²·y² it follows that x² = (y² − 1) / (d·y² − a); this is the
			// value whose square root is taken next.
			BigInteger u = Mod(y * y - 1, p);
			BigInteger v = Mod(c.D * y * y - c.A, p);
			BigInteger xx = Mod(u * Inverse(v, p), p);
			// When p ≡ 3 (mod 4), as for Ed448's prime, the root is xx^((p+1)/4). Otherwise the
			// candidate is xx^((p+3)/8), and if its square gives −xx it is multiplied by
			// 2^((p−1)/4), a square root of −1.
			if (p % 4 == 3)
			{
				x = BigInteger.ModPow(xx, (p + 1) / 4, p);
			}
			else
			{
				x = BigInteger.ModPow(xx, (p + 3) / 8, p);
				if (Mod(x * x - xx, p) != 0) x = Mod(x * BigInteger.ModPow(2, (p - 1) / 4, p), p);
			}
			// No root means the y has no point on the curve, so decoding rejects it.
			if (Mod(x * x - xx, p) != 0) return false;
			// x = 0 has no odd form, so a set sign bit on it is rejected rather than mapped to p.
			if (x.IsZero && odd) return false;
			// Picks whichever of the two roots has a low bit equal to the requested sign.
			if (!x.IsEven != odd) x = p - x;
			return true;
		}

		private static EdPoint Add(Curve c, EdPoint a, EdPoint b)
		{
			BigInteger p = c.P;
			// One formula for a·x² + y² = 1 + d·x²·y², with t = d·x1·x2·y1·y2. Multiply also
			// doubles through it by passing the same point twice.
			BigInteger t = Mod(c.D * a.X * b.X * a.Y * b.Y, p);
			BigInteger x = Mod((a.X * b.Y + a.Y * b.X) * Inverse(1 + t, p), p);
			BigInteger y = Mod((a.Y * b.Y - c.A * a.X * b.X) * Inverse(1 - t, p), p);
			return new EdPoint { X = x, Y = y };
		}

		private static EdPoint Multiply(Curve c, EdPoint point, BigInteger k)
		{
			EdPoint result = new EdPoint();
			EdPoint addend = new EdPoint { X = point.X, Y = point.Y };
			// The scalar is reduced mod L first, so zero or any multiple of L yields the identity
			// (0, 1).
			k = Mod(k, c.L);
			while (k > 0)
			{
				if (!k.IsEven) result = Add(c, result, addend);
				addend = Add(c, addend, addend);
				k >>= 1;
			}
			return result;
		}

		private static EdPoint Negate(Curve c, EdPoint a)
		{
			return new EdPoint { X = Mod(-a.X, c.P), Y = a.Y };
		}

		private static void Encode(Curve c, EdPoint a, byte[] output, int offset)
		{
			// Encoding is y little-endian in Bytes bytes, with the low bit of x in the top bit of
			// the last byte. For Ed448 this is 57 bytes, so the last byte carries only that bit.
			byte[] y = a.Y.ToByteArray(true, false);
			Array.Clear(output, offset, c.Bytes);
			Buffer.BlockCopy(y, 0, output, offset, Math.Min(y.Length, c.Bytes));
			if (!a.X.IsEven) output[offset + c.Bytes - 1] |= 0x80;
		}

		private static bool Decode(Curve c, byte[] data, EdPoint target)
		{
			if (data == null || data.Length < c.Bytes) return false;
			byte[] copy = DerTlv.Slice(data, 0, c.Bytes);
			bool odd = (copy[c.Bytes - 1] & 0x80) != 0;
			copy[c.Bytes - 1] &= 0x7F;
			BigInteger y = new BigInteger(copy, true, false);
			// A y at or above p is a non-canonical encoding and is refused.
			if (y >= c.P) return false;
			BigInteger x;
			if (!RecoverX(c, y, odd, out x)) return false;
			target.X = x;
			target.Y = y;
			return true;
		}

		private static BigInteger Le(byte[] data, int offset, int count)
		{
			// Little-endian unsigned. The count is clipped at the end of the array, so short input
			// reads fewer bytes.
			return new BigInteger(new ReadOnlySpan<byte>(data, offset, Math.Min(count, data.Length - offset)), true, false);
		}

		private static BigInteger Words(uint[] words)
		{
			byte[] b = new byte[words.Length * 4];
			Buffer.BlockCopy(words, 0, b, 0, b.Length);
			// BlockCopy keeps memory order, which matches the little-endian words only on a
			// little-endian host. Words {1, 0} give 1.
			if (!BitConverter.IsLittleEndian) throw new PlatformNotSupportedException();
			return new BigInteger(b, true, false);
		}

		private static uint[] ToWords(BigInteger v, int count)
		{
			// Pads with zeros or truncates to count words; 14 words hold 448 bits.
			byte[] b = new byte[count * 4];
			byte[] src = v.ToByteArray(true, false);
			Buffer.BlockCopy(src, 0, b, 0, Math.Min(src.Length, b.Length));
			uint[] w = new uint[count];
			Buffer.BlockCopy(b, 0, w, 0, b.Length);
			return w;
		}

		private static void WriteLe(BigInteger v, byte[] output, int offset, int count)
		{
			byte[] src = v.ToByteArray(true, false);
			// The output is cleared first so a short value ends up zero-padded. Bytes beyond count
			// are dropped.
			Array.Clear(output, offset, count);
			Buffer.BlockCopy(src, 0, output, offset, Math.Min(src.Length, count));
		}

		// ---- Ed25519 ----

		/// <summary>Reduces a 64-byte value modulo L in place; the result takes the first 32 bytes.</summary>
		public static void ReduceScalar(byte[] s)
		{
			// The result is below L, so it fits in 32 bytes and the rest of s is zeroed.
			BigInteger v = Le(s, 0, s.Length) % C25519.L;
			WriteLe(v, s, 0, s.Length);
		}

		public static void ScalarMultBase(ref CurvePoint point, byte[] k)
		{
			if (point == null) point = new CurvePoint();
			// The first 32 bytes of k are used as given, with no bits cleared or set here.
			point.Set(Multiply(C25519, C25519.B, Le(k, 0, 32)));
		}

		public static void EncodePoint(byte[] output, CurvePoint point)
		{
			Encode(C25519, point, output, 0);
		}

		/// <summary>S = (r + k * a) mod L, written at signature[offset].</summary>
		public static void ComputeSignatureScalar(byte[] signature, int offset, byte[] k, byte[] a, byte[] r)
		{
			BigInteger s = Mod(Le(r, 0, 32) + Le(k, 0, 32) * Le(a, 0, 32), C25519.L);
			WriteLe(s, signature, offset, 32);
		}

		public static bool DecodePoint(ref CurvePoint point, byte[] data)
		{
			if (point == null) point = new CurvePoint();
			return Decode(C25519, data, point);
		}

		/// <summary>result = s * B - k * A.</summary>
		public static void DoubleScalarMult(ref ScalarValue result, byte[] k, CurvePoint a, byte[] s)
		{
			if (result == null) result = new ScalarValue();
			EdPoint sb = Multiply(C25519, C25519.B, Le(s, 0, 32));
			EdPoint ka = Multiply(C25519, a, Le(k, 0, 32));
			result.Set(Add(C25519, sb, Negate(C25519, ka)));
		}

		public static void EncodeScalarValue(byte[] output, ScalarValue value)
		{
			Encode(C25519, value, output, 0);
		}

		// ---- Ed448 ----

		/// <summary>Reads a 57-byte scalar (the last byte must be 0); returns 0 when it is not below L.</summary>
		public static int DecodeScalar448(ref uint[] s, byte[] data)
		{
			BigInteger v = Le(data, 0, 56);
			s = ToWords(v, 14);
			// Inputs of any length other than 57 skip the top-byte test.
			bool topZero = data.Length < 57 || data.Length > 57 || data[56] == 0;
			return v < C448.L && topZero ? 1 : 0;
		}

		public static void ReduceWide448(ref uint[] output, byte[] data, int length)
		{
			output = ToWords(Le(data, 0, length) % C448.L, 14);
		}

		public static void ScalarMultBase448(EdwardsPointState point, uint[] k)
		{
			point.Set(Multiply(C448, C448.B, Words(k)));
		}

		public static void EncodePoint448(byte[] output, EdwardsPointState point)
		{
			Encode(C448, point, output, 0);
		}

		/// <summary>r = (r + k * s) mod L.</summary>
		public static void MultiplyAdd448(ref uint[] r, int rLength, uint[] k, int kLength, uint[] s, int sLength, int mode)
		{
			r = ToWords(Mod(Words(r) + Words(k) * Words(s), C448.L), 14);
		}

		public static void EncodeScalar448(ref byte[] output, uint[] s, int length)
		{
			// A new array is made when output is missing or short. A longer one has only its first
			// length bytes written.
			if (output == null || output.Length < length) output = new byte[length];
			WriteLe(Words(s), output, 0, length);
		}

		public static bool DecodePoint448(ref EdwardsPointState point, byte[] data)
		{
			if (point == null) point = new EdwardsPointState();
			return Decode(C448, data, point);
		}

		public static void ScalarToField(ref FieldNumber target, uint[] s, int bits)
		{
			if (target == null) target = new FieldNumber();
			target.Set(Multiply(C448, C448.B, Words(s)));
		}

		public static void LoadPoint(ref FieldNumber target, EdwardsPointState point)
		{
			if (target == null) target = new FieldNumber();
			target.Set(point);
		}

		public static void MultiplyPoint(ref FieldNumber target, uint[] k)
		{
			// target must already be set, despite the ref.
			target.Set(Multiply(C448, target, Words(k)));
		}

		public static void ToContext(ref FieldContext context, FieldNumber value)
		{
			if (context == null) context = new FieldContext();
			context.Set(value);
		}

		public static void AddPoint(ref FieldNumber target, FieldContext addend)
		{
			target.Set(Add(C448, target, addend));
		}

		/// <summary>Points are kept affine, so nothing is left to normalize.</summary>
		public static void Normalize(FieldNumber value)
		{
		}

		public static bool PointsEqual(FieldNumber a, FieldNumber b)
		{
			// Plain coordinate equality is enough because points are kept affine.
			return a.X == b.X && a.Y == b.Y;
		}

		// ---- X25519 / X448 ----

		public static void X25519(byte[] privateKey, byte[] peerPublicKey, byte[] secret)
		{
			// secret must have room for the point size. A false result becomes an exception.
			if (!Org.BouncyCastle.Math.EC.Rfc7748.X25519.CalculateAgreement(privateKey, 0, peerPublicKey, 0, secret, 0))
			{
				throw new CryptographicException("X25519 agreement failed.");
			}
		}

		public static void X448(byte[] privateKey, byte[] peerPublicKey, byte[] secret)
		{
			if (!Org.BouncyCastle.Math.EC.Rfc7748.X448.CalculateAgreement(privateKey, 0, peerPublicKey, 0, secret, 0))
			{
				throw new CryptographicException("X448 agreement failed.");
			}
		}
	}
}
