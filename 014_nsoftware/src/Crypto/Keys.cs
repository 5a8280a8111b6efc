using System;
using System.Collections;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>
	/// A public key of the engine's key model (the Java-style PublicKey): its algorithm name and
	/// its encoded form (SubjectPublicKeyInfo, from IPayloadSource when the key has one).
	/// </summary>
	internal interface CertificateKeyInfo
	{
		string GetAlgorithm();
		string GetAlgorithmParameterName();

		byte[] GetEncoded()
		{
			// A key class that does not implement IPayloadSource encodes as an empty array.
			IPayloadSource source = this as IPayloadSource;
			return source == null ? new byte[0] : source.GetPayload();
		}

	}

	/// <summary>A private key of the engine's key model; the encoded form is PKCS#8.</summary>
	internal interface PrivateKeyInfo
	{
		string GetAlgorithm();
		string GetAlgorithmParameterName();

		byte[] GetEncoded()
		{
			IPayloadSource source = this as IPayloadSource;
			return source == null ? new byte[0] : source.GetPayload();
		}

		byte[] Encode() { return GetEncoded(); }
	}

	/// <summary>EdDSA public key: raw key bytes and curve.</summary>
	internal interface EdwardsPublicKey : CertificateKeyInfo
	{
		byte[] GetKeyBytes();
		EdDsaCurve GetCurve();
	}

	/// <summary>EdDSA private key: raw private bytes and curve.</summary>
	internal interface EdwardsPrivateKey : PrivateKeyInfo
	{
		byte[] GetPrivateBytes();
		EdDsaCurve GetCurve();
	}

	/// <summary>Base of the key specifications (KeySpec) handed to KeyFactory.</summary>
	internal abstract class EdDsaKeyBase
	{
	}

	internal class RsaPublicKeySpec : EdDsaKeyBase
	{
		public Asn1Integer Modulus, PublicExponent;
		public RsaPublicKeySpec(Asn1Integer modulus, Asn1Integer publicExponent) { Modulus = modulus; PublicExponent = publicExponent; }
	}

	internal class RsaPrivateKeySpec : EdDsaKeyBase
	{
		public Asn1Integer Modulus, PrivateExponent;
		public RsaPrivateKeySpec(Asn1Integer modulus, Asn1Integer privateExponent) { Modulus = modulus; PrivateExponent = privateExponent; }
	}

	/// <summary>RSA private key in CRT form.</summary>
	internal class RsaKeyParameters2 : EdDsaKeyBase
	{
		public Asn1Integer Modulus, PublicExponent, PrivateExponent, Prime1, Prime2, Exponent1, Exponent2, Coefficient;

		public RsaKeyParameters2(Asn1Integer modulus, Asn1Integer publicExponent, Asn1Integer privateExponent, Asn1Integer prime1, Asn1Integer prime2, Asn1Integer exponent1, Asn1Integer exponent2, Asn1Integer coefficient)
		{
			Modulus = modulus; PublicExponent = publicExponent; PrivateExponent = privateExponent;
			Prime1 = prime1; Prime2 = prime2; Exponent1 = exponent1; Exponent2 = exponent2; Coefficient = coefficient;
		}
	}

	internal class DsaPublicKeySpec : EdDsaKeyBase
	{
		public Asn1Integer Y, P, Q, G;
		public DsaPublicKeySpec(Asn1Integer y, Asn1Integer p, Asn1Integer q, Asn1Integer g) { Y = y; P = p; Q = q; G = g; }
	}

	/// <summary>DSA private key specification.</summary>
	internal class DsaKeyParameters : EdDsaKeyBase
	{
		public Asn1Integer X, P, Q, G;
		public DsaKeyParameters(Asn1Integer x, Asn1Integer p, Asn1Integer q, Asn1Integer g) { X = x; P = p; Q = q; G = g; }
	}

	/// <summary>Builds key objects from key specifications (the Java-style KeyFactory).</summary>
	internal partial class KeyFactory
	{
		private readonly string algorithm;

		/// <summary>
		/// The name appears only in error messages; the type of the spec picks the key class.
		/// </summary>
		private KeyFactory(string name) { algorithm = name; }

		public static KeyFactory GetInstance(string name) { return new KeyFactory(name); }
		/// <summary>
		/// The provider name is ignored.
		/// </summary>
		public static KeyFactory GetInstance(string name, string provider) { return new KeyFactory(name); }

		public CertificateKeyInfo CreatePublicKey(EdDsaKeyBase spec)
		{
			RsaPublicKeySpec rsa = spec as RsaPublicKeySpec;
			if (rsa != null) return new RsaPublicKeyImpl(rsa.Modulus, rsa.PublicExponent);
			DsaPublicKeySpec dsa = spec as DsaPublicKeySpec;
			if (dsa != null) return new DsaPublicKeyImpl(dsa.Y, new DsaDomain(dsa.P, dsa.Q, dsa.G));
			// A null spec or any other spec type throws.
			throw new CryptographicException("Unsupported key specification for " + algorithm + ".");
		}

		public PrivateKeyInfo CreatePrivateKey(EdDsaKeyBase spec)
		{
			RsaKeyParameters2 crt = spec as RsaKeyParameters2;
			if (crt != null) return new RsaPrivateCrtKeyImpl(crt);
			RsaPrivateKeySpec rsa = spec as RsaPrivateKeySpec;
			if (rsa != null) return new RsaPrivateKeyImpl(rsa.Modulus, rsa.PrivateExponent);
			DsaKeyParameters dsa = spec as DsaKeyParameters;
			if (dsa != null) return new DsaPrivateKeyImpl(dsa.X, new DsaDomain(dsa.P, dsa.Q, dsa.G));
			throw new CryptographicException("Unsupported key specification for " + algorithm + ".");
		}
	}

	/// <summary>DER helpers for SubjectPublicKeyInfo and PKCS#8.</summary>
	internal static class KeyEncoding
	{
		public const string RsaOid = "1.2.840.113549.1.1.1";
		public const string DsaOid = "1.2.840.10040.4.1";
		public const string EcOid = "1.2.840.10045.2.1";

		/// <summary>
		/// A null value is written as INTEGER 0.
		/// </summary>
		public static byte[] Unsigned(Asn1Integer value) { return value == null ? new byte[] { 0 } : value.ToUnsignedByteArray(); }

		public static void WriteAlgorithm(AsnWriter writer, string oid, Action<AsnWriter> parameters)
		{
			writer.PushSequence();
			writer.WriteObjectIdentifier(oid);
			// With null parameters the field is left out of the AlgorithmIdentifier, as RFC 8410
			// requires for Ed25519 and Ed448.
			if (parameters != null) parameters(writer);
			writer.PopSequence();
		}

		public static byte[] SubjectPublicKeyInfo(string oid, Action<AsnWriter> parameters, byte[] key)
		{
			AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
			writer.PushSequence();
			WriteAlgorithm(writer, oid, parameters);
			writer.WriteBitString(key);
			writer.PopSequence();
			return writer.Encode();
		}

		public static byte[] Pkcs8(string oid, Action<AsnWriter> parameters, byte[] privateKey, byte[] publicKey)
		{
			AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
			writer.PushSequence();
			// Version 0 is PKCS#8 PrivateKeyInfo; 1 marks OneAsymmetricKey (RFC 5958), whose
			// public key follows as a [1] implicit BIT STRING.
			writer.WriteInteger(publicKey == null ? 0 : 1);
			WriteAlgorithm(writer, oid, parameters);
			// privateKey is already the DER of the algorithm's own structure and is only wrapped
			// in an OCTET STRING here.
			writer.WriteOctetString(privateKey);
			if (publicKey != null) writer.WriteBitString(publicKey, 0, new Asn1Tag(TagClass.ContextSpecific, 1));
			writer.PopSequence();
			return writer.Encode();
		}

		public static Action<AsnWriter> DsaParameters(IResourceProvider domain)
		{
			return w =>
			{
				// Dss-Parms is SEQUENCE { p, q, g } in this order.
				w.PushSequence();
				w.WriteIntegerUnsigned(Unsigned(domain.GetP()));
				w.WriteIntegerUnsigned(Unsigned(domain.GetQ()));
				w.WriteIntegerUnsigned(Unsigned(domain.GetG()));
				w.PopSequence();
			};
		}

		/// <summary>
		/// The RSA AlgorithmIdentifier carries an explicit NULL.
		/// </summary>
		public static Action<AsnWriter> Null() { return w => w.WriteNull(); }

		public static bool SameEncoding(object a, object b)
		{
			// Keys of different classes match when their encodings match; anything that is not a
			// CertificateKeyInfo never matches.
			CertificateKeyInfo x = a as CertificateKeyInfo, y = b as CertificateKeyInfo;
			if (x == null || y == null) return false;
			byte[] ex = x.GetEncoded(), ey = y.GetEncoded();
			return ex != null && ey != null && ByteQueue2.BytesEqual(ex, ey);
		}
	}

	/// <summary>DSA domain parameters p, q, g (GetP, GetQ, GetG).</summary>
	internal class DsaDomain : IResourceProvider
	{
		private readonly Asn1Integer p, q, g;
		public DsaDomain(Asn1Integer pValue, Asn1Integer qValue, Asn1Integer gValue) { p = pValue; q = qValue; g = gValue; }
		public Asn1Integer GetP() { return p; }
		public Asn1Integer GetQ() { return q; }
		public Asn1Integer GetG() { return g; }
	}

	/// <summary>RSA public key: modulus (GetModulus) and exponent (GetPublicExponent).</summary>
	internal class RsaPublicKeyImpl : IHostKeyProvider
	{
		private readonly Asn1Integer modulus, exponent;

		public RsaPublicKeyImpl(Asn1Integer n, Asn1Integer e) { modulus = n; exponent = e; }

		public Asn1Integer GetModulus() { return modulus; }
		public Asn1Integer GetPublicExponent() { return exponent; }
		public string GetAlgorithm() { return "RSA"; }
		public string GetAlgorithmParameterName() { return ""; }

		public byte[] GetPayload()
		{
			// PKCS#1 RSAPublicKey, modulus before exponent, placed in the SubjectPublicKeyInfo bit
			// string.
			AsnWriter key = new AsnWriter(AsnEncodingRules.DER);
			key.PushSequence();
			key.WriteIntegerUnsigned(KeyEncoding.Unsigned(modulus));
			key.WriteIntegerUnsigned(KeyEncoding.Unsigned(exponent));
			key.PopSequence();
			return KeyEncoding.SubjectPublicKeyInfo(KeyEncoding.RsaOid, KeyEncoding.Null(), key.Encode());
		}

		public override bool Equals(object obj) { return KeyEncoding.SameEncoding(this, obj); }
		public override int GetHashCode() { return modulus.GetHashCode(); }
	}

	/// <summary>RSA private key with only modulus and private exponent.</summary>
	internal class RsaPrivateKeyImpl : IChannelBinding
	{
		protected readonly Asn1Integer modulus, privateExponent;

		public RsaPrivateKeyImpl(Asn1Integer n, Asn1Integer d) { modulus = n; privateExponent = d; }

		public Asn1Integer GetModulus() { return modulus; }
		public Asn1Integer GetPrivateExponent() { return privateExponent; }
		public string GetAlgorithm() { return "RSA"; }
		public string GetAlgorithmParameterName() { return ""; }

		public virtual byte[] GetPayload()
		{
			AsnWriter key = new AsnWriter(AsnEncodingRules.DER);
			key.PushSequence();
			// PKCS#1 RSAPrivateKey version 0. The public exponent and the five CRT fields are not
			// known, so they are written as 0 and the structure keeps its nine-field shape.
			key.WriteInteger(0);
			key.WriteIntegerUnsigned(KeyEncoding.Unsigned(modulus));
			key.WriteInteger(0);
			key.WriteIntegerUnsigned(KeyEncoding.Unsigned(privateExponent));
			for (int i = 0; i < 5; i++) key.WriteInteger(0);
			key.PopSequence();
			return KeyEncoding.Pkcs8(KeyEncoding.RsaOid, KeyEncoding.Null(), key.Encode(), null);
		}
	}

	/// <summary>RSA private key in CRT form (e, p, q, dp, dq, qinv).</summary>
	internal class RsaPrivateCrtKeyImpl : RsaPrivateKeyImpl, IPacketChannel
	{
		private readonly RsaKeyParameters2 parameters;

		public RsaPrivateCrtKeyImpl(RsaKeyParameters2 spec) : base(spec.Modulus, spec.PrivateExponent) { parameters = spec; }

		public Asn1Integer GetPublicExponent() { return parameters.PublicExponent; }
		public Asn1Integer GetPrimeP() { return parameters.Prime1; }
		public Asn1Integer GetPrimeQ() { return parameters.Prime2; }
		public Asn1Integer GetPrimeExponentP() { return parameters.Exponent1; }
		public Asn1Integer GetPrimeExponentQ() { return parameters.Exponent2; }
		public Asn1Integer GetCrtCoefficient() { return parameters.Coefficient; }

		public override byte[] GetPayload()
		{
			AsnWriter key = new AsnWriter(AsnEncodingRules.DER);
			key.PushSequence();
			key.WriteInteger(0);
			// This is the RSAPrivateKey field order and must stay: n, e, d, p, q, dp, dq, qinv.
			foreach (Asn1Integer v in new[] { parameters.Modulus, parameters.PublicExponent, parameters.PrivateExponent, parameters.Prime1, parameters.Prime2, parameters.Exponent1, parameters.Exponent2, parameters.Coefficient })
			{
				key.WriteIntegerUnsigned(KeyEncoding.Unsigned(v));
			}
			key.PopSequence();
			return KeyEncoding.Pkcs8(KeyEncoding.RsaOid, KeyEncoding.Null(), key.Encode(), null);
		}
	}

	/// <summary>DSA public key: y (GetY) and the domain parameters.</summary>
	internal class DsaPublicKeyImpl : IKeyMaterialProvider
	{
		private readonly Asn1Integer y;
		private readonly DsaDomain domain;

		public DsaPublicKeyImpl(Asn1Integer yValue, DsaDomain domainValue) { y = yValue; domain = domainValue; }

		public Asn1Integer GetY() { return y; }
		public IResourceProvider GetParams() { return domain; }
		public string GetAlgorithm() { return "DSA"; }
		public string GetAlgorithmParameterName() { return ""; }

		public byte[] GetPayload()
		{
			AsnWriter key = new AsnWriter(AsnEncodingRules.DER);
			// The subject key is a bare DER INTEGER y; p, q and g go in the algorithm parameters.
			key.WriteIntegerUnsigned(KeyEncoding.Unsigned(y));
			return KeyEncoding.SubjectPublicKeyInfo(KeyEncoding.DsaOid, KeyEncoding.DsaParameters(domain), key.Encode());
		}

		public override bool Equals(object obj) { return KeyEncoding.SameEncoding(this, obj); }
		public override int GetHashCode() { return y.GetHashCode(); }
	}

	/// <summary>DSA private key: x (GetX) and the domain parameters.</summary>
	internal class DsaPrivateKeyImpl : IKeyProvider
	{
		private readonly Asn1Integer x;
		private readonly DsaDomain domain;

		public DsaPrivateKeyImpl(Asn1Integer xValue, DsaDomain domainValue) { x = xValue; domain = domainValue; }

		public Asn1Integer GetX() { return x; }
		public IResourceProvider GetParams() { return domain; }
		public string GetAlgorithm() { return "DSA"; }
		public string GetAlgorithmParameterName() { return ""; }

		public byte[] GetPayload()
		{
			AsnWriter key = new AsnWriter(AsnEncodingRules.DER);
			// The PKCS#8 OCTET STRING holds a DER INTEGER x.
			key.WriteIntegerUnsigned(KeyEncoding.Unsigned(x));
			return KeyEncoding.Pkcs8(KeyEncoding.DsaOid, KeyEncoding.DsaParameters(domain), key.Encode(), null);
		}
	}

	/// <summary>A public key compared by its encoding (the host-key pinning check).</summary>
	internal class EncodedPublicKeyInfo : CertificateKeyInfo, IPayloadSource
	{
		private readonly byte[] encoding;
		private readonly string algorithm;

		public EncodedPublicKeyInfo(string algorithmName, byte[] encoded) { algorithm = algorithmName; encoding = encoded ?? new byte[0]; }

		public string GetAlgorithm() { return algorithm; }
		public string GetAlgorithmParameterName() { return ""; }
		public byte[] GetPayload() { return encoding; }

		public override bool Equals(object obj)
		{
			EncodedPublicKeyInfo other = obj as EncodedPublicKeyInfo;
			// Two of these compare raw bytes; any other key is compared through its encoding.
			return other != null ? ByteQueue2.BytesEqual(encoding, other.encoding) : KeyEncoding.SameEncoding(this, obj);
		}

		/// <summary>
		/// Equal encodings have equal lengths, so this hash agrees with Equals, though many keys
		/// share it.
		/// </summary>
		public override int GetHashCode() { return encoding.Length; }
	}

	/// <summary>
	/// Encoder of an EC key (Key): PKCS#8 with an ECPrivateKey when the private value is set,
	/// otherwise SubjectPublicKeyInfo.
	/// </summary>
	internal class EcPublicKeyInfo
	{
		public EcdsaKey Key;

		public byte[] GetEncoding()
		{
			string curveOid = Key.GetCurveOid();
			Action<AsnWriter> parameters = w => w.WriteObjectIdentifier(curveOid);
			// Without X there is no point, and ECPrivateKey is written without its publicKey
			// field.
			byte[] point = Key.X != null ? Key.EncodePoint(false) : null;
			if (!Key.HasPrivateKey()) return KeyEncoding.SubjectPublicKeyInfo(KeyEncoding.EcOid, parameters, point);
			AsnWriter ec = new AsnWriter(AsnEncodingRules.DER);
			ec.PushSequence();
			// ECPrivateKey (RFC 5915) version 1. The private value is padded to the key size so
			// its length does not depend on leading zero bytes.
			ec.WriteInteger(1);
			ec.WriteOctetString(EcdsaKey.PadTo(Key.PrivateKey, Key.GetKeySize()));
			if (point != null)
			{
				// publicKey is [1] EXPLICIT, so the BIT STRING sits inside a constructed context
				// tag. No [0] curve field is written because the PKCS#8 AlgorithmIdentifier
				// already names the curve.
				ec.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1));
				ec.WriteBitString(point);
				ec.PopSequence(new Asn1Tag(TagClass.ContextSpecific, 1));
			}
			ec.PopSequence();
			return KeyEncoding.Pkcs8(KeyEncoding.EcOid, parameters, ec.Encode(), null);
		}
	}

	/// <summary>SubjectPublicKeyInfo of an EC point (Point) on curve CurveOid.</summary>
	internal class EdKeyInfo
	{
		public string CurveOid;
		public byte[] Point;

		public byte[] GetEncoding()
		{
			string curveOid = CurveOid;
			// id-ecPublicKey with the named curve as parameter; Point is written as given.
			return KeyEncoding.SubjectPublicKeyInfo(KeyEncoding.EcOid, w => w.WriteObjectIdentifier(curveOid), Point);
		}
	}

	/// <summary>SubjectPublicKeyInfo of an EdDSA key (PublicKey) under OID CurveOid.</summary>
	internal class EdPublicKeyInfo
	{
		public string CurveOid;
		public byte[] PublicKey;

		/// <summary>
		/// CurveOid is the algorithm OID itself, and no parameters follow it.
		/// </summary>
		public byte[] GetEncoding() { return KeyEncoding.SubjectPublicKeyInfo(CurveOid, null, PublicKey); }
	}

	/// <summary>PKCS#8 of an EdDSA key: private bytes PrivateKey, public bytes PublicKey, OID CurveOid.</summary>
	internal class EdPrivateKeyInfo
	{
		public string CurveOid;
		public byte[] PrivateKey;
		public byte[] PublicKey;

		public byte[] GetEncoding()
		{
			AsnWriter inner = new AsnWriter(AsnEncodingRules.DER);
			// CurvePrivateKey is itself an OCTET STRING, so the private bytes are wrapped twice. A
			// non-null PublicKey makes the PKCS#8 version 1.
			inner.WriteOctetString(PrivateKey ?? new byte[0]);
			return KeyEncoding.Pkcs8(CurveOid, null, inner.Encode(), PublicKey);
		}
	}

	/// <summary>
	/// A key of any type with its public and private parts: RSA (RsaParameters), DSA (DsaParameters), ECDSA
	/// (EcParameters) or EdDSA (EdwardsParameters); KeyType is the type 1-4.
	/// </summary>
	internal partial class KeyHandle
	{
		/// <summary>
		/// 0 means no key; only 1 to 4 are handled below.
		/// </summary>
		public int KeyType;
		public RSAParameters RsaParameters;
		public DSAParameters DsaParameters;
		public EcdsaKey EcParameters;
		public EcdsaKey EdwardsParameters;
		public Hashtable Attributes = new Hashtable();
		public string KeyId = "";
		/// <summary>Set when the key was taken from a certificate's public key.</summary>
		public bool FromCertificate;
		/// <summary>Public key bytes that came with the key data (for example a PEM public key body), empty when none.</summary>
		public byte[] PublicKeyBytes = new byte[0];

		public bool IsCertificate() { return FromCertificate; }

		public byte[] GetPublicKeyBytes() { return PublicKeyBytes ?? new byte[0]; }

		/// <summary>True when both handles hold the same public key.</summary>
		public bool HasSamePublicKey(KeyHandle other)
		{
			// KeyType 0 never matches, not even another 0. Comparing SSH blobs of public copies
			// ignores private values, and any failure while encoding counts as different.
			if (other == null || other.KeyType != KeyType || KeyType == 0) return false;
			try
			{
				return ByteQueue2.BytesEqual(GetPublicCopy().ToSshPublicKeyBlob(), other.GetPublicCopy().ToSshPublicKeyBlob());
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Copies every key field of another handle into this one.</summary>
		public void CopyFrom(KeyHandle other)
		{
			KeyType = other.KeyType;
			// RSAParameters and DSAParameters are structs, so their arrays are shared, not
			// duplicated; the EcdsaKey objects are shared too. KeyId and Attributes are not
			// copied.
			RsaParameters = other.RsaParameters;
			DsaParameters = other.DsaParameters;
			EcParameters = other.EcParameters;
			EdwardsParameters = other.EdwardsParameters;
			FromCertificate = other.FromCertificate;
			// Existing public bytes are kept when the other handle has none.
			if (other.PublicKeyBytes != null && other.PublicKeyBytes.Length > 0) PublicKeyBytes = other.PublicKeyBytes;
		}

		public bool IsRsa() { return KeyType == 1; }
		public bool IsDsa() { return KeyType == 2; }
		public bool IsEc() { return KeyType == 3; }
		public bool IsEdwards() { return KeyType == 4; }

		public bool HasPrivateKey()
		{
			switch (KeyType)
			{
				case 1: return RsaParameters.D != null && RsaParameters.D.Length > 0;
				case 2: return DsaParameters.X != null && DsaParameters.X.Length > 0;
				case 3: return EcParameters != null && EcParameters.HasPrivateKey();
				case 4: return EdwardsParameters != null && EdwardsParameters.HasPrivateKey();
				default: return false;
			}
		}

		public RSAParameters GetRsaKey() { return RsaParameters; }
		public DSAParameters GetDsaKey() { return DsaParameters; }
		public EcdsaKey GetEcKey() { return EcParameters; }
		public EcdsaKey GetEdwardsKey() { return EdwardsParameters; }

		public string GetKeyId() { return KeyId; }

		/// <summary>
		/// The arrays are shared with this handle.
		/// </summary>
		public RSAParameters GetRsaPublicParameters() { return new RSAParameters { Modulus = RsaParameters.Modulus, Exponent = RsaParameters.Exponent }; }
		public DSAParameters GetDsaPublicParameters() { return new DSAParameters { P = DsaParameters.P, Q = DsaParameters.Q, G = DsaParameters.G, Y = DsaParameters.Y }; }
		public EcdsaKey GetEcPublicKey() { return PublicOnly(EcParameters); }
		public EcdsaKey GetEdwardsPublicKey() { return PublicOnly(EdwardsParameters); }

		private static EcdsaKey PublicOnly(EcdsaKey key)
		{
			if (key == null) return null;
			EcdsaKey copy = new EcdsaKey();
			copy.CopyFrom(key, false);
			return copy;
		}

		/// <summary>A copy without the private values.</summary>
		public KeyHandle GetPublicCopy()
		{
			// FromCertificate, PublicKeyBytes and Attributes are not carried over.
			KeyHandle copy = new KeyHandle { KeyType = KeyType, KeyId = KeyId, RsaParameters = GetRsaPublicParameters(), DsaParameters = GetDsaPublicParameters(), EcParameters = PublicOnly(EcParameters), EdwardsParameters = PublicOnly(EdwardsParameters) };
			return copy;
		}

		/// <summary>The key as an SSH public key blob.</summary>
		public byte[] ToSshPublicKeyBlob()
		{
			SshKeyBlob.Writer w = new SshKeyBlob.Writer();
			switch (KeyType)
			{
				case 1:
					// SSH order is e before n, the reverse of PKCS#1.
					w.String("ssh-rsa"); w.Mpint(RsaParameters.Exponent); w.Mpint(RsaParameters.Modulus);
					break;
				case 2:
					w.String("ssh-dss"); w.Mpint(DsaParameters.P); w.Mpint(DsaParameters.Q); w.Mpint(DsaParameters.G); w.Mpint(DsaParameters.Y);
					break;
				case 3:
					{
						string curve = CurveNames.GetName(EcParameters.CurveId);
						// Per RFC 5656 the type name embeds the curve name, the curve name is
						// repeated, and the point is uncompressed.
						w.String("ecdsa-sha2-" + curve); w.String(curve); w.Bytes(EcParameters.EncodePoint(false));
						break;
					}
				case 4:
					// Curve id 3 writes ssh-ed25519 and any other id ssh-ed448, the mapping Parse
					// uses.
					w.String(EdwardsParameters.CurveId == 3 ? "ssh-ed25519" : "ssh-ed448"); w.Bytes(EdwardsParameters.PublicKey);
					break;
			}
			// An unknown KeyType gives an empty blob.
			return w.ToArray();
		}
	}

	/// <summary>The SSH wire form of public keys (RFC 4253 section 6.6, RFC 5656, RFC 8709).</summary>
	internal static class SshKeyBlob
	{
		internal sealed class Writer
		{
			private readonly System.IO.MemoryStream ms = new System.IO.MemoryStream();

			public void Bytes(byte[] data)
			{
				data = data ?? new byte[0];
				// A uint32 big-endian length prefix: "ssh-rsa" goes out as 00 00 00 07 followed by
				// seven bytes.
				byte[] length = { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length };
				ms.Write(length, 0, 4);
				ms.Write(data, 0, data.Length);
			}

			public void String(string s) { Bytes(System.Text.Encoding.ASCII.GetBytes(s)); }

			/// <summary>Unsigned big-endian value as an mpint.</summary>
			public void Mpint(byte[] unsignedValue)
			{
				// An mpint is two's complement (RFC 4251), so the value is given a positive sign
				// first; unsigned 80 must go out as 00 80.
				Bytes(new Asn1Integer(1, unsignedValue ?? new byte[0]).ToByteArray());
			}

			public byte[] ToArray() { return ms.ToArray(); }
		}

		internal sealed class Reader
		{
			private readonly byte[] data;
			private int position;

			public Reader(byte[] value) { data = value; }

			public bool HasMore { get { return position < data.Length; } }

			public byte[] Bytes()
			{
				if (position + 4 > data.Length) throw new CryptographicException("Truncated SSH key data.");
				// The prefix is read as a signed int, so a length with its top bit set comes out
				// negative and is rejected below.
				int length = (data[position] << 24) | (data[position + 1] << 16) | (data[position + 2] << 8) | data[position + 3];
				position += 4;
				if (length < 0 || position + length > data.Length) throw new CryptographicException("Truncated SSH key data.");
				byte[] result = DerTlv.Slice(data, position, length);
				position += length;
				return result;
			}

			public string String() { return System.Text.Encoding.ASCII.GetString(Bytes()); }

			/// <summary>mpint as an unsigned big-endian value.</summary>
			public byte[] Mpint() { return new Asn1Integer(Bytes()).ToUnsignedByteArray(); }
		}

		/// <summary>Parses an SSH public key blob into a key handle (public parts only).</summary>
		public static KeyHandle Parse(byte[] blob)
		{
			Reader r = new Reader(blob);
			// The first string names the key type and decides how the rest is read.
			string type = r.String();
			KeyHandle key = new KeyHandle();
			switch (type)
			{
				case "ssh-rsa":
					key.KeyType = 1;
					key.RsaParameters.Exponent = r.Mpint();
					key.RsaParameters.Modulus = r.Mpint();
					break;
				case "ssh-dss":
					key.KeyType = 2;
					key.DsaParameters.P = r.Mpint();
					key.DsaParameters.Q = r.Mpint();
					key.DsaParameters.G = r.Mpint();
					key.DsaParameters.Y = r.Mpint();
					break;
				case "ssh-ed25519":
				case "ssh-ed448":
					key.KeyType = 4;
					// Ed25519 gets curve id 3 and Ed448 id 4, matching ToSshPublicKeyBlob.
					key.EdwardsParameters = new EcdsaKey(type == "ssh-ed25519" ? 3 : 4, r.Bytes());
					break;
				default:
					if (type.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
					{
						// The curve comes from the second string; an unknown name throws.
						string curve = r.String();
						CurveNames.Info info = CurveNames.Find(curve);
						if (info == null) throw new CryptographicException("Unsupported EC curve: " + curve);
						key.KeyType = 3;
						key.EcParameters = new EcdsaKey(info.Id, r.Bytes());
						break;
					}
					// Unknown types throw, as does a truncated blob through the Reader.
					throw new CryptographicException("Unsupported public key algorithm: " + type);
			}
			return key;
		}
	}

	/// <summary>A store's key: the key objects of the loaded data and the algorithm code (1 RSA, 2 DSA, 3 EC, 4 EdDSA).</summary>
	internal partial class KeyPair
	{
		private readonly CertificateKeyInfo publicKey;
		private readonly PrivateKeyInfo privateKey;
		private readonly int algorithm;
		/// <summary>
		/// Key size in bits.
		/// </summary>
		private readonly int keySize;

		public KeyPair(CertificateKeyInfo publicKeyValue, PrivateKeyInfo privateKeyValue, int algorithmCode, int keySizeBits)
		{
			publicKey = publicKeyValue;
			privateKey = privateKeyValue;
			algorithm = algorithmCode;
			keySize = keySizeBits;
		}

		public CertificateKeyInfo GetPublicKey() { return publicKey; }
		public PrivateKeyInfo GetPrivateKey() { return privateKey; }

		/// <summary>The private key when there is one, else null.</summary>
		public PrivateKeyInfo ToKeyInfo() { return privateKey; }
		public int GetAlgorithm() { return algorithm; }
		public int GetKeySize() { return keySize; }
	}
}
