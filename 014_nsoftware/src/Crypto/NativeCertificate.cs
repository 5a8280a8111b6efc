using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Globalization;

namespace AeadCiphers
{
	/// <summary>Basic-constraints result of a certificate (IsCertificateAuthority: the subject is a CA).</summary>
	internal partial class BasicConstraintsInfo
	{
		public bool IsCertificateAuthority;
		/// <summary>
		/// -1 means no path-length constraint.
		/// </summary>
		public int PathLength = -1;
	}

	/// <summary>
	/// A certificate or a bare key, as the engine passes them around: an X.509 certificate
	/// (X509Certificate2) with its key, or a key alone (for example an SSH host key blob). The
	/// store settings (type, data, password, subject) say where it was loaded from. Key types
	/// are 1 RSA, 2 DSA, 3 ECDSA and 4 EdDSA.
	/// </summary>
	internal partial class NativeCertificate
	{
		private X509Certificate2 x509;
		private KeyHandle key;
		private byte[] sshBlob;
		/// <summary>
		/// An empty array rather than null, so GetChain never returns null.
		/// </summary>
		private NativeCertificate[] chain = new NativeCertificate[0];
		private ISshEngine store;

		private int storeType;
		private byte[] storeData = new byte[0];
		private string storePassword = "";
		private string storeSubject = "";

		public NativeCertificate()
		{
		}

		/// <summary>DER or PEM certificate, SSH public key blob, or PEM/OpenSSH public key text.</summary>
		public NativeCertificate(byte[] data)
		{
			LoadEncoded(data);
		}

		public NativeCertificate(string text)
		{
			LoadEncoded(Encoding.UTF8.GetBytes(text ?? ""));
		}

		public NativeCertificate(int type, byte[] data, string password, string subject)
		{
			storeType = type;
			// Nulls are normalized so later Length and comparison calls never see null.
			storeData = data ?? new byte[0];
			storePassword = password ?? "";
			storeSubject = subject ?? "";
			LoadFromStore();
		}

		public NativeCertificate(X509Certificate2 certificate)
		{
			SetX509(certificate);
		}

		/// <summary>A certificate from a store given as text (store type, store name or file or data, password, subject).</summary>
		public NativeCertificate(int type, string store, string password, string subject)
			: this(type, Encoding.UTF8.GetBytes(store ?? ""), password, subject)
		{
		}

		// ---------- loading ----------

		private void SetX509(X509Certificate2 certificate)
		{
			x509 = certificate;
			key = KeyFromCertificate(certificate);
		}

		private void LoadEncoded(byte[] data)
		{
			// Empty input leaves an empty object, with no exception.
			if (data == null || data.Length == 0) return;
			// 0x30 is the DER SEQUENCE tag. An SSH blob opens with a big-endian length whose first
			// byte is 0 for any name shorter than 16 MiB, so the two do not collide. If DER
			// loading fails, the data is still tried as text and then as an SSH blob.
			if (data[0] == 0x30)
			{
				try
				{
					SetX509(X509CertificateLoader.LoadCertificate(data));
					return;
				}
				catch (CryptographicException)
				{
				}
			}
			string text = TryText(data);
			if (text != null && text.Contains("-----BEGIN"))
			{
				// A certificate block takes precedence over any key blocks in the same PEM.
				if (text.Contains("CERTIFICATE-----"))
				{
					SetX509(X509Certificate2.CreateFromPem(text));
					return;
				}
				LoadPemKey(text);
				return;
			}
			if (text != null && (text.StartsWith("ssh-", StringComparison.Ordinal) || text.StartsWith("ecdsa-", StringComparison.Ordinal)))
			{
				string[] parts = text.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				// OpenSSH public key line: "type base64 [comment]". With fewer than two fields
				// nothing is loaded and the object stays empty.
				if (parts.Length >= 2) LoadSshBlob(Convert.FromBase64String(parts[1]));
				return;
			}
			LoadSshBlob(data);
		}

		private static string TryText(byte[] data)
		{
			foreach (byte b in data)
			{
				// Rejects NUL, control bytes 1 to 8, and 14 to 31 except ESC (27). Tab, LF, VT, FF
				// and CR pass. A binary SSH blob starts with 0x00, so it never counts as text.
				if (b == 0 || (b < 9) || (b > 13 && b < 32 && b != 27)) return null;
			}
			return Encoding.UTF8.GetString(data);
		}

		private void LoadSshBlob(byte[] blob)
		{
			string type;
			try
			{
				type = new SshKeyBlob.Reader(blob).String();
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(280, "The certificate could not be decoded: " + ex.Message);
			}
			if (type.StartsWith("x509v3-", StringComparison.Ordinal))
			{
				// RFC 6187: algorithm name, certificate count, certificates (DER), OCSP count.
				SshKeyBlob.Reader r = new SshKeyBlob.Reader(blob);
				r.String();
				byte[] countBytes = new byte[4];
				// The count sits after the 4-byte name length and the name itself. For
				// "x509v3-ssh-rsa" (14 bytes) it is bytes 18 to 21, and the first certificate
				// string starts at byte 22, which is where the slice at 8 + type.Length begins.
				Array.Copy(blob, 4 + type.Length, countBytes, 0, 4);
				int count = (countBytes[0] << 24) | (countBytes[1] << 16) | (countBytes[2] << 8) | countBytes[3];
				SshKeyBlob.Reader certs = new SshKeyBlob.Reader(DerTlv.Slice(blob, 8 + type.Length, blob.Length - 8 - type.Length));
				List<NativeCertificate> list = new List<NativeCertificate>();
				for (int i = 0; i < count; i++)
				{
					byte[] der = certs.Bytes();
					// The first certificate is the leaf and becomes this object. The others go
					// into the chain in blob order, and anything after the counted certificates is
					// not read.
					if (i == 0) SetX509(X509CertificateLoader.LoadCertificate(der));
					else list.Add(new NativeCertificate(der));
				}
				chain = list.ToArray();
				return;
			}
			key = SshKeyBlob.Parse(blob);
			// The original blob is kept so GetEncoded returns the received bytes, not a
			// re-encoding.
			sshBlob = blob;
		}

		private void LoadPemKey(string text)
		{
			AsymmetricAlgorithm algorithm = null;
			// Tries RSA, then ECDSA, then DSA. The first import that succeeds wins, and each
			// failed candidate is disposed. A non-empty password selects the encrypted-PEM import.
			foreach (Func<AsymmetricAlgorithm> create in new Func<AsymmetricAlgorithm>[] { () => RSA.Create(), () => ECDsa.Create(), () => DSA.Create() })
			{
				AsymmetricAlgorithm candidate = create();
				try
				{
					if (string.IsNullOrEmpty(storePassword)) candidate.ImportFromPem(text);
					else candidate.ImportFromEncryptedPem(text, storePassword);
					algorithm = candidate;
					break;
				}
				catch (Exception)
				{
					candidate.Dispose();
				}
			}
			if (algorithm == null)
			{
				// OpenSSH or EdDSA keys: let BouncyCastle read the PEM.
				key = PemKeyReader.Read(text, storePassword);
				return;
			}
			// The private part is exported unless the label contains "PUBLIC KEY", which also
			// matches "RSA PUBLIC KEY".
			key = KeyFromAlgorithm(algorithm, !text.Contains("PUBLIC KEY"));
		}

		private void LoadFromStore()
		{
			byte[] data = storeData;
			switch (storeType)
			{
				case 10:
					LoadSshBlob(data);
					return;
				case 13:
				case 8:
				case 6:
				case 2:
				case 11:
				case 16:
					data = System.IO.File.ReadAllBytes(Encoding.UTF8.GetString(data));
					break;
			}
			switch (storeType)
			{
				case 0:
				case 1:
					LoadSystemStore(storeType == 0 ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
					return;
				case 2:
				case 3:
					{
						// Exportable is needed so KeyFromCertificate can export the private
						// parameters.
						X509Certificate2Collection all = X509CertificateLoader.LoadPkcs12Collection(data, storePassword, X509KeyStorageFlags.Exportable);
						SelectFrom(all);
						return;
					}
				case 11:
				case 12:
					{
						SignedCms cms = new SignedCms();
						cms.Decode(PemOrDer(data, "PKCS7"));
						SelectFrom(cms.Certificates);
						return;
					}
				case 16:
				case 17:
					{
						RSA rsa = RSA.Create();
						rsa.FromXmlString(Encoding.UTF8.GetString(data));
						// Only private RSA XML carries a <D> element. Without it, only the public
						// part is exported.
						key = KeyFromAlgorithm(rsa, Encoding.UTF8.GetString(data).Contains("<D>"));
						return;
					}
				default:
					LoadEncoded(data);
					return;
			}
		}

		private static byte[] PemOrDer(byte[] data, string label)
		{
			string text = TryText(data);
			if (text == null || !text.Contains("-----BEGIN")) return data;
			// The body starts after the dashes that close the BEGIN line. In "-----BEGIN
			// PKCS7-----", the search for "-----" begins past "-----BEGIN" (10 chars), and +5
			// skips those dashes.
			int start = text.IndexOf("-----", text.IndexOf("-----BEGIN", StringComparison.Ordinal) + 10, StringComparison.Ordinal) + 5;
			int end = text.IndexOf("-----END", StringComparison.Ordinal);
			return Convert.FromBase64String(text.Substring(start, end - start).Replace("\r", "").Replace("\n", ""));
		}

		private void LoadSystemStore(StoreLocation location)
		{
			// With no store data, the personal "MY" store is opened.
			using (X509Store s = new X509Store(storeData.Length == 0 ? "MY" : Encoding.UTF8.GetString(storeData), location))
			{
				// OpenExistingOnly makes a missing store name throw instead of creating an empty
				// store.
				s.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
				SelectFrom(s.Certificates);
			}
		}

		/// <summary>Picks the certificate named by the subject ("*" or "" for the first, else a match on the subject or thumbprint).</summary>
		private void SelectFrom(X509Certificate2Collection all)
		{
			X509Certificate2 selected = null;
			foreach (X509Certificate2 c in all)
			{
				// The subject is a case-insensitive substring of Subject, or an exact thumbprint
				// match. Empty or "*" matches every certificate.
				if (storeSubject.Length == 0 || storeSubject == "*" || c.Subject.IndexOf(storeSubject, StringComparison.OrdinalIgnoreCase) >= 0
					|| string.Equals(c.Thumbprint, storeSubject, StringComparison.OrdinalIgnoreCase))
				{
					// The first match is kept unless a later match has a private key and the kept
					// one does not, so a certificate with a key beats an earlier public-only one.
					if (selected == null || (!selected.HasPrivateKey && c.HasPrivateKey)) selected = c;
				}
			}
			if (selected == null)
			{
				// Also thrown for an empty collection.
				throw new EngineException(272, "No matching certificate found in the certificate store.");
			}
			SetX509(selected);
			List<NativeCertificate> rest = new List<NativeCertificate>();
			foreach (X509Certificate2 c in all)
			{
				// Every other certificate in the collection becomes the chain, not only issuers.
				// ReferenceEquals works because selected is one of the instances this collection
				// enumerates.
				if (!ReferenceEquals(c, selected)) rest.Add(new NativeCertificate(c));
			}
			chain = rest.ToArray();
		}

		internal static KeyHandle KeyFromCertificate(X509Certificate2 certificate)
		{
			AsymmetricAlgorithm algorithm;
			bool hasPrivate = false;
			algorithm = certificate.HasPrivateKey ? (AsymmetricAlgorithm)certificate.GetRSAPrivateKey() ?? (AsymmetricAlgorithm)certificate.GetECDsaPrivateKey() ?? certificate.GetDSAPrivateKey() : null;
			if (algorithm != null)
			{
				hasPrivate = true;
			}
			else
			{
				algorithm = (AsymmetricAlgorithm)certificate.GetRSAPublicKey() ?? (AsymmetricAlgorithm)certificate.GetECDsaPublicKey() ?? certificate.GetDSAPublicKey();
			}
			if (algorithm == null)
			{
				string oid = certificate.PublicKey.Oid.Value;
				// These are the Ed25519 and Ed448 OIDs, which have no .NET algorithm. The raw
				// public key becomes curve 3 or 4. Any other unsupported algorithm yields a null
				// key.
				if (oid == "1.3.101.112" || oid == "1.3.101.113")
				{
					KeyHandle ed = new KeyHandle { KeyType = 4 };
					ed.EdwardsParameters = new EcdsaKey(oid == "1.3.101.112" ? 3 : 4, certificate.PublicKey.EncodedKeyValue.RawData);
					return ed;
				}
				return null;
			}
			// Exporting a non-exportable private key throws here. The handle then holds only the
			// public key, so HasPrivateKey is false.
			try
			{
				return KeyFromAlgorithm(algorithm, hasPrivate);
			}
			catch (CryptographicException)
			{
				// A non-exportable private key: keep the public part.
				AsymmetricAlgorithm publicOnly = (AsymmetricAlgorithm)certificate.GetRSAPublicKey() ?? (AsymmetricAlgorithm)certificate.GetECDsaPublicKey() ?? certificate.GetDSAPublicKey();
				return KeyFromAlgorithm(publicOnly, false);
			}
		}

		internal static KeyHandle KeyFromAlgorithm(AsymmetricAlgorithm algorithm, bool includePrivate)
		{
			KeyHandle k = new KeyHandle();
			RSA rsa = algorithm as RSA;
			if (rsa != null)
			{
				k.KeyType = 1;
				k.RsaParameters = rsa.ExportParameters(includePrivate);
				return k;
			}
			DSA dsa = algorithm as DSA;
			if (dsa != null)
			{
				k.KeyType = 2;
				k.DsaParameters = dsa.ExportParameters(includePrivate);
				return k;
			}
			ECDsa ec = algorithm as ECDsa;
			if (ec != null)
			{
				ECParameters p = ec.ExportParameters(includePrivate);
				// Throws for an inconsistent curve before any lookup.
				p.Curve.Validate();
				// Lookup order: the OID value, else the friendly name, then the friendly name
				// mapped to SSH spelling.
				CurveNames.Info info = CurveNames.Find(p.Curve.Oid.Value ?? p.Curve.Oid.FriendlyName) ?? CurveNames.Find(FriendlyCurve(p.Curve.Oid.FriendlyName));
				if (info == null) throw new CryptographicException("Unsupported EC curve.");
				k.KeyType = 3;
				k.EcParameters = new EcdsaKey { CurveId = info.Id, X = p.Q.X, Y = p.Q.Y, PrivateKey = p.D };
				return k;
			}
			throw new CryptographicException("Unsupported key algorithm.");
		}

		private static string FriendlyCurve(string name)
		{
			switch (name)
			{
				// Maps the .NET and Windows spellings to SSH curve names, for example "ECDSA_P256"
				// to "nistp256". Unknown names pass through unchanged.
				case "nistP256": case "ECDSA_P256": return "nistp256";
				case "nistP384": case "ECDSA_P384": return "nistp384";
				case "nistP521": case "ECDSA_P521": return "nistp521";
				default: return name;
			}
		}

		// ---------- store settings (SSH server identities) ----------

		public int GetStoreType() { return storeType; }
		public void SetStoreType(int type) { storeType = type; }
		public byte[] GetStoreData() { return storeData; }
		public void SetStoreData(byte[] data) { storeData = data ?? new byte[0]; }
		public string GetStorePassword() { return storePassword; }
		public void SetStorePassword(string password) { storePassword = password ?? ""; }

		/// <summary>Sets the subject and loads the certificate from the configured store.</summary>
		public void SetStoreSubject(string subject)
		{
			storeSubject = subject ?? "";
			// Clears the old identity first, so a failed reload leaves no stale key. System stores
			// (0, 1) reload even with empty data, because they default to "MY".
			x509 = null;
			key = null;
			sshBlob = null;
			if (storeData.Length > 0 || storeType == 0 || storeType == 1)
			{
				LoadFromStore();
			}
		}

		public ISshEngine GetCertificateStore() { return store; }
		internal void SetStore(ISshEngine value) { store = value; }

		// ---------- identity ----------

		public bool IsX509() { return x509 != null; }
		public bool IsKeyOnly() { return x509 == null; }
		public X509Certificate2 GetX509() { return x509; }

		public string GetSubject() { return x509 == null ? storeSubject : x509.Subject; }
		public string GetIssuer() { return x509 == null ? "" : x509.Issuer; }

		public byte[] GetEncoded()
		{
			if (x509 != null) return x509.RawData;
			if (sshBlob != null) return sshBlob;
			return key == null ? new byte[0] : key.ToSshPublicKeyBlob();
		}

		/// <summary>PEM form of the certificate (or the SSH key blob in Base64) as bytes.</summary>
		public byte[] ToPem()
		{
			// Keys have no PEM armour here, only the Base64 of the SSH blob.
			if (x509 == null) return Encoding.ASCII.GetBytes(Convert.ToBase64String(GetEncoded()));
			return Encoding.ASCII.GetBytes(new string(PemEncoding.Write("CERTIFICATE", x509.RawData)));
		}

		public string GetSerialNumber() { return x509 == null ? "" : x509.SerialNumber; }

		public bool IsSelfIssued()
		{
			// Byte-exact comparison of the DER names. It does not check the signature.
			return x509 != null && x509.SubjectName.RawData.AsSpan().SequenceEqual(x509.IssuerName.RawData);
		}

		/// <summary>0 when valid at date (now when empty), 1 when expired, -1 when not yet valid.</summary>
		public int CheckValidity(string date)
		{
			if (x509 == null) return 0;
			DateTime when = DateTime.UtcNow;
			DateTime parsed;
			// Accepts the date in invariant culture, taken as UTC when it has no zone. An
			// unparsable date silently means now.
			if (!string.IsNullOrEmpty(date) && DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed)) when = parsed;
			// Strict comparisons: the exact NotAfter and NotBefore instants count as valid. A
			// key-only object always returns 0.
			if (when > x509.NotAfter.ToUniversalTime()) return 1;
			if (when < x509.NotBefore.ToUniversalTime()) return -1;
			return 0;
		}

		/// <summary>Subject common name and DNS/IP alternative names, comma-separated.</summary>
		public string GetSubjectAndAltNames()
		{
			if (x509 == null) return "";
			List<string> names = new List<string>();
			string cn = x509.GetNameInfo(X509NameType.SimpleName, false);
			if (!string.IsNullOrEmpty(cn)) names.Add(cn);
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
			{
				X509SubjectAlternativeNameExtension san = extension as X509SubjectAlternativeNameExtension;
				if (san == null) continue;
				names.AddRange(san.EnumerateDnsNames());
				foreach (System.Net.IPAddress ip in san.EnumerateIPAddresses()) names.Add(ip.ToString());
			}
			return string.Join(",", names);
		}

		public BasicConstraintsInfo GetBasicConstraints()
		{
			BasicConstraintsInfo info = new BasicConstraintsInfo();
			if (x509 == null) return info;
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
			{
				X509BasicConstraintsExtension bc = extension as X509BasicConstraintsExtension;
				if (bc != null)
				{
					// With no extension the result stays non-CA with PathLength -1, meaning no
					// limit. A repeated extension is overwritten by the last one.
					info.IsCertificateAuthority = bc.CertificateAuthority;
					info.PathLength = bc.HasPathLengthConstraint ? bc.PathLengthConstraint : -1;
				}
			}
			return info;
		}

		/// <summary>Key usage names, comma-separated ("Digital Signature", "Certificate Signing" ...).</summary>
		public string GetKeyUsage()
		{
			if (x509 == null) return "";
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
			{
				X509KeyUsageExtension ku = extension as X509KeyUsageExtension;
				// Only the first key-usage extension is read. Names follow the bit order shown
				// here.
				if (ku == null) continue;
				List<string> names = new List<string>();
				X509KeyUsageFlags f = ku.KeyUsages;
				if ((f & X509KeyUsageFlags.DigitalSignature) != 0) names.Add("Digital Signature");
				if ((f & X509KeyUsageFlags.NonRepudiation) != 0) names.Add("Non-Repudiation");
				if ((f & X509KeyUsageFlags.KeyEncipherment) != 0) names.Add("Key Encipherment");
				if ((f & X509KeyUsageFlags.DataEncipherment) != 0) names.Add("Data Encipherment");
				if ((f & X509KeyUsageFlags.KeyAgreement) != 0) names.Add("Key Agreement");
				if ((f & X509KeyUsageFlags.KeyCertSign) != 0) names.Add("Certificate Signing");
				if ((f & X509KeyUsageFlags.CrlSign) != 0) names.Add("CRL Signing");
				if ((f & X509KeyUsageFlags.EncipherOnly) != 0) names.Add("Encipher Only");
				if ((f & X509KeyUsageFlags.DecipherOnly) != 0) names.Add("Decipher Only");
				return string.Join(",", names);
			}
			return "";
		}

		/// <summary>Extended key usage OIDs, comma-separated.</summary>
		public string GetExtendedKeyUsage()
		{
			if (x509 == null) return "";
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
			{
				X509EnhancedKeyUsageExtension eku = extension as X509EnhancedKeyUsageExtension;
				if (eku == null) continue;
				List<string> oids = new List<string>();
				foreach (Oid oid in eku.EnhancedKeyUsages) oids.Add(oid.Value);
				return string.Join(",", oids);
			}
			return "";
		}

		/// <summary>CRL distribution point URLs.</summary>
		public List<string> GetCrlDistributionPoints()
		{
			List<string> urls = new List<string>();
			if (x509 == null) return urls;
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
			{
				if (extension.Oid.Value != "2.5.29.31") continue;
				CollectUris(extension.RawData, urls);
			}
			return urls;
		}

		private static void CollectUris(byte[] der, List<string> urls)
		{
			try
			{
				Walk(new AsnReader(der, AsnEncodingRules.BER), urls);
			}
			catch (AsnContentException)
			{
			}
		}

		private static void Walk(AsnReader reader, List<string> urls)
		{
			while (reader.HasData)
			{
				Asn1Tag tag = reader.PeekTag();
				// A primitive context-specific [6] is the GeneralName uniformResourceIdentifier
				// (IA5String). Constructed values are searched recursively, and all other values
				// are skipped.
				if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 6 && !tag.IsConstructed)
				{
					urls.Add(Encoding.ASCII.GetString(reader.ReadOctetString(tag)));
				}
				else if (tag.IsConstructed)
				{
					Walk(reader.ReadSequence(tag), urls);
				}
				else
				{
					reader.ReadEncodedValue();
				}
			}
		}

		private string AuthorityInfoAccess(string method)
		{
			if (x509 == null) return "";
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
			{
				X509AuthorityInformationAccessExtension aia = extension as X509AuthorityInformationAccessExtension;
				if (aia == null) continue;
				// Returns the first URI for the access method from any AIA extension. Returns
				// empty when there is none.
				foreach (string uri in aia.EnumerateUris(method)) return uri;
			}
			return "";
		}

		/// <summary>OCSP responder URL.</summary>
		public string GetOcspUrl() { return AuthorityInfoAccess("1.3.6.1.5.5.7.48.1"); }

		/// <summary>CA issuers URL.</summary>
		public string GetCaIssuersUrl() { return AuthorityInfoAccess("1.3.6.1.5.5.7.48.2"); }

		/// <summary>The certificate followed by the certificates that came with it (the chain as loaded).</summary>
		public NativeCertificate[] GetChainWithSelf()
		{
			// For a key-only object, only the loaded chain is returned, without this object.
			if (x509 == null) return chain;
			NativeCertificate[] all = new NativeCertificate[chain.Length + 1];
			all[0] = this;
			Array.Copy(chain, 0, all, 1, chain.Length);
			return all;
		}

		public NativeCertificate[] GetChain() { return chain; }

		public NativeCertificate GetKeyContainer() { return this; }
		public KeyHandle GetKeyHandle() { return key; }

		// ---------- keys ----------

		public int GetKeyType() { return key == null ? 0 : key.KeyType; }

		public bool HasPrivateKey() { return key != null && key.HasPrivateKey(); }

		/// <summary>Public key algorithm name in the engine's naming.</summary>
		public string GetPublicKeyAlgorithmName()
		{
			switch (GetKeyType())
			{
				case 1: return "RSA";
				case 2: return "X957_DSA";
				case 3: return "IdEcPublicKey";
				case 4: return "EdDSA";
				default: return "";
			}
		}

		/// <summary>The public key as SubjectPublicKeyInfo, empty when there is none.</summary>
		public byte[] GetSubjectPublicKeyInfo()
		{
			CertificateKeyInfo info = GetPublicKey();
			return info == null ? new byte[0] : info.GetEncoded();
		}

		/// <summary>The public key for the SSH host-key exchange: the certificate for X.509, otherwise the SSH blob.</summary>
		public byte[] GetPublicKeyBytes()
		{
			if (x509 != null) return x509.RawData;
			if (sshBlob != null) return sshBlob;
			return key == null ? new byte[0] : key.ToSshPublicKeyBlob();
		}

		public CertificateKeyInfo GetKeyInfo()
		{
			if (key == null) return null;
			return new EncodedPublicKeyInfo(GetPublicKeyAlgorithmName(), key.GetPublicCopy().ToSshPublicKeyBlob());
		}

		public bool HasSamePublicKey(KeyHandle other)
		{
			if (key == null || other == null) return false;
			return ByteQueue2.BytesEqual(key.GetPublicCopy().ToSshPublicKeyBlob(), other.GetPublicCopy().ToSshPublicKeyBlob());
		}

		private static Asn1Integer Int(byte[] unsignedValue)
		{
			// Parameters are unsigned big-endian magnitudes. Null stays null so absent parts stay
			// absent.
			return unsignedValue == null ? null : new Asn1Integer(1, unsignedValue);
		}

		public CertificateKeyInfo GetPublicKey() { return PublicKeyOf(key); }

		/// <summary>The public key object of a key handle (null when there is none).</summary>
		internal static CertificateKeyInfo PublicKeyOf(KeyHandle key)
		{
			if (key == null || key.KeyType == 0) return null;
			switch (key.KeyType)
			{
				case 1:
					return new RsaPublicKeyImpl(Int(key.RsaParameters.Modulus), Int(key.RsaParameters.Exponent));
				case 2:
					return new DsaPublicKeyImpl(Int(key.DsaParameters.Y), new DsaDomain(Int(key.DsaParameters.P), Int(key.DsaParameters.Q), Int(key.DsaParameters.G)));
				case 3:
					{
						EcdsaKey ec = key.EcParameters;
						// An EC key loaded from a private scalar alone gets its public point
						// computed on first use.
						if (ec.X == null) ec.ComputePublicKey();
						return new EcPublicKey(Int(ec.X), Int(ec.Y), EcKeyData.GetCurveParameters(ec.CurveId), ec.GetCurveOid());
					}
				case 4:
					{
						EcdsaKey ed = key.EdwardsParameters;
						if (ed.PublicKey == null) ed.ComputePublicKey();
						return new EdDsaPublicKey(ed.PublicKey, new EdDsaCurve(ed.CurveId));
					}
				default:
					return null;
			}
		}

		public PrivateKeyInfo GetPrivateKey() { return PrivateKeyOf(key); }

		/// <summary>The private key object of a key handle (null when it has no private part).</summary>
		internal static PrivateKeyInfo PrivateKeyOf(KeyHandle key)
		{
			if (key == null || !key.HasPrivateKey()) return null;
			switch (key.KeyType)
			{
				case 1:
					{
						RSAParameters p = key.RsaParameters;
						return new RsaPrivateCrtKeyImpl(new RsaKeyParameters2(Int(p.Modulus), Int(p.Exponent), Int(p.D), Int(p.P), Int(p.Q), Int(p.DP), Int(p.DQ), Int(p.InverseQ)));
					}
				case 2:
					return new DsaPrivateKeyImpl(Int(key.DsaParameters.X), new DsaDomain(Int(key.DsaParameters.P), Int(key.DsaParameters.Q), Int(key.DsaParameters.G)));
				case 3:
					{
						EcdsaKey ec = key.EcParameters;
						if (ec.X == null) ec.ComputePublicKey();
						return new EcPrivateKey(Int(ec.PrivateKey), Int(ec.X), Int(ec.Y), EcKeyData.GetCurveParameters(ec.CurveId), ec.GetCurveOid());
					}
				case 4:
					{
						EcdsaKey ed = key.EdwardsParameters;
						if (ed.PublicKey == null) ed.ComputePublicKey();
						// Maps CurveId to the algorithm name as used here: 4 Ed448, 3 Ed25519, 6
						// X448, anything else X25519.
						return new EdDsaPrivateKey(ed.PrivateKey, ed.PublicKey, ed.CurveId == 4 ? "Ed448" : ed.CurveId == 3 ? "Ed25519" : ed.CurveId == 6 ? "X448" : "X25519", new EdDsaCurve(ed.CurveId));
					}
				default:
					return null;
			}
		}

		/// <summary>Hex fingerprint ("aa:bb:...") of the encoding (the SSH key blob for keys) with the named hash.</summary>
		public string GetFingerprint(string hashName)
		{
			// Defaults to MD5. Covers the DER certificate for X.509 and the SSH blob for keys.
			// Lowercase colon-separated hex, for example bytes 0A FF give "0a:ff".
			byte[] digest = HashCalculator.Compute(string.IsNullOrEmpty(hashName) ? "MD5" : hashName, x509 == null ? GetPublicKeyBytes() : x509.RawData);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < digest.Length; i++)
			{
				if (i > 0) sb.Append(':');
				sb.Append(digest[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		public override string ToString() { return GetSubject(); }
	}

	/// <summary>Reads PEM private/public keys .NET does not import (OpenSSH and EdDSA keys) with BouncyCastle.</summary>
	internal static class PemKeyReader
	{
		private sealed class Password : Org.BouncyCastle.OpenSsl.IPasswordFinder
		{
			private readonly string value;
			public Password(string password) { value = password ?? ""; }
			public char[] GetPassword() { return value.ToCharArray(); }
		}

		public static KeyHandle Read(string pem, string password)
		{
			// OpenSSH private keys have their own binary body, so it is decoded and parsed
			// directly instead of through PemReader.
			if (pem.Contains("OPENSSH PRIVATE KEY"))
			{
				byte[] blob = DecodeBody(pem);
				Org.BouncyCastle.Crypto.AsymmetricKeyParameter parameters = Org.BouncyCastle.Crypto.Utilities.OpenSshPrivateKeyUtilities.ParsePrivateKeyBlob(blob);
				return FromParameters(parameters);
			}
			Org.BouncyCastle.OpenSsl.PemReader reader = new Org.BouncyCastle.OpenSsl.PemReader(new System.IO.StringReader(pem), new Password(password));
			object value = reader.ReadObject();
			Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair pair = value as Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair;
			// For a key pair only the private half is kept. Its parameters carry the public
			// values.
			if (pair != null) return FromParameters(pair.Private);
			Org.BouncyCastle.Crypto.AsymmetricKeyParameter single = value as Org.BouncyCastle.Crypto.AsymmetricKeyParameter;
			if (single != null) return FromParameters(single);
			throw new EngineException(280, "The key could not be decoded.");
		}

		private static byte[] DecodeBody(string pem)
		{
			int start = pem.IndexOf("-----", pem.IndexOf("-----BEGIN", StringComparison.Ordinal) + 10, StringComparison.Ordinal) + 5;
			int end = pem.IndexOf("-----END", StringComparison.Ordinal);
			return Convert.FromBase64String(pem.Substring(start, end - start).Replace("\r", "").Replace("\n", ""));
		}

		internal static KeyHandle FromParameters(Org.BouncyCastle.Crypto.AsymmetricKeyParameter parameters)
		{
			KeyHandle k = new KeyHandle();
			Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters ed = parameters as Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters;
			if (ed != null)
			{
				k.KeyType = 4;
				k.EdwardsParameters = new EcdsaKey { CurveId = 3, PrivateKey = ed.GetEncoded() };
				k.EdwardsParameters.ComputePublicKey();
				return k;
			}
			Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters edPublic = parameters as Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters;
			if (edPublic != null)
			{
				k.KeyType = 4;
				k.EdwardsParameters = new EcdsaKey(3, edPublic.GetEncoded());
				return k;
			}
			Org.BouncyCastle.Crypto.Parameters.Ed448PrivateKeyParameters ed448 = parameters as Org.BouncyCastle.Crypto.Parameters.Ed448PrivateKeyParameters;
			if (ed448 != null)
			{
				k.KeyType = 4;
				k.EdwardsParameters = new EcdsaKey { CurveId = 4, PrivateKey = ed448.GetEncoded() };
				k.EdwardsParameters.ComputePublicKey();
				return k;
			}
			Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters rsa = parameters as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters;
			if (rsa != null)
			{
				k.KeyType = 1;
				k.RsaParameters = Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters(rsa);
				return k;
			}
			Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters ec = parameters as Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters;
			if (ec != null)
			{
				// Q = G·D is recomputed and normalized so the affine coordinates can be read.
				Org.BouncyCastle.Math.EC.ECPoint q = ec.Parameters.G.Multiply(ec.D).Normalize();
				CurveNames.Info info = null;
				foreach (CurveNames.Info i in CurveNames.Curves)
				{
					// Finds the curve by comparing it with each named curve. When several entries
					// match, the last one wins.
					if (i.BcName != null && Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByName(i.BcName).Curve.Equals(ec.Parameters.Curve)) info = i;
				}
				if (info == null) throw new EngineException(280, "Unsupported EC curve.");
				k.KeyType = 3;
				k.EcParameters = new EcdsaKey
				{
					CurveId = info.Id,
					PrivateKey = EcdsaKey.PadTo(ec.D.ToByteArrayUnsigned(), info.FieldBytes),
					X = EcdsaKey.PadTo(q.AffineXCoord.ToBigInteger().ToByteArrayUnsigned(), info.FieldBytes),
					Y = EcdsaKey.PadTo(q.AffineYCoord.ToBigInteger().ToByteArrayUnsigned(), info.FieldBytes)
				};
				return k;
			}
			Org.BouncyCastle.Crypto.Parameters.DsaPrivateKeyParameters dsa = parameters as Org.BouncyCastle.Crypto.Parameters.DsaPrivateKeyParameters;
			if (dsa != null)
			{
				k.KeyType = 2;
				k.DsaParameters = new DSAParameters
				{
					P = dsa.Parameters.P.ToByteArrayUnsigned(),
					Q = dsa.Parameters.Q.ToByteArrayUnsigned(),
					G = dsa.Parameters.G.ToByteArrayUnsigned(),
					Y = dsa.Parameters.G.ModPow(dsa.X, dsa.Parameters.P).ToByteArrayUnsigned(),
					X = dsa.X.ToByteArrayUnsigned()
				};
				return k;
			}
			throw new EngineException(280, "Unsupported key type.");
		}
	}

	/// <summary>
	/// Signatures with a certificate's key: RSA PKCS#1 v1.5 (or PSS), DSA and ECDSA in the
	/// fixed-width r||s form, EdDSA (RFC 8032). System.Security.Cryptography for RSA/DSA/ECDSA,
	/// BouncyCastle for Ed25519/Ed448.
	/// </summary>
	internal static partial class CertSigner
	{
		public static bool Verify(NativeCertificate certificate, byte[] signature, byte[] data, string hashName)
		{
			KeyHandle key = certificate.GetKeyHandle();
			if (key == null) throw new EngineException(280, "The certificate has no public key.");
			return VerifyWithKey(key, signature, data, hashName, false);
		}

		public static bool VerifyWithKey(KeyHandle key, byte[] signature, byte[] data, string hashName, bool pss)
		{
			// An empty hash name means SHA1. For EdDSA the hash is not used.
			HashAlgorithmName hash = CryptoEngine.ToHashAlgorithmName(string.IsNullOrEmpty(hashName) ? "SHA1" : hashName);
			switch (key.KeyType)
			{
				case 1:
					using (RSA rsa = RSA.Create())
					{
						// Only modulus and exponent are imported, so verifying never needs a
						// private part.
						rsa.ImportParameters(new RSAParameters { Modulus = key.RsaParameters.Modulus, Exponent = key.RsaParameters.Exponent });
						return rsa.VerifyData(data, signature, hash, pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
					}
				case 2:
					using (DSA dsa = DSA.Create())
					{
						dsa.ImportParameters(new DSAParameters { P = key.DsaParameters.P, Q = key.DsaParameters.Q, G = key.DsaParameters.G, Y = key.DsaParameters.Y });
						// r||s (SSH) or the DER SEQUENCE of X.509/CMS signatures.
						if (dsa.VerifyData(data, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return true;
						return signature.Length > 0 && signature[0] == 0x30 && dsa.VerifyData(data, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
					}
				case 3:
					using (ECDsa ec = ECDsa.Create())
					{
						EcdsaKey k = key.EcParameters;
						int n = k.GetKeySize();
						ec.ImportParameters(new ECParameters { Curve = CurveNames.DotNetCurve(k.CurveId), Q = new ECPoint { X = EcdsaKey.PadTo(k.X, n), Y = EcdsaKey.PadTo(k.Y, n) } });
						// The fixed form requires exactly 2n bytes, for example 64 for a 32-byte
						// P-256 field.
						if (signature.Length == 2 * n && ec.VerifyData(data, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return true;
						return signature.Length > 0 && signature[0] == 0x30 && ec.VerifyData(data, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
					}
				case 4:
					{
						EcdsaKey k = key.EdwardsParameters;
						if (k.CurveId == 3)
						{
							// Ed25519 requires a 64-byte signature and a 32-byte public key. Any
							// other length is false rather than an exception.
							return signature.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize && k.PublicKey.Length == 32
								&& Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, k.PublicKey, 0, data, 0, data.Length);
						}
						// Ed448 requires a 114-byte signature and a 57-byte key, with an empty
						// context.
						return signature.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed448.SignatureSize && k.PublicKey.Length == 57
							&& Org.BouncyCastle.Math.EC.Rfc8032.Ed448.Verify(signature, 0, k.PublicKey, 0, new byte[0], data, 0, data.Length);
					}
				default:
					throw new EngineException(280, "Unsupported public key type.");
			}
		}

		public static byte[] Sign(NativeCertificate certificate, byte[] data, string hashName)
		{
			KeyHandle key = certificate.GetKeyHandle();
			// Error 286 marks a missing private key, unlike the 280 decode and type errors.
			if (key == null || !key.HasPrivateKey()) throw new EngineException(286, "The certificate has no private key.");
			return SignWithKey(key, data, hashName, false, false, 0);
		}

		public static byte[] SignWithCertificate(NativeCertificate certificate, byte[] data, string hashName, bool pss, bool derSignature, int mode)
		{
			KeyHandle key = certificate.GetKeyHandle();
			if (key == null || !key.HasPrivateKey()) throw new EngineException(286, "The certificate has no private key.");
			return SignWithKey(key, data, hashName, pss, derSignature, mode);
		}

		/// <summary>derSignature gives DSA/ECDSA signatures in DER (X.509) form instead of r||s.</summary>
		public static byte[] SignWithKey(KeyHandle key, byte[] data, string hashName, bool pss, bool derSignature, int mode)
		{
			HashAlgorithmName hash = CryptoEngine.ToHashAlgorithmName(string.IsNullOrEmpty(hashName) ? "SHA1" : hashName);
			// derSignature only affects DSA and ECDSA. RSA and EdDSA ignore it.
			DSASignatureFormat format = derSignature ? DSASignatureFormat.Rfc3279DerSequence : DSASignatureFormat.IeeeP1363FixedFieldConcatenation;
			switch (key.KeyType)
			{
				case 1:
					using (RSA rsa = RSA.Create())
					{
						rsa.ImportParameters(key.RsaParameters);
						return rsa.SignData(data, hash, pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
					}
				case 2:
					using (DSA dsa = DSA.Create())
					{
						dsa.ImportParameters(key.DsaParameters);
						return dsa.SignData(data, HashAlgorithmName.SHA1, format);
					}
				case 3:
					using (ECDsa ec = ECDsa.Create())
					{
						EcdsaKey k = key.EcParameters;
						int n = k.GetKeySize();
						if (k.X == null) k.ComputePublicKey();
						// X, Y and D are left-padded to the field width that ImportParameters
						// expects.
						ec.ImportParameters(new ECParameters { Curve = CurveNames.DotNetCurve(k.CurveId), D = EcdsaKey.PadTo(k.PrivateKey, n), Q = new ECPoint { X = EcdsaKey.PadTo(k.X, n), Y = EcdsaKey.PadTo(k.Y, n) } });
						return ec.SignData(data, hash, format);
					}
				case 4:
					{
						EcdsaKey k = key.EdwardsParameters;
						if (k.CurveId == 3)
						{
							byte[] sig = new byte[Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize];
							// Pure EdDSA signs the data itself, with no prehash.
							Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(k.PrivateKey, 0, data, 0, data.Length, sig, 0);
							return sig;
						}
						byte[] sig448 = new byte[Org.BouncyCastle.Math.EC.Rfc8032.Ed448.SignatureSize];
						Org.BouncyCastle.Math.EC.Rfc8032.Ed448.Sign(k.PrivateKey, 0, new byte[0], data, 0, data.Length, sig448, 0);
						return sig448;
					}
				default:
					throw new EngineException(280, "Unsupported key type.");
			}
		}
	}
}

namespace nsoftware.RaldaRix
{
	/// <summary>A certificate or key as the components expose it (wraps the engine's NativeCertificate).</summary>
	public class Certificate
	{
		private readonly AeadCiphers.NativeCertificate native;

		internal Certificate(AeadCiphers.NativeCertificate certificate)
		{
			native = certificate;
		}

		/// <summary>An empty certificate.</summary>
		public Certificate() : this(new AeadCiphers.NativeCertificate()) { }

		/// <summary>A certificate (DER or PEM) or public key (SSH blob or text) from its encoding.</summary>
		public Certificate(byte[] encoded) : this(Load(() => new AeadCiphers.NativeCertificate(encoded))) { }

		/// <summary>A certificate from a store: its type, name (a file name for file types, the data for blob types), password and subject ("*" for the first).</summary>
		public Certificate(CertStoreTypes storeType, string store, string storePassword, string subject)
			: this(Load(() => new AeadCiphers.NativeCertificate((int)storeType, store, storePassword, subject))) { }

		public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, string subject)
			: this(Load(() => new AeadCiphers.NativeCertificate((int)storeType, store, storePassword, subject))) { }

		private static AeadCiphers.NativeCertificate Load(Func<AeadCiphers.NativeCertificate> create)
		{
			try
			{
				return create();
			}
			catch (AeadCiphers.EngineException ex)
			{
				// Engine errors keep their code. Crypto, I/O, Base64 and access errors become code
				// 280. Anything else propagates unchanged.
				throw new RaldaRixException(ex, "Certificate");
			}
			catch (Exception ex) when (ex is CryptographicException || ex is System.IO.IOException || ex is FormatException || ex is UnauthorizedAccessException)
			{
				throw new RaldaRixException(new AeadCiphers.EngineException(280, "The certificate could not be loaded: " + ex.Message), "Certificate");
			}
		}

		public string Subject { get { return native.GetSubject(); } }
		public string Issuer { get { return native.GetIssuer(); } }
		public string SerialNumber { get { return native.GetSerialNumber(); } }
		public byte[] EncodedB { get { return native.GetEncoded(); } }
		public string Encoded { get { return Encoding.ASCII.GetString(native.ToPem()); } }
		public bool PrivateKeyAvailable { get { return native.HasPrivateKey(); } }
		public string KeyAlgorithm { get { return native.GetPublicKeyAlgorithmName(); } }
		public string ThumbprintMD5 { get { return native.GetFingerprint("MD5"); } }
		public string ThumbprintSHA1 { get { return native.GetFingerprint("SHA1"); } }
		public string ThumbprintSHA256 { get { return native.GetFingerprint("SHA256"); } }
		/// <summary>
		/// UTC, with invariant-culture month abbreviations. Empty for key-only objects.
		/// </summary>
		public string EffectiveDate { get { X509Certificate2 x = native.GetX509(); return x == null ? "" : x.NotBefore.ToUniversalTime().ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture); } }
		public string ExpirationDate { get { X509Certificate2 x = native.GetX509(); return x == null ? "" : x.NotAfter.ToUniversalTime().ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture); } }
		public CertStoreTypes StoreType { get { return (CertStoreTypes)native.GetStoreType(); } }
		public string StorePassword { get { return native.GetStorePassword(); } }
		public string Store { get { return Encoding.UTF8.GetString(native.GetStoreData()); } }

		public override string ToString() { return Subject; }

		internal AeadCiphers.NativeCertificate Unwrap()
		{
			return native;
		}
	}
}
