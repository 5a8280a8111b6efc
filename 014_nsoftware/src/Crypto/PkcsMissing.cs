using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// Key handles to and from their standard encodings (SubjectPublicKeyInfo, PKCS#8, PEM),
	/// done by System.Security.Cryptography for RSA, DSA and ECDSA and by hand (raw keys) for
	/// EdDSA and X25519/X448.
	/// </summary>
	internal static class KeyCodec
	{
		private const string RsaOid = "1.2.840.113549.1.1.1";
		private const string DsaOid = "1.2.840.10040.4.1";
		private const string EcOid = "1.2.840.10045.2.1";

		/// <summary>Curve id of an EdDSA/XDH algorithm OID, or -1.</summary>
		private static int EdwardsCurveOf(string oid)
		{
			switch (oid)
			{
				// The ids returned here are the EcdsaKey curve ids of the Ed/XDH keys. 3 and 4 are
				// the ids GenerateKey uses for Ed25519 and Ed448. EncodeEcKey treats the whole
				// range 3 to 6 as EdDSA.
				case "1.3.101.112": return 3;
				case "1.3.101.113": return 4;
				case "1.3.101.110": return 5;
				case "1.3.101.111": return 6;
				default: return -1;
			}
		}

		private static string AlgorithmOid(byte[] der, bool pkcs8)
		{
			// SubjectPublicKeyInfo starts with the AlgorithmIdentifier. PKCS#8 has a version
			// INTEGER first, which must be skipped before the algorithm SEQUENCE.
			AsnReader seq = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
			if (pkcs8) seq.ReadInteger();
			AsnReader alg = seq.ReadSequence();
			return alg.ReadObjectIdentifier();
		}

		public static KeyHandle FromSpki(byte[] spki)
		{
			string oid = AlgorithmOid(spki, false);
			int edCurve = EdwardsCurveOf(oid);
			if (edCurve >= 0)
			{
				AsnReader seq = new AsnReader(spki, AsnEncodingRules.BER).ReadSequence();
				seq.ReadSequence();
				int unused;
				byte[] raw = seq.ReadBitString(out unused);
				return new KeyHandle { KeyType = 4, EdwardsParameters = new EcdsaKey(edCurve, raw) };
			}
			AsymmetricAlgorithm algorithm;
			switch (oid)
			{
				case RsaOid: algorithm = RSA.Create(); break;
				case DsaOid: algorithm = DSA.Create(); break;
				case EcOid: algorithm = ECDsa.Create(); break;
				default: throw new EngineException(280, "Unsupported public key algorithm: " + oid);
			}
			using (algorithm)
			{
				// The handle is built while the algorithm is still alive; the using then disposes
				// the algorithm.
				algorithm.ImportSubjectPublicKeyInfo(spki, out _);
				return NativeCertificate.KeyFromAlgorithm(algorithm, false);
			}
		}

		public static KeyHandle FromPkcs8(byte[] pkcs8)
		{
			string oid = AlgorithmOid(pkcs8, true);
			int edCurve = EdwardsCurveOf(oid);
			if (edCurve >= 0)
			{
				AsnReader seq = new AsnReader(pkcs8, AsnEncodingRules.BER).ReadSequence();
				seq.ReadInteger();
				seq.ReadSequence();
				byte[] inner = seq.ReadOctetString();
				// The key is an OCTET STRING nested inside the privateKey OCTET STRING, so it is
				// decoded twice. ToPkcs8 writes the same nesting. Any public key carried in the
				// PKCS#8 is ignored and recomputed from the private bytes.
				byte[] raw = new AsnReader(inner, AsnEncodingRules.BER).ReadOctetString();
				EcdsaKey key = new EcdsaKey { CurveId = edCurve, PrivateKey = raw };
				key.ComputePublicKey();
				return new KeyHandle { KeyType = 4, EdwardsParameters = key };
			}
			AsymmetricAlgorithm algorithm;
			switch (oid)
			{
				case RsaOid: algorithm = RSA.Create(); break;
				case DsaOid: algorithm = DSA.Create(); break;
				case EcOid: algorithm = ECDsa.Create(); break;
				default: throw new EngineException(280, "Unsupported private key algorithm: " + oid);
			}
			using (algorithm)
			{
				algorithm.ImportPkcs8PrivateKey(pkcs8, out _);
				return NativeCertificate.KeyFromAlgorithm(algorithm, true);
			}
		}

		/// <summary>The key as a .NET algorithm object (RSA, DSA or ECDSA), null for EdDSA.</summary>
		public static AsymmetricAlgorithm ToAlgorithm(KeyHandle key, bool includePrivate)
		{
			switch (key.KeyType)
			{
				case 1:
					{
						// With includePrivate false, only the public parameters go into the
						// algorithm, so whatever it exports cannot carry the private part.
						RSAParameters p = includePrivate ? key.RsaParameters : key.GetRsaPublicParameters();
						return RSA.Create(p);
					}
				case 2:
					{
						DSAParameters p = includePrivate ? key.DsaParameters : key.GetDsaPublicParameters();
						DSA dsa = DSA.Create();
						dsa.ImportParameters(p);
						return dsa;
					}
				case 3:
					{
						EcdsaKey ec = key.EcParameters;
						// A key loaded from a private scalar alone has no point yet. It is
						// computed into the handle's EcdsaKey, so the handle is changed as a side
						// effect.
						if (ec.X == null) ec.ComputePublicKey();
						CurveNames.Info info = CurveNames.Get(ec.CurveId);
						// ECParameters require X, Y and D of equal length, which is the curve's
						// field size. A coordinate or scalar with leading zero bytes stripped must
						// be padded back, for example 65 bytes to 66 on a 521-bit curve.
						ECParameters p = new ECParameters
						{
							Curve = ECCurve.CreateFromValue(info.Oid),
							Q = new ECPoint { X = EcdsaKey.PadTo(ec.X, info.FieldBytes), Y = EcdsaKey.PadTo(ec.Y, info.FieldBytes) },
							D = includePrivate && ec.PrivateKey != null ? EcdsaKey.PadTo(ec.PrivateKey, info.FieldBytes) : null
						};
						return ECDsa.Create(p);
					}
				default:
					return null;
			}
		}

		private static string EdwardsOid(int curveId)
		{
			CurveNames.Info info = CurveNames.Get(curveId);
			// An unknown curve id is written with the first Ed OID.
			return info == null ? "1.3.101.112" : info.Oid;
		}

		public static byte[] ToSpki(KeyHandle key)
		{
			if (key.KeyType == 4)
			{
				EcdsaKey ed = key.EdwardsParameters;
				if (ed.PublicKey == null) ed.ComputePublicKey();
				AsnWriter w = new AsnWriter(AsnEncodingRules.DER);
				w.PushSequence();
				w.PushSequence();
				w.WriteObjectIdentifier(EdwardsOid(ed.CurveId));
				w.PopSequence();
				// The public key bytes are written as a BIT STRING with no unused bits. FromSpki
				// ignores the unused-bit count when reading.
				w.WriteBitString(ed.PublicKey);
				w.PopSequence();
				return w.Encode();
			}
			using (AsymmetricAlgorithm algorithm = ToAlgorithm(key, false))
			{
				if (algorithm == null) throw new EngineException(280, "The key has no public part.");
				return algorithm.ExportSubjectPublicKeyInfo();
			}
		}

		public static byte[] ToPkcs8(KeyHandle key)
		{
			// This check comes before the Ed branch, so Ed keys without a private part are
			// rejected too.
			if (!key.HasPrivateKey()) throw new EngineException(280, "The key has no private part.");
			if (key.KeyType == 4)
			{
				EcdsaKey ed = key.EdwardsParameters;
				// This inner OCTET STRING mirrors the double unwrap in FromPkcs8. Change both
				// together or Ed keys will no longer round-trip.
				AsnWriter inner = new AsnWriter(AsnEncodingRules.DER);
				inner.WriteOctetString(ed.PrivateKey);
				AsnWriter w = new AsnWriter(AsnEncodingRules.DER);
				w.PushSequence();
				// Version 0 with no public key field; readers recompute the public key, as
				// FromPkcs8 does.
				w.WriteInteger(0);
				w.PushSequence();
				w.WriteObjectIdentifier(EdwardsOid(ed.CurveId));
				w.PopSequence();
				w.WriteOctetString(inner.Encode());
				w.PopSequence();
				return w.Encode();
			}
			using (AsymmetricAlgorithm algorithm = ToAlgorithm(key, true))
			{
				return algorithm.ExportPkcs8PrivateKey();
			}
		}

		/// <summary>The PEM blocks of a text: label and decoded body.</summary>
		public static List<KeyValuePair<string, byte[]>> PemBlocks(string text)
		{
			List<KeyValuePair<string, byte[]>> blocks = new List<KeyValuePair<string, byte[]>>();
			if (text == null) return blocks;
			int position = 0;
			while (true)
			{
				int begin = text.IndexOf("-----BEGIN ", position, StringComparison.Ordinal);
				if (begin < 0) break;
				// "-----BEGIN " is 11 characters, so the label starts at begin + 11.
				int labelEnd = text.IndexOf("-----", begin + 11, StringComparison.Ordinal);
				if (labelEnd < 0) break;
				string label = text.Substring(begin + 11, labelEnd - begin - 11).Trim();
				string endMarker = "-----END " + label + "-----";
				// The END marker must repeat the trimmed label exactly. It is searched from the
				// end of the BEGIN marker, so a block without a matching END stops the whole scan.
				int end = text.IndexOf(endMarker, labelEnd, StringComparison.Ordinal);
				if (end < 0) break;
				// labelEnd + 5 skips the "-----" that closes the BEGIN line.
				string body = text.Substring(labelEnd + 5, end - labelEnd - 5);
				// Header lines ("Proc-Type: ...") end at the first blank line.
				if (body.Contains(":"))
				{
					// Line endings are normalised first so that a blank line is found with either
					// CRLF or LF. The + 2 skips the "\n\n". Base-64 contains no ':', so this only
					// runs for bodies that have headers.
					int blank = body.Replace("\r\n", "\n").IndexOf("\n\n", StringComparison.Ordinal);
					if (blank >= 0) body = body.Replace("\r\n", "\n").Substring(blank + 2);
				}
				StringBuilder sb = new StringBuilder();
				foreach (char c in body) if (!char.IsWhiteSpace(c)) sb.Append(c);
				byte[] der;
				try
				{
					der = Convert.FromBase64String(sb.ToString());
				}
				catch (FormatException)
				{
					der = null;
				}
				// A block whose body is not valid base-64 is dropped without error, and the scan
				// goes on after its END marker.
				if (der != null) blocks.Add(new KeyValuePair<string, byte[]>(label, der));
				position = end + endMarker.Length;
			}
			return blocks;
		}

		/// <summary>A private or public key from PEM text (PKCS#8, PKCS#1, SEC1, OpenSSH, encrypted forms).</summary>
		public static KeyHandle FromPem(string pem, string password)
		{
			foreach (KeyValuePair<string, byte[]> block in PemBlocks(pem))
			{
				try
				{
					// Labels must match exactly. The first block that yields a key wins. Only a
					// CryptographicException moves on to the next block; other exceptions
					// propagate. A CERTIFICATE block with no usable key returns null rather than
					// falling through to PemKeyReader.
					switch (block.Key)
					{
						case "PRIVATE KEY":
							return FromPkcs8(block.Value);
						case "PUBLIC KEY":
							{
								KeyHandle key = FromSpki(block.Value);
								key.PublicKeyBytes = block.Value;
								return key;
							}
						case "CERTIFICATE":
							{
								KeyHandle key = NativeCertificate.KeyFromCertificate(X509CertificateLoader.LoadCertificate(block.Value));
								if (key != null) key.FromCertificate = true;
								return key;
							}
						case "ENCRYPTED PRIVATE KEY":
							{
								byte[] pkcs8 = DecryptPkcs8(block.Value, password);
								return FromPkcs8(pkcs8);
							}
					}
				}
				catch (CryptographicException)
				{
				}
			}
			// PKCS#1, SEC1, legacy encrypted and OpenSSH keys.
			return PemKeyReader.Read(pem, password ?? "");
		}

		/// <summary>
		/// Each platform import decrypts and is re-exported as plain PKCS#8. A wrong password or
		/// another key algorithm throws and moves on to the next try. Whatever both reject reaches
		/// the BouncyCastle decryption, whose exceptions propagate to the caller.
		/// </summary>
		private static byte[] DecryptPkcs8(byte[] encrypted, string password)
		{
			using (RSA rsa = RSA.Create())
			{
				try
				{
					rsa.ImportEncryptedPkcs8PrivateKey(password ?? "", encrypted, out _);
					return rsa.ExportPkcs8PrivateKey();
				}
				catch (CryptographicException)
				{
				}
			}
			using (ECDsa ec = ECDsa.Create())
			{
				try
				{
					ec.ImportEncryptedPkcs8PrivateKey(password ?? "", encrypted, out _);
					return ec.ExportPkcs8PrivateKey();
				}
				catch (CryptographicException)
				{
				}
			}
			Org.BouncyCastle.Asn1.Pkcs.EncryptedPrivateKeyInfo info = Org.BouncyCastle.Asn1.Pkcs.EncryptedPrivateKeyInfo.GetInstance(encrypted);
			Org.BouncyCastle.Asn1.Pkcs.PrivateKeyInfo plain = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo((password ?? "").ToCharArray(), info);
			return plain.GetEncoded();
		}

		public static string ToPem(string label, byte[] der)
		{
			// PemEncoding.Write separates lines with '\n'. They become CRLF, and a final CRLF is
			// added.
			return new string(PemEncoding.Write(label, der)).Replace("\n", "\r\n") + "\r\n";
		}
	}

	internal partial class PkcsCertificates
	{
		public const string InvalidPasswordMessage = "The specified password is not correct.";
		public const string NotPfxMessage = "The data is not a valid PFX (PKCS#12) archive.";

		/// <summary>Serializes the cipher setup of EncryptPrivateKeyCore.</summary>
		private static readonly object CipherLock = new object();

		/// <summary>The per-process certificate list cache (also the lock of LoadCertificatesFromFiles).</summary>
		private static readonly CertificateCache CertificateCache = new CertificateCache();

		// ---------- files and encodings ----------

		public static byte[] ReadAllBytes(string path)
		{
			try
			{
				return File.ReadAllBytes(path);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				throw new EngineException(274, "Could not open file (" + path + ").");
			}
		}

		public static byte[] ReadFile(string path) { return ReadAllBytes(path); }

		/// <summary>The body of the first PEM block of the text, or null.</summary>
		public static byte[] DecodePem(string text)
		{
			List<KeyValuePair<string, byte[]>> blocks = KeyCodec.PemBlocks(text);
			return blocks.Count == 0 ? null : blocks[0].Value;
		}

		/// <summary>The body of the first PEM block with this label, or null.</summary>
		public static byte[] DecodePem(string text, string label)
		{
			foreach (KeyValuePair<string, byte[]> block in KeyCodec.PemBlocks(text))
			{
				if (block.Key == label) return block.Value;
			}
			return null;
		}

		private static bool LooksLikeText(byte[] data)
		{
			// Control bytes other than tab, LF and CR mark the data as binary. Bytes of 128 and
			// above are allowed, so UTF-8 text still counts as text. Empty data is never text.
			if (data == null || data.Length == 0) return false;
			foreach (byte b in data)
			{
				if (b == 0 || (b < 32 && b != 9 && b != 10 && b != 13)) return false;
			}
			return true;
		}

		private static byte[] TryBase64(string text)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in text) if (!char.IsWhiteSpace(c)) sb.Append(c);
			try
			{
				// Input that is empty after removing whitespace gives null rather than an empty
				// decode.
				return sb.Length == 0 ? null : Convert.FromBase64String(sb.ToString());
			}
			catch (FormatException)
			{
				return null;
			}
		}

		/// <summary>DER form of data given as DER, PEM or base-64 text.</summary>
		public static byte[] ToDer(byte[] data)
		{
			if (!LooksLikeText(data)) return data ?? new byte[0];
			string text = Encoding.ASCII.GetString(data);
			if (text.Contains("-----BEGIN")) return DecodePem(text) ?? data;
			return TryBase64(text) ?? data;
		}

		/// <summary>Data given as a file name, PEM text or base-64 text, as binary.</summary>
		public static byte[] ReadBinaryData(string value)
		{
			if (string.IsNullOrEmpty(value)) return new byte[0];
			// A file is only looked for when the value is a single line under 1024 characters. A
			// plain word that happens to be valid base-64 is decoded: "abcd" gives 3 bytes. Only
			// text that fails every form is returned as its UTF-8 bytes.
			if (value.IndexOf('\n') < 0 && value.Length < 1024 && File.Exists(value)) return ReadAllBytes(value);
			if (value.Contains("-----BEGIN")) return DecodePem(value) ?? new byte[0];
			return TryBase64(value) ?? Encoding.UTF8.GetBytes(value);
		}

		/// <summary>An SSH public key (text "type base64 comment", base-64 body or binary blob) as the binary blob.</summary>
		public static byte[] ToKeyBlob(byte[] data)
		{
			if (!LooksLikeText(data)) return data ?? new byte[0];
			string text = Encoding.ASCII.GetString(data).Trim();
			if (text.Contains("-----BEGIN")) return DecodePem(text) ?? data;
			// For "type base64 comment" the second field is the blob. If that field does not
			// decode, the whole text is tried as base-64.
			string[] parts = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length >= 2)
			{
				byte[] blob = TryBase64(parts[1]);
				if (blob != null) return blob;
			}
			return TryBase64(text) ?? data;
		}

		/// <summary>Lower-case hex of the named hash of data.</summary>
		public static string HashHex(string hashName, byte[] data)
		{
			byte[] digest = HashCalculator.Compute(hashName, data ?? new byte[0]);
			StringBuilder sb = new StringBuilder(digest.Length * 2);
			foreach (byte b in digest) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		public static bool IsOid(string value)
		{
			// Rejects leading, trailing and doubled dots and any non-digit, and needs at least one
			// dot. So "1.2" passes, while "12" and "1..2" fail.
			if (string.IsNullOrEmpty(value) || value[0] == '.' || value[value.Length - 1] == '.') return false;
			bool dot = false;
			foreach (char c in value)
			{
				if (c == '.') { if (dot) return false; dot = true; continue; }
				if (c < '0' || c > '9') return false;
				dot = false;
			}
			return value.IndexOf('.') > 0;
		}

		/// <summary>A positive INTEGER's content: big-endian with a leading zero when the high bit is set.</summary>
		public static byte[] PadPositiveInteger(byte[] value)
		{
			if (value == null || value.Length == 0) return new byte[] { 0 };
			int start = 0;
			while (start < value.Length - 1 && value[start] == 0 && (value[start + 1] & 0x80) == 0) start++;
			if ((value[start] & 0x80) != 0)
			{
				byte[] padded = new byte[value.Length - start + 1];
				Array.Copy(value, start, padded, 1, value.Length - start);
				return padded;
			}
			return DerTlv.Slice(value, start, value.Length - start);
		}

		public static string DecodeDerString(DerValue value) { return ReadStringValue(value); }

		public static DateFormatter DecodeTime(int timeType, string value) { return CreateEncodedString(timeType, value); }

		public static string FormatCertificateTime(DateTime time, int[] tag) { return FormatAsn1Time(time, tag); }

		// ---------- names ----------

		/// <summary>A distinguished name from its text ("CN=a, O=b"; "," or ";" separated).</summary>
		public static X500DistinguishedName ParseDistinguishedName(string text)
		{
			text = (text ?? "").Trim();
			// Empty text gives an empty name: an empty SEQUENCE.
			if (text.Length == 0) return new X500DistinguishedName(new byte[] { 0x30, 0x00 });
			try
			{
				// Most-specific RDN first, separated by "," or ";" (the usual X500DistinguishedName text).
				return new X500DistinguishedName(text);
			}
			catch (CryptographicException)
			{
			}
			try
			{
				// The second try parses with the Reversed and UseSemicolons flags; only its
				// failure is reported.
				return new X500DistinguishedName(text, X500DistinguishedNameFlags.Reversed | X500DistinguishedNameFlags.UseSemicolons);
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(271, "Invalid distinguished name \"" + text + "\": " + ex.Message);
			}
		}

		public static string FormatDistinguishedName(X500DistinguishedName name)
		{
			return name == null ? "" : Base64Codec2.DecodeName(name.RawData, false, false);
		}

		public static string NameToString(string name) { return name ?? ""; }

		/// <summary>The name in X.500 order: reversed lists the most general RDN first.</summary>
		public static string NameToX500(string name, bool reversed)
		{
			if (string.IsNullOrEmpty(name)) return "";
			try
			{
				X500DistinguishedName dn = ParseDistinguishedName(name);
				// When reversed is set, the name is decoded with no flags; otherwise it is decoded
				// with the Reversed flag. Text that cannot be parsed is returned unchanged.
				return dn.Decode(reversed ? X500DistinguishedNameFlags.None : X500DistinguishedNameFlags.Reversed);
			}
			catch (EngineException)
			{
				return name;
			}
		}

		// ---------- algorithm names ----------

		/// <summary>Signature algorithm name of an OID ("sha256RSA" ...), the OID itself when unknown.</summary>
		public static string AlgorithmName(string oid)
		{
			if (string.IsNullOrEmpty(oid)) return "";
			try
			{
				string name = new Oid(oid).FriendlyName;
				return string.IsNullOrEmpty(name) ? oid : name;
			}
			catch (Exception)
			{
				return oid;
			}
		}

		public static string GetKeyTypeName(int keyType)
		{
			switch (keyType)
			{
				case 1: return "RSA";
				case 2: return "DSA";
				case 3: return "ECDSA";
				case 4: return "EdDSA";
				default: return "";
			}
		}

		private static KeyHandle KeyOf(PublicKeyInfoValue info)
		{
			return info == null || info.EncodedSpki == null || info.EncodedSpki.Length == 0 ? null : KeyCodec.FromSpki(info.EncodedSpki);
		}

		public static string KeyAlgorithmName(PublicKeyInfoValue info)
		{
			try
			{
				KeyHandle key = KeyOf(info);
				return key == null ? "" : new NativeCertificateKeyName(key).Name;
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>Hex of the algorithm parameters of a SubjectPublicKeyInfo ("" when absent).</summary>
		public static string KeyParameters(PublicKeyInfoValue info)
		{
			if (info == null || info.EncodedSpki == null || info.EncodedSpki.Length == 0) return "";
			try
			{
				AsnReader alg = new AsnReader(info.EncodedSpki, AsnEncodingRules.BER).ReadSequence().ReadSequence();
				alg.ReadObjectIdentifier();
				// This is the element after the algorithm OID, such as a curve OID for EC keys or
				// the NULL (05 00) of RSA keys.
				return alg.HasData ? BufferHelper.ToHexString(alg.ReadEncodedValue().ToArray()) : "";
			}
			catch (AsnContentException)
			{
				return "";
			}
		}

		public static int KeySize(PublicKeyInfoValue info)
		{
			try
			{
				KeyHandle key = KeyOf(info);
				return key == null ? 0 : KeyBits(key);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		private static int KeyBits(KeyHandle key)
		{
			switch (key.KeyType)
			{
				case 1: return CurveDomain.BitLength(key.RsaParameters.Modulus);
				case 2: return CurveDomain.BitLength(key.DsaParameters.P);
				case 3:
					{
						CurveNames.Info info = CurveNames.Get(key.EcParameters.CurveId);
						return info == null ? 0 : info.KeyBits;
					}
				case 4:
					{
						CurveNames.Info info = CurveNames.Get(key.EdwardsParameters.CurveId);
						return info == null ? 0 : info.KeyBits;
					}
				default: return 0;
			}
		}

		/// <summary>The engine's name of a key's algorithm (as NativeCertificate.GetPublicKeyAlgorithmName).</summary>
		private sealed class NativeCertificateKeyName
		{
			public readonly string Name;

			public NativeCertificateKeyName(KeyHandle key)
			{
				switch (key.KeyType)
				{
					case 1: Name = "RSA"; break;
					case 2: Name = "X957_DSA"; break;
					case 3: Name = "IdEcPublicKey"; break;
					case 4: Name = "EdDSA"; break;
					default: Name = ""; break;
				}
			}
		}

		// ---------- extensions ----------

		public static ObjectList ListExtensions(ExtensionList extensions)
		{
			ObjectList list = new ObjectList();
			if (extensions == null) return list;
			for (int i = 0; i < extensions.Count; i++)
			{
				Asn1Extension e = extensions[i];
				// Critical only when the BOOLEAN is present and its first content byte is nonzero;
				// an absent flag means false.
				bool critical = e.Critical.Present && e.Critical.Value != null && e.Critical.Value.Length > 0 && e.Critical.Value[0] != 0;
				list.Add(new CertificateExtension(e.ExtensionId.Oid, e.ExtensionValue.Value, critical));
			}
			return list;
		}

		/// <summary>Extensions (DER SEQUENCE OF Extension) as CertificateExtension items.</summary>
		public static ObjectList ParseExtensions(byte[] extensions)
		{
			if (extensions == null || extensions.Length == 0) return new ObjectList();
			ExtensionList list = new ExtensionList();
			list.Decode(extensions);
			return ListExtensions(list);
		}

		/// <summary>The Extensions of the extensionRequest attribute (PKCS#9 1.2.840.113549.1.9.14) of a request, or null.</summary>
		public static byte[] GetRequestExtensions(RequestAttributes attributes)
		{
			if (attributes == null || !attributes.Present) return null;
			foreach (object item in attributes.Items)
			{
				byte[] raw = item as byte[];
				if (raw == null && item is DerValue) raw = ((DerValue)item).GetEncoding();
				if (raw == null) continue;
				try
				{
					// Each attribute is a SEQUENCE of a type OID and a SET of values; only the
					// first value's encoding is returned. Items that are not bytes or DerValue, or
					// that are not valid DER, are skipped.
					AsnReader attribute = new AsnReader(raw, AsnEncodingRules.BER).ReadSequence();
					if (attribute.ReadObjectIdentifier() != "1.2.840.113549.1.9.14") continue;
					AsnReader values = attribute.ReadSetOf();
					return values.ReadEncodedValue().ToArray();
				}
				catch (AsnContentException)
				{
				}
			}
			return null;
		}

		// ---------- keys ----------

		public static PublicKeyInfoValue CreatePublicKeyInfo(KeyHandle key)
		{
			return new PublicKeyInfoValue(KeyCodec.ToSpki(key));
		}

		/// <summary>Fills key from a SubjectPublicKeyInfo.</summary>
		public static void LoadPublicKey(KeyHandle key, PublicKeyInfoValue info)
		{
			KeyHandle loaded = KeyOf(info);
			if (loaded == null) throw new EngineException(280, "The certificate has no public key.");
			key.CopyFrom(loaded);
		}

		/// <summary>Fills the key handle of a certificate entry from its SubjectPublicKeyInfo.</summary>
		public static void LoadCertificateKey(KeyHandle key, PublicKeyInfoValue info)
		{
			try
			{
				LoadPublicKey(key, info);
			}
			catch (Exception ex) when (ex is CryptographicException || ex is AsnContentException)
			{
				// An algorithm without a key model here (for example GOST) leaves the handle empty.
			}
			// The flag is set even when the catch left the handle empty.
			key.FromCertificate = true;
		}

		public static CertificateKeyInfo CreatePublicKey(PublicKeyInfoValue info)
		{
			return NativeCertificate.PublicKeyOf(KeyOf(info));
		}

		/// <summary>Fills key from a PEM key (or certificate) text.</summary>
		public static void LoadPemKey(KeyHandle key, string pem)
		{
			if (key == null || string.IsNullOrEmpty(pem)) return;
			KeyHandle loaded = KeyCodec.FromPem(pem, "");
			if (loaded != null) key.CopyFrom(loaded);
		}

		/// <summary>A key handle from a PKCS#8 PrivateKeyInfo.</summary>
		public static KeyHandle KeyFromPkcs8(byte[] pkcs8) { return KeyCodec.FromPkcs8(pkcs8); }

		/// <summary>PKCS#8 PrivateKeyInfo of a key handle.</summary>
		public static byte[] KeyToPkcs8(KeyHandle key) { return KeyCodec.ToPkcs8(key); }

		/// <summary>Fills key from PKCS#8 data; type is the expected key type (3 EC, 4 EdDSA/XDH).</summary>
		public static void ImportKey(KeyHandle key, int type, byte[] pkcs8)
		{
			KeyHandle loaded = KeyCodec.FromPkcs8(pkcs8);
			key.CopyFrom(loaded);
		}

		public static KeyFactory GetKeyFactory(string algorithm) { return KeyFactory.GetInstance(algorithm); }

		public static KeyPair CreateKeyPair(KeyHandle key, string subjectFilter)
		{
			if (key == null) return null;
			return new KeyPair(NativeCertificate.PublicKeyOf(key), NativeCertificate.PrivateKeyOf(key), key.KeyType, KeyBits(key));
		}

		public static KeyPair LoadKey(KeyHandle key, string subjectFilter) { return CreateKeyPair(key, subjectFilter); }

		/// <summary>Fills key from the key objects of a store's key pair (the private key when present).</summary>
		public static void LoadKey(KeyHandle key, KeyPair keyPair)
		{
			if (keyPair == null) return;
			KeyHandle loaded = null;
			if (keyPair.GetPrivateKey() != null)
			{
				byte[] pkcs8 = keyPair.GetPrivateKey().GetEncoded();
				if (pkcs8 != null && pkcs8.Length > 0) loaded = KeyCodec.FromPkcs8(pkcs8);
			}
			if (loaded == null && keyPair.GetPublicKey() != null)
			{
				byte[] spki = keyPair.GetPublicKey().GetEncoded();
				if (spki != null && spki.Length > 0) loaded = KeyCodec.FromSpki(spki);
			}
			if (loaded == null) throw new EngineException(280, "The key could not be decoded.");
			key.CopyFrom(loaded);
		}

		public static string ExportPublicKeyPem(KeyHandle key)
		{
			return KeyCodec.ToPem("PUBLIC KEY", KeyCodec.ToSpki(key));
		}

		public static PrivateKeyInfo EncodeRsaKey(RSAParameters parameters)
		{
			return new EncodedPrivateKeyInfo("RSA", RsaToAsnKeyInfo(parameters).GetEncoding());
		}

		public static PrivateKeyInfo EncodeDsaKey(DSAParameters parameters)
		{
			return new EncodedPrivateKeyInfo("DSA", DsaToAsnKeyInfo(parameters).GetEncoding());
		}

		public static PrivateKeyInfo EncodeEcKey(EcdsaKey key)
		{
			return new EncodedPrivateKeyInfo(key.CurveId >= 3 && key.CurveId <= 6 ? "EdDSA" : "EC", EcToAsnKeyInfo(key).GetEncoding());
		}

		public static RSAParameters GetRsaParameters(NativeCertificate certificate)
		{
			object parameters = GetRsaKeyParameters(certificate);
			if (parameters == null) throw new EngineException(280, "The certificate has no RSA key.");
			return (RSAParameters)parameters;
		}

		public static object GetEcKey(NativeCertificate certificate) { return GetEcKeyObject(certificate); }

		public static object GetEdKey(NativeCertificate certificate) { return GetEdKeyObject(certificate); }

		public static object ToEcKey(IKeyPairProvider privateKey, ISshSession publicKey) { return BuildEcParameters(privateKey, publicKey); }

		/// <summary>The EdDSA key objects as an EcdsaKey (curve id, private bytes, public bytes).</summary>
		public static object ToEdKey(EdwardsPrivateKey privateKey, EdwardsPublicKey publicKey)
		{
			if (privateKey == null && publicKey == null) return null;
			EcdsaKey key = new EcdsaKey();
			int curve = -1;
			if (privateKey != null)
			{
				// The curve comes from the private key when there is one. A public key given alone
				// supplies both curve and bytes, and a missing public key is computed.
				curve = privateKey.GetCurve().GetCurveId();
				key.PrivateKey = privateKey.GetPrivateBytes();
			}
			if (publicKey != null)
			{
				if (curve == -1) curve = publicKey.GetCurve().GetCurveId();
				key.PublicKey = publicKey.GetKeyBytes();
			}
			if (curve == -1) throw new EngineException(280, "Error decoding key: Unsupported EdDSA algorithm.");
			key.CurveId = curve;
			if (key.PublicKey == null) key.ComputePublicKey();
			return key;
		}

		/// <summary>A new key: "RSA", "DSA", "ECDSA_P256"/"ECDSA_P384"/"ECDSA_P521", "Ed25519" or "Ed448".</summary>
		public static KeyHandle GenerateKey(string keyAlgorithm, int keySize)
		{
			// Names are compared upper-case with '-' and '_' removed, so "ecdsa_p384" becomes
			// "ECDSAP384" and selects curve 1. A null or unmatched name gives RSA. A keySize of 0
			// or less means 2048 for RSA and DSA.
			string name = (keyAlgorithm ?? "RSA").ToUpperInvariant().Replace("-", "").Replace("_", "");
			if (name.StartsWith("ED25519", StringComparison.Ordinal) || name == "EDDSA")
			{
				return new KeyHandle { KeyType = 4, EdwardsParameters = EcdsaKey.Generate(3) };
			}
			if (name.StartsWith("ED448", StringComparison.Ordinal))
			{
				return new KeyHandle { KeyType = 4, EdwardsParameters = EcdsaKey.Generate(4) };
			}
			if (name.StartsWith("EC", StringComparison.Ordinal))
			{
				// "384" and "521" are tested before "256K1". Any other EC name gives curve 0.
				int curve = name.Contains("384") ? 1 : name.Contains("521") ? 2 : name.Contains("256K1") ? 7 : 0;
				return new KeyHandle { KeyType = 3, EcParameters = EcdsaKey.Generate(curve) };
			}
			if (name.StartsWith("DSA", StringComparison.Ordinal) || name == "X957DSA")
			{
				using (DSA dsa = DSA.Create(keySize <= 0 ? 2048 : keySize))
				{
					return NativeCertificate.KeyFromAlgorithm(dsa, true);
				}
			}
			using (RSA rsa = RSA.Create(keySize <= 0 ? 2048 : keySize))
			{
				return NativeCertificate.KeyFromAlgorithm(rsa, true);
			}
		}

		// ---------- certificate lists and chains ----------

		public static NativeCertificate[] ToCertificateArray(ObjectList list)
		{
			List<NativeCertificate> result = new List<NativeCertificate>();
			if (list != null)
			{
				foreach (object item in list)
				{
					// Items of any other type are skipped without error.
					if (item is NativeCertificate) result.Add((NativeCertificate)item);
					else if (item is CertificateParser) result.Add(new NativeCertificate(((CertificateParser)item).GetEncoded()));
					else if (item is CertificateEntry2) result.Add(new NativeCertificate(((CertificateEntry2)item).GetEncoded()));
					else if (item is byte[]) result.Add(new NativeCertificate((byte[])item));
				}
			}
			return result.ToArray();
		}

		private static X509Certificate2 X509Of(object item)
		{
			try
			{
				if (item is CertificateEntry) return X509CertificateLoader.LoadCertificate(((CertificateEntry)item).Certificate.GetEncoded());
				if (item is FileTransfer.CertificateRecord) return X509CertificateLoader.LoadCertificate(((FileTransfer.CertificateRecord)item).Certificate.GetEncoded());
				if (item is CertificateParser) return X509CertificateLoader.LoadCertificate(((CertificateParser)item).GetEncoded());
				if (item is CertificateEntry2) return X509CertificateLoader.LoadCertificate(((CertificateEntry2)item).GetEncoded());
				if (item is NativeCertificate) return ((NativeCertificate)item).GetX509();
			}
			catch (CryptographicException)
			{
			}
			return null;
		}

		/// <summary>
		/// Orders a certificate list so that every issuer comes before the certificates it
		/// issued (roots first, end-entity certificates last). Items are CertificateEntry,
		/// CertificateParser, CertificateEntry2, NativeCertificate or the async half's
		/// CertificateRecord.
		/// </summary>
		public static void SortCertificates(ObjectList certificates)
		{
			// Repeatedly picks the earliest pending item with no issuer still pending (matched by
			// Subject and Issuer text), so issuers are placed before what they issued. Self-signed
			// items, and items X509Of cannot read, are always pickable. When every item still has
			// a pending issuer (a cycle), pick stays 0 and the first item is taken, so the loop
			// always ends. Each pass reloads certificates, so the cost grows with the cube of the
			// count.
			if (certificates == null || certificates.Count < 2) return;
			List<object> pending = new List<object>();
			foreach (object item in certificates) pending.Add(item);
			List<object> sorted = new List<object>();
			while (pending.Count > 0)
			{
				int pick = 0;
				for (int i = 0; i < pending.Count; i++)
				{
					X509Certificate2 candidate = X509Of(pending[i]);
					bool issuerPending = false;
					if (candidate != null && candidate.Subject != candidate.Issuer)
					{
						for (int j = 0; j < pending.Count; j++)
						{
							if (j == i) continue;
							X509Certificate2 other = X509Of(pending[j]);
							if (other != null && other.Subject == candidate.Issuer) { issuerPending = true; break; }
						}
					}
					if (!issuerPending) { pick = i; break; }
				}
				sorted.Add(pending[pick]);
				pending.RemoveAt(pick);
			}
			certificates.Clear();
			foreach (object item in sorted) certificates.Add(item);
		}

		public static bool CompleteChain(List<NativeCertificate> chain, List<NativeCertificate> candidates)
		{
			if (candidates == null || chain.Count == 0) return false;
			return TryCompleteChain(chain, candidates);
		}

		public static List<NativeCertificate> GetTrustedRootCaList(bool includeMachineStore)
		{
			return new List<NativeCertificate>(GetWindowsTrustedRootCas(includeMachineStore));
		}

		/// <summary>Certificates of a named system store (current user, and the local machine when asked).</summary>
		public static List<NativeCertificate> GetSystemStoreCertificates(string storeName, bool includeMachineStore)
		{
			List<NativeCertificate> list = new List<NativeCertificate>();
			if (string.IsNullOrEmpty(storeName)) return list;
			list.AddRange(LoadCertificatesFromStore(storeName, StoreLocation.CurrentUser));
			if (includeMachineStore) list.AddRange(LoadCertificatesFromStore(storeName, StoreLocation.LocalMachine));
			return list;
		}

		/// <summary>
		/// Platform chain check of a certificate (X509Chain): flags get the engine's chain error
		/// bits (32 untrusted root, 1 validity, 16 usage, 65536 incomplete), status the platform
		/// status bits.
		/// </summary>
		public static void CheckPlatformChain(byte[] certificate, ref int flags, ref int status)
		{
			try
			{
				using (X509Certificate2 x509 = X509CertificateLoader.LoadCertificate(certificate))
				using (X509Chain chain = new X509Chain())
				{
					chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
					bool ok = chain.Build(x509);
					int result = 0;
					int platform = 0;
					foreach (X509ChainStatus s in chain.ChainStatus)
					{
						platform |= (int)s.Status;
						// Maps platform status to engine bits. An untrusted or distrusted root and
						// an invalid signature both give 32, time problems give 1, usage gives 16,
						// and a partial chain gives 65536. Revocation is not checked at all.
						if ((s.Status & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.ExplicitDistrust)) != 0) result |= 32;
						if ((s.Status & (X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested)) != 0) result |= 1;
						if ((s.Status & X509ChainStatusFlags.NotValidForUsage) != 0) result |= 16;
						if ((s.Status & X509ChainStatusFlags.PartialChain) != 0) result |= 65536;
						if ((s.Status & X509ChainStatusFlags.NotSignatureValid) != 0) result |= 32;
					}
					// A failed Build with no mapped status is still reported as 32, so failure is
					// never reported as 0.
					if (!ok && result == 0) result = 32;
					flags = result;
					status = platform;
				}
			}
			catch (CryptographicException)
			{
				// A certificate that cannot be loaded gives flags 1048576 and status -1.
				flags = 1048576;
				status = -1;
			}
		}

		/// <summary>True when candidate is the same certificate as certificate.</summary>
		public static bool IsSameCertificate(NativeCertificate certificate, NativeCertificate candidate)
		{
			if (certificate == null || candidate == null) return false;
			return ByteQueue2.BytesEqual(certificate.GetEncoded(), candidate.GetEncoded());
		}

		/// <summary>Validates the chain of a certificate; chainInfo gets the status text and errors the error text.</summary>
		public static uint ValidateChain(NativeCertificate certificate, string rootFile, string intermediateFile, string excludedSubjects, int options, string[] chainInfo, string[] errors)
		{
			CertificateChainValidator validator = new CertificateChainValidator();
			validator.SetRootFile(rootFile ?? "");
			validator.SetIntermediateFile(intermediateFile ?? "");
			validator.SetExcludedSubjects(excludedSubjects ?? "");
			validator.SetValidationOptions(options);
			// A null first entry is set to "" before validation. A null array is replaced by a
			// throwaway one-element array. The validator takes errors before chainInfo.
			if (chainInfo != null && chainInfo.Length > 0 && chainInfo[0] == null) chainInfo[0] = "";
			if (errors != null && errors.Length > 0 && errors[0] == null) errors[0] = "";
			return validator.ValidateChain(certificate, errors ?? new string[1], chainInfo ?? new string[1]);
		}

		// ---------- bundles ----------

		public static void LoadBundle(CertificateBundle bundle, byte[] data, string password)
		{
			bundle.LoadFromBytes(data, false, password);
		}

		/// <summary>True for the store types whose data is a file name the bundle reads itself.</summary>
		public static bool MapStoreType(int type)
		{
			return type == 2 || type == 4 || type == 11;
		}

		private static string DerOid(AsnReader reader)
		{
			return reader.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier) ? reader.ReadObjectIdentifier() : null;
		}

		/// <summary>Kind of a DER blob: "pfx", "p7", "cert", "pkcs8", "epkcs8", "bcfks" or "".</summary>
		private static string DerKind(byte[] data)
		{
			// Tells the forms apart by their top-level structure. PKCS#7 starts with the
			// signed-data content-type OID. PFX has version 3 and then a ContentInfo of type data.
			// PKCS#8 has a version, an AlgorithmIdentifier and an OCTET STRING.
			// EncryptedPrivateKeyInfo has a SEQUENCE and then an OCTET STRING. A certificate has
			// two SEQUENCEs and then a BIT STRING. Any other SEQUENCE, SEQUENCE pair is taken as
			// BCFKS.
			try
			{
				AsnReader seq = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
				Asn1Tag first = seq.PeekTag();
				if (first.HasSameClassAndValue(Asn1Tag.ObjectIdentifier))
				{
					string oid = seq.ReadObjectIdentifier();
					return oid == "1.2.840.113549.1.7.2" ? "p7" : "";
				}
				if (first.HasSameClassAndValue(Asn1Tag.Integer))
				{
					int version = (int)seq.ReadInteger();
					Asn1Tag second = seq.PeekTag();
					// Version 3 with a content that is not of type data gives "" and never falls
					// through to the PKCS#8 test.
					if (version == 3 && second.HasSameClassAndValue(Asn1Tag.Sequence))
					{
						AsnReader content = seq.ReadSequence();
						return DerOid(content) == "1.2.840.113549.1.7.1" ? "pfx" : "";
					}
					if (second.HasSameClassAndValue(Asn1Tag.Sequence))
					{
						seq.ReadSequence();
						return seq.HasData && seq.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveOctetString) ? "pkcs8" : "";
					}
					return "";
				}
				if (first.HasSameClassAndValue(Asn1Tag.Sequence))
				{
					AsnReader inner = seq.ReadSequence();
					if (!seq.HasData) return "";
					Asn1Tag next = seq.PeekTag();
					if (next.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString)) return "epkcs8";
					if (next.HasSameClassAndValue(Asn1Tag.Sequence))
					{
						seq.ReadSequence();
						if (seq.HasData && seq.PeekTag().HasSameClassAndValue(Asn1Tag.PrimitiveBitString)) return "cert";
						return "bcfks";
					}
				}
			}
			catch (AsnContentException)
			{
			}
			return "";
		}

		private static void AddPemText(CertificateBundle bundle, string text, string password)
		{
			List<KeyValuePair<string, byte[]>> blocks = KeyCodec.PemBlocks(text);
			bool keysAdded = false;
			foreach (KeyValuePair<string, byte[]> block in blocks)
			{
				switch (block.Key)
				{
					case "CERTIFICATE":
					case "X509 CERTIFICATE":
					case "TRUSTED CERTIFICATE":
						{
							StoreEntry entry = new StoreEntry();
							entry.Certificate = new CertificateEntry2(block.Value);
							bundle.AddEntry(entry);
							break;
						}
					case "PKCS7":
						{
							StoreEntry entry = new StoreEntry();
							entry.Bundle = new Pkcs7Store2();
							entry.Bundle.Load(block.Value);
							bundle.AddEntry(entry);
							break;
						}
					case "SECURITY KEY":
						{
							StoreEntry entry = new StoreEntry();
							entry.SingleEntry = new Pkcs11Store();
							entry.SingleEntry.Load(text, password);
							bundle.AddEntry(entry);
							break;
						}
					case "CERTIFICATE REQUEST":
					case "NEW CERTIFICATE REQUEST":
						break;
					default:
						// Every other label ending in "KEY" is handed to FromPem with the whole
						// text, because FromPem picks its own block. So at most one key is added
						// per text, however many key blocks there are. "SECURITY KEY" never gets
						// here, because its own case comes first.
						if (block.Key.EndsWith("KEY", StringComparison.Ordinal) && !keysAdded)
						{
							bundle.AddKey(KeyCodec.FromPem(text, password));
							keysAdded = true;
						}
						break;
				}
			}
			if (blocks.Count == 0 && text.Contains("-----BEGIN"))
			{
				// Forms the simple block reader does not handle (legacy encrypted keys ...).
				bundle.AddKey(KeyCodec.FromPem(text, password));
			}
			// Pairing runs once, after all certificates and the key are in, so the order of the
			// blocks in the text does not matter.
			bundle.PairKeysWithCertificates();
		}

		/// <summary>
		/// Loads certificate/key data into a bundle: a file (isFile) or the data itself, as PEM
		/// text, XML key values, SSH public key text, or DER (certificate, PKCS#12, PKCS#7, PKCS#8,
		/// BCFKS, SSH key blob). isPem and status (may be null) report the form and the result
		/// (0 = loaded).
		/// </summary>
		public static void LoadStoreData(CertificateBundle bundle, byte[] data, bool isFile, string password, DnReader storeInfo, bool[] isPem, int[] status)
		{
			// Status stays -1 whenever an exception leaves this method; it is set to 0 only on the
			// return paths.
			if (status != null) status[0] = -1;
			if (isPem != null) isPem[0] = false;
			password = password ?? "";
			if (isFile)
			{
				// With isFile set, data holds the UTF-8 file name rather than the content.
				string path = Encoding.UTF8.GetString(data ?? new byte[0]);
				if (storeInfo != null) storeInfo.SetText(path);
				data = ReadAllBytes(path);
			}
			if (data == null || data.Length == 0) throw new EngineException(271, "The certificate data is empty.");

			// Text forms are tried in this order: PEM anywhere in the text, XML, SSH public key
			// line, then bare base-64. Text that is none of these stays as it is and reaches the
			// DER kinds, where it normally ends in NotPfxMessage.
			if (LooksLikeText(data))
			{
				string text = Encoding.UTF8.GetString(data);
				string trimmed = text.TrimStart();
				if (text.Contains("-----BEGIN"))
				{
					if (isPem != null) isPem[0] = true;
					AddPemText(bundle, text, password);
					if (status != null) status[0] = 0;
					return;
				}
				if (trimmed.StartsWith("<", StringComparison.Ordinal))
				{
					ObjectList certificates = new ObjectList();
					ObjectList keys = new ObjectList();
					ParseXmlKeyValue(text, certificates, keys);
					foreach (object c in certificates)
					{
						StoreEntry entry = new StoreEntry();
						entry.Certificate = (CertificateEntry2)c;
						bundle.AddEntry(entry);
					}
					foreach (object k in keys) bundle.AddKey((KeyHandle)k);
					bundle.PairKeysWithCertificates();
					if (status != null) status[0] = 0;
					return;
				}
				if (trimmed.StartsWith("ssh-", StringComparison.Ordinal) || trimmed.StartsWith("ecdsa-", StringComparison.Ordinal))
				{
					KeyHandle key = SshKeyBlob.Parse(ToKeyBlob(data));
					key.PublicKeyBytes = ToKeyBlob(data);
					bundle.AddKey(key);
					if (status != null) status[0] = 0;
					return;
				}
				byte[] decoded = TryBase64(text);
				if (decoded != null && decoded.Length > 0)
				{
					data = decoded;
				}
			}

			string kind = DerKind(data);
			StoreEntry result = new StoreEntry();
			switch (kind)
			{
				case "cert":
					result.Certificate = new CertificateEntry2(data);
					break;
				case "pfx":
					result.Archive = new Pkcs12Archive();
					try
					{
						result.Archive.Load(data, password);
					}
					catch (EngineException ex)
					{
						// Codes 222 and 280 from the archive both surface as the password message;
						// any other error is rethrown unchanged.
						if (ex.GetCode() == 222 || ex.GetCode() == 280) throw new EngineException(280, InvalidPasswordMessage);
						throw;
					}
					break;
				case "p7":
					result.Bundle = new Pkcs7Store2();
					result.Bundle.Load(data);
					break;
				case "pkcs8":
					result.Key = KeyCodec.FromPkcs8(data);
					break;
				case "epkcs8":
					// The encrypted DER is wrapped in PEM only so that it goes through the same
					// FromPem and DecryptPkcs8 path as PEM input.
					result.Key = KeyCodec.FromPem(KeyCodec.ToPem("ENCRYPTED PRIVATE KEY", data), password);
					break;
				case "bcfks":
					result.CertSet = new BcfksKeyStore();
					result.CertSet.Load(data, password);
					break;
				default:
					// Unrecognised DER is tried as an SSH key blob. Only a CryptographicException
					// becomes the not-PFX error.
					try
					{
						result.Key = SshKeyBlob.Parse(data);
						result.Key.PublicKeyBytes = data;
					}
					catch (CryptographicException)
					{
						throw new EngineException(271, NotPfxMessage);
					}
					break;
			}
			bundle.AddEntry(result);
			if (status != null) status[0] = 0;
		}
	}

	/// <summary>A PKCS#8 private key kept as its encoding.</summary>
	internal class EncodedPrivateKeyInfo : PrivateKeyInfo, IPayloadSource
	{
		private readonly string algorithm;
		private readonly byte[] encoding;

		public EncodedPrivateKeyInfo(string algorithmName, byte[] encoded)
		{
			algorithm = algorithmName;
			encoding = encoded ?? new byte[0];
		}

		public string GetAlgorithm() { return algorithm; }
		public string GetAlgorithmParameterName() { return ""; }
		public byte[] GetPayload() { return encoding; }
	}

	internal partial class CertificateBundle
	{
		private string lastError = "";

		public KeyHandle GetKey() { return GetSelectedKey(); }

		/// <summary>Loads data (a file name when isFile is set); the error text is kept for GetLastError.</summary>
		public void Load(byte[] data, bool isFile, string password)
		{
			lastError = "";
			try
			{
				LoadFromBytes(data, isFile, password);
			}
			catch (Exception ex)
			{
				lastError = ex.Message;
				throw;
			}
			// An empty result is not an error: the call returns normally, but GetLastError reports
			// it.
			if (entries.Count == 0) lastError = "No certificate or key found in the data.";
		}

		public string GetLastError() { return lastError; }

		public ScpIO.ObjectList GetEntries() { return GetAllCertificates(); }

		public void SelectAlias(string alias) { SelectBySubject(alias); }

		/// <summary>True when the selected entry is a key without a certificate (it is then offered as a certificate).</summary>
		public bool ImportKeyAsCertificate() { return IsKeySelected(); }
	}

	internal partial class CertificateEntry2
	{
	}

	internal partial class CertificateRevocationList
	{
		public void Load(byte[] data) { Parse(PkcsCertificates.ToDer(data)); }

	}

	internal partial class CertificateStore
	{
		/// <summary>Open-existing flag of the system store open call.</summary>
		private const int OpenExistingFlag = 0x4000;

		private EngineException pendingEventError;

		/// <summary>Records (or, with null, clears) an error raised by an event handler during an enumeration.</summary>
		private void SetPendingEventError(EngineException error) { pendingEventError = error; }

		/// <summary>Throws the error recorded by SetPendingEventError, if any.</summary>
		private void ThrowPendingEventError()
		{
			EngineException error = pendingEventError;
			// Cleared before throwing, so a recorded error is thrown only once.
			pendingEventError = null;
			if (error != null) throw error;
		}

		/// <summary>Public key of a certificate handle.</summary>
		private CertificateKeyInfo GetPublicKeyOf(IntPtr handle)
		{
			if (handle == IntPtr.Zero) return null;
			return new NativeCertificate(nsoftware.Sys.Internal.Public.CertLib.GetDEREncoded(handle)).GetPublicKey();
		}

		/// <summary>The certificate of the store that matches name: DER, or PKCS#12 with its key when includePrivateKey is set.</summary>
		private byte[] ExportStoreCertificate(string name, bool includePrivateKey)
		{
			IntPtr handle = nsoftware.Sys.Internal.Public.CertLib.FindCert(StoreHandle, name, null, false);
			if (handle == IntPtr.Zero) throw new EngineException(272, "No matching certificate found in the certificate store.");
			X509Certificate2 x509 = nsoftware.Sys.Internal.Public.CertLib.Cert(handle).Certificate;
			// PKCS#12 only when the store copy has its private key; otherwise DER is returned even
			// if the key was asked for. A null Password is used as "".
			if (includePrivateKey && x509.HasPrivateKey) return x509.Export(X509ContentType.Pkcs12, Password ?? "");
			return x509.RawData;
		}

		/// <summary>The handle of the store certificate whose subject matches, IntPtr.Zero when none.</summary>
		private IntPtr FindCertificateHandle(string subject)
		{
			if (StoreHandle == IntPtr.Zero) return IntPtr.Zero;
			return nsoftware.Sys.Internal.Public.CertLib.FindCert(StoreHandle, subject, null, false);
		}

		/// <summary>Store certificate handles belong to the store, so there is nothing to release.</summary>
		public override void ReleaseNative(IntPtr handle)
		{
		}

		/// <summary>
		/// Creates a certificate with a new key and adds it to the store: self-signed, or issued
		/// by issuerCertificate (which must carry its private key).
		/// </summary>
		private void CreateStoreCertificate(string subject, int serialNumber, int startDays, int validityDays, string algorithm, int keySize, bool selfSigned, string option)
		{
			KeyHandle key = PkcsCertificates.GenerateKey(string.IsNullOrEmpty(algorithm) ? "RSA" : algorithm, keySize);
			NativeCertificate issuer = selfSigned ? null : issuerCertificate;
			// A validity of 0 days or less means 365; the hash follows the engine's SHA-1 setting.
			CertificateWrapper wrapper = PkcsCertificates.CreateCertificate(key, subject, serialNumber, startDays, validityDays <= 0 ? 365 : validityDays, issuer, null, CryptoEngine.UseSha1Signatures() ? "SHA1" : "SHA256");
			// The certificate and key are packed into a PKCS#12 with an empty password so that
			// LoadPkcs12 gives a certificate with its key attached.
			byte[] pfx = PkcsCertificates.CreatePkcs12(wrapper, "", key, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
			// The key is made exportable and persisted, so it stays usable after this object is
			// gone and can be exported later.
			X509Certificate2 withKey = X509CertificateLoader.LoadPkcs12(pfx, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
			IntPtr handle = nsoftware.Sys.Internal.Public.CertLib.NewCert(withKey, null);
			nsoftware.Sys.Internal.Public.CertLib.AddCertificateToStore(StoreHandle, handle, 3);
			certHandle = handle;
		}
	}
}
