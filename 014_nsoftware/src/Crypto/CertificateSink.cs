using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using nsoftware.RaldaRix;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// The CertMgr engine: the selected certificate, the certificate store settings (name or
	/// data, password, type) and the export settings, with the store operations done by .NET
	/// (X509Store, X509Certificate2, CertificateRequest, X509Chain). Key containers are the
	/// in-process KeyProviderHelper table. Events go to the owning CertMgr.
	/// </summary>
	internal partial class CertificateSink : IDisposable
	{
		private readonly ICertManagerEvents owner;
		private object syncRoot;

		private string productName = "";
		private string buildNumber = "";
		private NativeCertificate cert;
		private byte[] certStore = new byte[0];
		private string certStorePassword = "";
		private int certStoreType;
		private string exportFormat = "PFX";
		private bool exportPrivateKey = true;
		private byte[] exportedCert = new byte[0];
		private string charset = "UTF-8";
		/// <summary>
		/// Holds only the first error raised by an event handler during an operation.
		/// </summary>
		private FileTransfer.SshException pendingError;

		private int keySize = 2048;
		private string keyAlgorithm = "RSA";
		private string signatureHash = "SHA256";
		private int validityDays = 365;
		private int validityStartDays;
		private readonly Hashtable settings = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public CertificateSink(ICertManagerEvents owner, object syncRoot)
		{
			this.owner = owner;
			this.syncRoot = syncRoot ?? new object();
		}

		// ---------- settings ----------

		public void SetProductName(string value) { productName = value ?? ""; }
		public void SetBuildNumber(string value) { buildNumber = value ?? ""; }

		public object GetSyncRoot() { return syncRoot; }
		public void SetSyncRoot(object value) { syncRoot = value ?? new object(); }

		public string GetCharset() { return charset; }

		public NativeCertificate GetCert() { return cert; }
		public void SetCert(NativeCertificate value) { cert = value; }

		public byte[] GetCertStore() { return certStore; }
		public void SetCertStore(byte[] value) { certStore = value ?? new byte[0]; }

		public string GetCertStorePassword() { return certStorePassword; }
		public void SetCertStorePassword(string value) { certStorePassword = value ?? ""; }

		public int GetCertStoreType() { return certStoreType; }
		public void SetCertStoreType(int value) { certStoreType = value; }

		public string GetExportFormat() { return exportFormat; }
		public void SetExportFormat(string value) { exportFormat = string.IsNullOrEmpty(value) ? "PFX" : value; }

		public bool GetExportPrivateKey() { return exportPrivateKey; }
		public void SetExportPrivateKey(bool value) { exportPrivateKey = value; }

		public byte[] GetExportedCert() { return exportedCert; }

		/// <summary>Extensions of the selected certificate (CertificateExtension items).</summary>
		public ObjectList GetCertExtensions()
		{
			ObjectList list = new ObjectList();
			X509Certificate2 x509 = cert == null ? null : cert.GetX509();
			if (x509 == null) return list;
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in x509.Extensions)
			{
				list.Add(new CertificateExtension(extension.Oid == null ? "" : extension.Oid.Value, extension.RawData, extension.Critical));
			}
			return list;
		}

		/// <summary>An exception thrown by an event handler; it is thrown again when the running operation ends.</summary>
		public void RaiseEventError(EngineException error)
		{
			// Later errors are dropped until the pending one has been thrown.
			if (pendingError == null) pendingError = error;
		}

		private void ThrowPendingError()
		{
			FileTransfer.SshException error = pendingError;
			// Cleared before throwing, so the next operation starts without it.
			pendingError = null;
			if (error != null) throw error;
		}

		/// <summary>"name=value" sets a setting, "name" reads it.</summary>
		public string Config(string configuration)
		{
			if (configuration == null) return "";
			int eq = configuration.IndexOf('=');
			// Names are trimmed and matched without regard to case, both here and in the settings
			// table.
			string name = (eq >= 0 ? configuration.Substring(0, eq) : configuration).Trim();
			if (eq < 0)
			{
				switch (name.ToLowerInvariant())
				{
					case "charset": return charset;
					case "certkeylength":
					case "keylength": return keySize.ToString();
					case "certpublickeyalgorithm":
					case "keyalgorithm": return keyAlgorithm;
					case "certsignaturealgorithm":
					case "signaturealgorithm": return signatureHash;
					case "certvaliditytime":
					case "certvaliditydays": return validityDays.ToString();
					case "certvaliditystarttime": return validityStartDays.ToString();
					case "productname": return productName;
					case "buildnumber": return buildNumber;
					// An unknown name that was never set reads as an empty string.
					default: return settings.ContainsKey(name) ? (string)settings[name] : "";
				}
			}
			string value = configuration.Substring(eq + 1).Trim();
			switch (name.ToLowerInvariant())
			{
				case "charset": charset = value.Length == 0 ? "UTF-8" : value; break;
				case "certkeylength":
				case "keylength": keySize = ToInt(value, name); break;
				case "certpublickeyalgorithm":
				case "keyalgorithm": keyAlgorithm = value.Length == 0 ? "RSA" : value; break;
				case "certsignaturealgorithm":
				// Normalized so "sha-384" is stored as "SHA384". An empty value restores SHA256.
				case "signaturealgorithm": signatureHash = value.Length == 0 ? "SHA256" : value.ToUpperInvariant().Replace("-", ""); break;
				case "certvaliditytime":
				case "certvaliditydays": validityDays = ToInt(value, name); break;
				case "certvaliditystarttime": validityStartDays = ToInt(value, name); break;
				default: settings[name] = value; break;
			}
			return "";
		}

		private static int ToInt(string value, string name)
		{
			int result;
			// Rejects non-numeric text instead of storing 0, so a bad value leaves the old one in
			// place.
			if (!int.TryParse(value, out result)) throw new EngineException(601, "Invalid value for " + name + ": " + value);
			return result;
		}

		public void Reset()
		{
			cert = null;
			// After Reset the store is the system store "MY" of the current user.
			certStore = Encoding.UTF8.GetBytes("MY");
			certStorePassword = "";
			certStoreType = 0;
			exportFormat = "PFX";
			exportPrivateKey = true;
			exportedCert = new byte[0];
			pendingError = null;
		}

		public void Dispose()
		{
			cert = null;
		}

		// ---------- store access ----------

		private string StoreText { get { return Encoding.UTF8.GetString(certStore ?? new byte[0]); } }

		/// <summary>
		/// Types 0 and 1 are OS stores. Every other type keeps certificates in a file or in the
		/// store bytes.
		/// </summary>
		private bool IsSystemStore { get { return certStoreType == 0 || certStoreType == 1; } }

		private X509Store OpenSystemStore(OpenFlags flags)
		{
			// An empty store name falls back to "MY". Type 1 opens the machine location, type 0
			// the user location.
			string name = StoreText.Length == 0 ? "MY" : StoreText;
			X509Store store = new X509Store(name, certStoreType == 1 ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
			try
			{
				store.Open(flags);
			}
			catch (CryptographicException ex)
			{
				// The store is disposed before rethrowing, so a failed open leaves no handle
				// behind.
				store.Dispose();
				throw new EngineException(270, "Cannot open certificate store " + name + ": " + ex.Message);
			}
			return store;
		}

		private byte[] StoreBytes()
		{
			// For these types the store bytes hold a file path. For all other non-system types
			// they hold the store content itself.
			switch (certStoreType)
			{
				case 2:
				case 6:
				case 8:
				case 11:
				case 13:
					try
					{
						// Only IO and access errors are mapped; a null or malformed path surfaces
						// as the framework exception.
						return File.ReadAllBytes(StoreText);
					}
					catch (IOException ex)
					{
						throw new EngineException(274, "Cannot open certificate store file " + StoreText + ": " + ex.Message);
					}
					catch (UnauthorizedAccessException ex)
					{
						throw new EngineException(274, "Cannot open certificate store file " + StoreText + ": " + ex.Message);
					}
				default:
					return certStore ?? new byte[0];
			}
		}

		/// <summary>The certificates of the current store.</summary>
		private X509Certificate2Collection LoadStoreCertificates()
		{
			if (IsSystemStore)
			{
				using (X509Store store = OpenSystemStore(OpenFlags.ReadOnly))
				{
					return new X509Certificate2Collection(store.Certificates);
				}
			}
			byte[] data = StoreBytes();
			X509Certificate2Collection result = new X509Certificate2Collection();
			switch (certStoreType)
			{
				case 2:
				case 3:
					try
					{
						// Keys are loaded exportable so a later save or PFX export can write them
						// out again.
						return X509CertificateLoader.LoadPkcs12Collection(data, certStorePassword, X509KeyStorageFlags.Exportable);
					}
					catch (CryptographicException ex)
					{
						throw new EngineException(280, "The certificate store could not be opened: " + ex.Message);
					}
				case 11:
				case 12:
					{
						System.Security.Cryptography.Pkcs.SignedCms cms = new System.Security.Cryptography.Pkcs.SignedCms();
						string text = TextOf(data);
						// PKCS#7 data is accepted either as DER or as its first PEM block.
						cms.Decode(text != null && text.Contains("-----BEGIN") ? PemBody(text) : data);
						result.AddRange(cms.Certificates);
						return result;
					}
				default:
					{
						string text = TextOf(data);
						if (text != null && text.Contains("-----BEGIN CERTIFICATE"))
						{
							result.ImportFromPem(text);
							// A private key in the same PEM text is paired with the first
							// certificate only. If pairing fails, the certificates are kept
							// without a key.
							if (result.Count > 0 && text.Contains("PRIVATE KEY-----"))
							{
								try
								{
									X509Certificate2 withKey = X509Certificate2.CreateFromPem(text, text);
									result[0] = withKey;
								}
								catch (CryptographicException)
								{
								}
							}
						}
						else if (data.Length > 0 && data[0] == 0x30)
						{
							result.Add(X509CertificateLoader.LoadCertificate(data));
						}
						return result;
					}
			}
		}

		/// <summary>Writes the certificates back to a file or blob store.</summary>
		private void SaveStoreCertificates(X509Certificate2Collection all)
		{
			byte[] data;
			// Types 8 and 13 can be read from a file but not written; they fall to the unsupported
			// branch.
			switch (certStoreType)
			{
				case 2:
				case 3:
					data = all.Export(X509ContentType.Pkcs12, certStorePassword);
					break;
				case 6:
				case 7:
					{
						StringBuilder sb = new StringBuilder();
						foreach (X509Certificate2 c in all)
						{
							sb.Append(PemText(c, true, certStorePassword));
						}
						data = Encoding.ASCII.GetBytes(sb.ToString());
						break;
					}
				case 11:
				case 12:
					data = all.Export(X509ContentType.Pkcs7);
					break;
				default:
					throw new EngineException(277, "The operation is not supported for this certificate store type.");
			}
			// Types 2, 6 and 11 write to the file named by the store. Types 3, 7 and 12 replace
			// the store bytes in memory.
			if (certStoreType == 2 || certStoreType == 6 || certStoreType == 11)
			{
				File.WriteAllBytes(StoreText, data);
			}
			else
			{
				certStore = data;
			}
		}

		private void AddToStore(X509Certificate2 certificate)
		{
			if (IsSystemStore)
			{
				using (X509Store store = OpenSystemStore(OpenFlags.ReadWrite))
				{
					store.Add(certificate);
				}
				return;
			}
			X509Certificate2Collection all;
			try
			{
				// A missing or unreadable file store starts empty, so the first add creates it
				// holding just the new certificate.
				all = LoadStoreCertificates();
			}
			catch (EngineException)
			{
				all = new X509Certificate2Collection();
			}
			all.Add(certificate);
			SaveStoreCertificates(all);
		}

		private static string TextOf(byte[] data)
		{
			if (data == null) return null;
			foreach (byte b in data)
			{
				// Any zero byte marks the data as binary, so it is never searched for PEM markers.
				if (b == 0) return null;
			}
			return Encoding.UTF8.GetString(data);
		}

		private static byte[] PemBody(string text)
		{
			// Only the first PEM block is read.
			int begin = text.IndexOf("-----BEGIN", StringComparison.Ordinal);
			// Skips past "-----BEGIN" to the dashes that close the label. For example, in
			// "-----BEGIN PKCS7-----\nMIIB...\n-----END PKCS7-----" the body starts right after
			// "PKCS7-----".
			int start = text.IndexOf("-----", begin + 10, StringComparison.Ordinal) + 5;
			int end = text.IndexOf("-----END", start, StringComparison.Ordinal);
			return Convert.FromBase64String(text.Substring(start, end - start).Replace("\r", "").Replace("\n", "").Trim());
		}

		private static string PemText(X509Certificate2 certificate, bool includeKey, string password)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(new string(PemEncoding.Write("CERTIFICATE", certificate.RawData))).Append("\r\n");
			if (includeKey && certificate.HasPrivateKey)
			{
				// Key types are tried in this order: RSA, ECDSA, DSA. A key of another type is
				// left out of the PEM.
				AsymmetricAlgorithm key = (AsymmetricAlgorithm)certificate.GetRSAPrivateKey() ?? (AsymmetricAlgorithm)certificate.GetECDsaPrivateKey() ?? certificate.GetDSAPrivateKey();
				if (key != null)
				{
					if (string.IsNullOrEmpty(password))
					{
						sb.Append(new string(PemEncoding.Write("PRIVATE KEY", key.ExportPkcs8PrivateKey()))).Append("\r\n");
					}
					else
					{
						// A password gives an encrypted PKCS#8 key (AES-256-CBC, SHA-256, 100000
						// iterations); no password gives a plain one.
						System.Security.Cryptography.PbeParameters pbe = new System.Security.Cryptography.PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000);
						sb.Append(new string(PemEncoding.Write("ENCRYPTED PRIVATE KEY", key.ExportEncryptedPkcs8PrivateKey(password, pbe)))).Append("\r\n");
					}
				}
			}
			return sb.ToString();
		}

		private static string SerialText(X509Certificate2 certificate)
		{
			return certificate.SerialNumber;
		}

		private X509Certificate2 RequireCertificate()
		{
			X509Certificate2 x509 = cert == null ? null : cert.GetX509();
			if (x509 == null) throw new EngineException(271, "No certificate selected.");
			return x509;
		}

		// ---------- keys ----------

		private AsymmetricAlgorithm NewKey()
		{
			string algorithm = keyAlgorithm.ToUpperInvariant();
			if (algorithm.StartsWith("EC", StringComparison.Ordinal))
			{
				// Any algorithm name starting with "EC" gives ECDSA. The curve is P-384 or P-521
				// if the name contains 384 or 521, otherwise P-256. Every other name gives RSA of
				// keySize bits.
				ECCurve curve = algorithm.Contains("384") ? ECCurve.NamedCurves.nistP384 : algorithm.Contains("521") ? ECCurve.NamedCurves.nistP521 : ECCurve.NamedCurves.nistP256;
				return ECDsa.Create(curve);
			}
			return RSA.Create(keySize);
		}

		private static AsymmetricAlgorithm KeyFromContainer(string keyName)
		{
			// The stored key is PKCS#8. RSA is tried first, then ECDSA; a key that is neither
			// makes the ECDSA import throw.
			byte[] pkcs8 = KeyProviderHelper.ExportKey(keyName, "", "", "");
			try
			{
				RSA rsa = RSA.Create();
				rsa.ImportPkcs8PrivateKey(pkcs8, out _);
				return rsa;
			}
			catch (CryptographicException)
			{
			}
			ECDsa ec = ECDsa.Create();
			ec.ImportPkcs8PrivateKey(pkcs8, out _);
			return ec;
		}

		private AsymmetricAlgorithm KeyForName(string keyName)
		{
			// An existing container is reused, so a CSR and the later ImportSignedCSR share one
			// key.
			if (!string.IsNullOrEmpty(keyName) && KeyProviderHelper.Contains(keyName))
			{
				return KeyFromContainer(keyName);
			}
			AsymmetricAlgorithm key = NewKey();
			// A new key is kept under the name only when one is given; with no name the key is
			// used once and lost.
			if (!string.IsNullOrEmpty(keyName))
			{
				KeyProviderHelper.StoreKey(keyName, key.ExportPkcs8PrivateKey(), 0u, 1, "", keyAlgorithm, "");
			}
			return key;
		}

		private HashAlgorithmName HashName()
		{
			switch (signatureHash.ToUpperInvariant().Replace("-", ""))
			{
				case "SHA1": return HashAlgorithmName.SHA1;
				case "SHA384": return HashAlgorithmName.SHA384;
				case "SHA512": return HashAlgorithmName.SHA512;
				// Any unrecognized hash name signs with SHA-256.
				default: return HashAlgorithmName.SHA256;
			}
		}

		private System.Security.Cryptography.X509Certificates.CertificateRequest NewRequest(string subject, AsymmetricAlgorithm key)
		{
			X500DistinguishedName name = PkcsCertificates.ParseDistinguishedName(subject);
			if (key is RSA)
			{
				return new System.Security.Cryptography.X509Certificates.CertificateRequest(name, (RSA)key, HashName(), RSASignaturePadding.Pkcs1);
			}
			return new System.Security.Cryptography.X509Certificates.CertificateRequest(name, (ECDsa)key, HashName());
		}

		private static byte[] SerialBytes(int serialNumber)
		{
			// Zero and negative serials become 1. The bytes are unsigned big-endian, so 258 gives
			// {0x01, 0x02}.
			byte[] serial = new System.Numerics.BigInteger(serialNumber <= 0 ? 1 : serialNumber).ToByteArray(false, true);
			return serial;
		}

		private static X509Certificate2 WithKey(X509Certificate2 certificate, AsymmetricAlgorithm key)
		{
			X509Certificate2 result;
			if (key is RSA) result = certificate.CopyWithPrivateKey((RSA)key);
			else if (key is ECDsa) result = certificate.CopyWithPrivateKey((ECDsa)key);
			else result = certificate.CopyWithPrivateKey((DSA)key);
			// A round trip through PKCS#12 gives an exportable, storable key on every platform.
			return X509CertificateLoader.LoadPkcs12(result.Export(X509ContentType.Pkcs12, ""), "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
		}

		private X509Certificate2 SignWithIssuer(System.Security.Cryptography.X509Certificates.CertificateRequest request, X509Certificate2 issuer, int serialNumber)
		{
			// The start is shifted by the configured days and backdated five minutes, so the
			// certificate is already valid on a clock slightly behind.
			DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddDays(validityStartDays).AddMinutes(-5);
			// A validity of zero or less gives 365 days.
			DateTimeOffset notAfter = notBefore.AddDays(validityDays <= 0 ? 365 : validityDays);
			// CertificateRequest.Create rejects an end date later than the issuer's, so the end is
			// clamped to it.
			if (notAfter > issuer.NotAfter) notAfter = issuer.NotAfter;
			return request.Create(issuer, notBefore, notAfter, SerialBytes(serialNumber));
		}

		// ---------- operations ----------

		public void CreateCertificate(string certSubject, int serialNumber)
		{
			AsymmetricAlgorithm key = NewKey();
			System.Security.Cryptography.X509Certificates.CertificateRequest request = NewRequest(certSubject, key);
			// Self-signed CA certificate: critical basic constraints with no path length limit,
			// plus a subject key identifier.
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
			DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddDays(validityStartDays).AddMinutes(-5);
			DateTimeOffset notAfter = notBefore.AddDays(validityDays <= 0 ? 365 : validityDays);
			X509SignatureGenerator generator = key is RSA ? X509SignatureGenerator.CreateForRSA((RSA)key, RSASignaturePadding.Pkcs1) : X509SignatureGenerator.CreateForECDsa((ECDsa)key);
			// The request's own name and key sign it, which makes issuer and subject the same.
			X509Certificate2 created = request.Create(request.SubjectName, generator, notBefore, notAfter, SerialBytes(serialNumber));
			// The key is attached before storing, so the store and the selection both hold the
			// private key.
			X509Certificate2 withKey = WithKey(created, key);
			AddToStore(withKey);
			cert = new NativeCertificate(withKey);
		}

		public void IssueCertificate(string certSubject, int serialNumber)
		{
			X509Certificate2 issuer = RequireCertificate();
			// Signing needs the issuer's private key; the check fails early, before a key pair is
			// generated.
			if (!issuer.HasPrivateKey) throw new EngineException(282, "The selected certificate has no private key to sign with.");
			AsymmetricAlgorithm key = NewKey();
			System.Security.Cryptography.X509Certificates.CertificateRequest request = NewRequest(certSubject, key);
			// The issued certificate is marked as not a CA.
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
			X509Certificate2 withKey = WithKey(SignWithIssuer(request, issuer, serialNumber), key);
			AddToStore(withKey);
			cert = new NativeCertificate(withKey);
		}

		public void CreateKey(string keyName)
		{
			if (string.IsNullOrEmpty(keyName)) throw new EngineException(286, "A key name is required.");
			AsymmetricAlgorithm key = NewKey();
			KeyProviderHelper.StoreKey(keyName, key.ExportPkcs8PrivateKey(), 0u, 1, "", keyAlgorithm, "");
		}

		public void DeleteKey(string keyName)
		{
			if (!KeyProviderHelper.Remove(keyName)) throw new EngineException(286, "Cannot open key container \"" + keyName + "\".");
		}

		public void DeleteCertificate()
		{
			X509Certificate2 x509 = RequireCertificate();
			if (IsSystemStore)
			{
				using (X509Store store = OpenSystemStore(OpenFlags.ReadWrite))
				{
					store.Remove(x509);
				}
			}
			else
			{
				X509Certificate2Collection all = LoadStoreCertificates();
				X509Certificate2Collection rest = new X509Certificate2Collection();
				foreach (X509Certificate2 c in all)
				{
					// Removes every copy with the same thumbprint, not just the first.
					if (!string.Equals(c.Thumbprint, x509.Thumbprint, StringComparison.OrdinalIgnoreCase)) rest.Add(c);
				}
				SaveStoreCertificates(rest);
			}
			// The selection is cleared only after the store has been rewritten without the
			// certificate.
			cert = null;
		}

		public void ExportCertificate(string certFile, string password)
		{
			X509Certificate2 x509 = RequireCertificate();
			string format = (exportFormat ?? "PFX").ToUpperInvariant();
			byte[] fileData;
			byte[] textData;
			switch (format)
			{
				case "PEM":
					textData = Encoding.ASCII.GetBytes(PemText(x509, exportPrivateKey, password));
					fileData = textData;
					break;
				case "CER":
				case "DER":
					fileData = x509.RawData;
					textData = Encoding.ASCII.GetBytes(Convert.ToBase64String(fileData));
					break;
				case "P7B":
				case "PKCS7":
					fileData = new X509Certificate2Collection(x509).Export(X509ContentType.Pkcs7);
					textData = Encoding.ASCII.GetBytes(Convert.ToBase64String(fileData));
					break;
				default:
					if (exportPrivateKey && x509.HasPrivateKey)
					{
						fileData = x509.Export(X509ContentType.Pkcs12, password ?? "");
					}
					else
					{
						fileData = new X509Certificate2Collection(x509).Export(X509ContentType.Pkcs12, password ?? "");
					}
					textData = Encoding.ASCII.GetBytes(Convert.ToBase64String(fileData));
					break;
			}
			// ExportedCert holds PEM text for PEM and Base64 for the binary formats; the file gets
			// the raw bytes.
			exportedCert = textData;
			if (!string.IsNullOrEmpty(certFile))
			{
				try
				{
					File.WriteAllBytes(certFile, fileData);
				}
				catch (IOException ex)
				{
					throw new EngineException(274, "Cannot write " + certFile + ": " + ex.Message);
				}
			}
		}

		public string GenerateCSR(string certSubject, string keyName)
		{
			AsymmetricAlgorithm key = KeyForName(keyName);
			return NewRequest(certSubject, key).CreateSigningRequestPem() + "\r\n";
		}

		public void ImportCertificate(string certFile, string password, string subject)
		{
			byte[] data;
			try
			{
				data = File.ReadAllBytes(certFile);
			}
			catch (IOException ex)
			{
				throw new EngineException(274, "Cannot open " + certFile + ": " + ex.Message);
			}
			X509Certificate2Collection imported = new X509Certificate2Collection();
			string text = TextOf(data);
			// PEM text is imported as such. Other data is tried as PKCS#12 first and then as a
			// single DER certificate.
			if (text != null && text.Contains("-----BEGIN"))
			{
				imported.ImportFromPem(text);
			}
			else
			{
				try
				{
					imported = X509CertificateLoader.LoadPkcs12Collection(data, password ?? "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
				}
				catch (CryptographicException)
				{
					imported.Add(X509CertificateLoader.LoadCertificate(data));
				}
			}
			X509Certificate2 last = null;
			foreach (X509Certificate2 c in imported)
			{
				// An empty subject or "*" matches all certificates; otherwise a case-insensitive
				// substring of the subject must match.
				if (!string.IsNullOrEmpty(subject) && subject != "*" && c.Subject.IndexOf(subject, StringComparison.OrdinalIgnoreCase) < 0) continue;
				AddToStore(c);
				// The selection becomes the last matching certificate with a private key, or the
				// first match when none has one.
				if (last == null || c.HasPrivateKey) last = c;
			}
			// Matching certificates have already been added to the store even when this throws.
			if (last == null) throw new EngineException(272, "No matching certificate found in " + certFile + ".");
			cert = new NativeCertificate(last);
		}

		public void ImportSignedCSR(byte[] signedCSR, string keyName)
		{
			string text = TextOf(signedCSR);
			X509Certificate2 signed = text != null && text.Contains("-----BEGIN") ? X509Certificate2.CreateFromPem(text) : X509CertificateLoader.LoadCertificate(signedCSR);
			// The key must be the one the CSR was made with, kept under keyName by GenerateCSR or
			// CreateKey.
			X509Certificate2 withKey = WithKey(signed, KeyFromContainer(keyName));
			AddToStore(withKey);
			cert = new NativeCertificate(withKey);
		}

		public string SignCSR(byte[] csr, int serialNumber)
		{
			X509Certificate2 issuer = RequireCertificate();
			if (!issuer.HasPrivateKey) throw new EngineException(282, "The selected certificate has no private key to sign with.");
			string text = TextOf(csr);
			// Extensions asked for in the request are copied into the issued certificate.
			System.Security.Cryptography.X509Certificates.CertificateRequest request = text != null && text.Contains("-----BEGIN")
				? System.Security.Cryptography.X509Certificates.CertificateRequest.LoadSigningRequestPem(text, HashName(), CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1)
				: System.Security.Cryptography.X509Certificates.CertificateRequest.LoadSigningRequest(csr, HashName(), CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
			X509Certificate2 signed = SignWithIssuer(request, issuer, serialNumber);
			// The signed certificate is returned as PEM only; it is not stored and the selection
			// does not change.
			return new string(PemEncoding.Write("CERTIFICATE", signed.RawData)) + "\r\n";
		}

		public string ReadCSR(string csr)
		{
			System.Security.Cryptography.X509Certificates.CertificateRequest request;
			try
			{
				// Input without a PEM header is read as Base64 of the DER request.
				request = csr != null && csr.Contains("-----BEGIN")
					? System.Security.Cryptography.X509Certificates.CertificateRequest.LoadSigningRequestPem(csr, HashName(), CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions)
					: System.Security.Cryptography.X509Certificates.CertificateRequest.LoadSigningRequest(Convert.FromBase64String(csr ?? ""), HashName(), CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
			}
			catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
			{
				throw new EngineException(280, "Invalid certificate request: " + ex.Message);
			}
			StringBuilder sb = new StringBuilder();
			sb.Append("Subject: ").Append(request.SubjectName.Name).Append("\r\n");
			sb.Append("Public key algorithm: ").Append(request.PublicKey.Oid.FriendlyName ?? request.PublicKey.Oid.Value).Append("\r\n");
			foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in request.CertificateExtensions)
			{
				sb.Append("Extension: ").Append(extension.Oid.FriendlyName ?? extension.Oid.Value).Append(" = ").Append(extension.Format(false)).Append("\r\n");
			}
			return sb.ToString();
		}

		public void ReadCertificate(string fileName)
		{
			try
			{
				cert = new NativeCertificate(File.ReadAllBytes(fileName));
			}
			catch (IOException ex)
			{
				throw new EngineException(274, "Cannot open " + fileName + ": " + ex.Message);
			}
		}

		public void SaveCertificate(string fileName)
		{
			X509Certificate2 x509 = RequireCertificate();
			try
			{
				File.WriteAllText(fileName, PemText(x509, false, null));
			}
			catch (IOException ex)
			{
				throw new EngineException(274, "Cannot write " + fileName + ": " + ex.Message);
			}
		}

		public string ListStoreCertificates()
		{
			StringBuilder sb = new StringBuilder();
			foreach (X509Certificate2 c in LoadStoreCertificates())
			{
				owner.FireCertList(Encoding.ASCII.GetBytes(new string(PemEncoding.Write("CERTIFICATE", c.RawData))), c.Subject, c.Issuer, SerialText(c), c.HasPrivateKey);
				sb.Append(c.Subject).Append("\r\n");
			}
			// Event handler errors are thrown only after every certificate has been reported.
			ThrowPendingError();
			return sb.ToString();
		}

		/// <summary>Reports one certificate of a store listing (CertificateProvider.AddForward).</summary>
		public void AddCertificate(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey)
		{
			owner.FireCertList(encoded, subject, issuer, serialNumber, hasPrivateKey);
		}

		private static readonly string[] StandardStores = { "MY", "Root", "CA", "Trust", "Disallowed", "AddressBook", "TrustedPeople", "TrustedPublisher", "AuthRoot" };

		private string ListStores(StoreLocation location)
		{
			List<string> names = new List<string>();
			foreach (string name in StandardStores)
			{
				try
				{
					using (X509Store store = new X509Store(name, location))
					{
						// OpenExistingOnly makes a missing store throw, so it is skipped instead
						// of being created by the listing.
						store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
						names.Add(name);
					}
				}
				catch (CryptographicException)
				{
				}
			}
			if (location == StoreLocation.CurrentUser)
			{
				// The user stores of .NET on Unix are directories of this folder.
				string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "corefx", "cryptography", "x509stores");
				if (Directory.Exists(folder))
				{
					foreach (string dir in Directory.GetDirectories(folder))
					{
						string name = Path.GetFileName(dir);
						// Directory names already found among the standard stores are not listed
						// twice; the comparison ignores case.
						if (!names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) names.Add(name);
					}
				}
			}
			StringBuilder sb = new StringBuilder();
			foreach (string name in names)
			{
				owner.FireStoreList(name);
				sb.Append(name).Append("\r\n");
			}
			ThrowPendingError();
			return sb.ToString();
		}

		public string ListCertificateStores() { return ListStores(StoreLocation.CurrentUser); }

		public string ListMachineStores() { return ListStores(StoreLocation.LocalMachine); }

		public string ListKeys()
		{
			StringBuilder sb = new StringBuilder();
			foreach (string name in KeyProviderHelper.GetNames())
			{
				string algorithm = "RSA";
				int length = 0;
				try
				{
					using (AsymmetricAlgorithm key = KeyFromContainer(name))
					{
						// A key that fails to load is reported as RSA with length 0 instead of
						// stopping the listing.
						algorithm = key is RSA ? "RSA" : "ECDSA";
						length = key.KeySize;
					}
				}
				catch (CryptographicException)
				{
				}
				owner.FireKeyList(name, 1, algorithm, length);
				sb.Append(name).Append('\t').Append(1).Append('\t').Append(algorithm).Append('\t').Append(length).Append("\r\n");
			}
			ThrowPendingError();
			return sb.ToString();
		}

		/// <summary>Builds the chain of the selected certificate and reports each element.</summary>
		public string ShowCertificateChain()
		{
			X509Certificate2 x509 = RequireCertificate();
			StringBuilder sb = new StringBuilder();
			using (X509Chain chain = new X509Chain())
			{
				// Revocation is not checked here; the chain is built only to show its elements.
				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				// Certificates carried with the selected certificate help build the chain when
				// they are not in the system stores.
				foreach (NativeCertificate extra in cert.GetChain())
				{
					if (extra.GetX509() != null) chain.ChainPolicy.ExtraStore.Add(extra.GetX509());
				}
				chain.Build(x509);
				foreach (X509ChainElement element in chain.ChainElements)
				{
					int info = 0;
					foreach (X509ChainStatus status in element.ChainElementStatus)
					{
						// The status flags of each element are OR-ed together. Trust status is 0
						// only when no flag is set.
						info |= (int)status.Status;
					}
					int trustStatus = info == 0 ? 0 : 1;
					X509Certificate2 c = element.Certificate;
					owner.FireCertChain(c.RawData, c.Subject, c.Issuer, SerialText(c), trustStatus, info);
					sb.Append(c.Subject).Append("\r\n");
				}
			}
			ThrowPendingError();
			return sb.ToString();
		}

		private void CheckRevocation()
		{
			X509Certificate2 x509 = RequireCertificate();
			using (X509Chain chain = new X509Chain())
			{
				chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
				chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
				// Unknown roots and expiry are ignored, so only revocation decides the outcome,
				// and only for the end certificate.
				chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreNotTimeValid;
				chain.Build(x509);
				foreach (X509ChainStatus status in chain.ChainStatus)
				{
					if ((status.Status & X509ChainStatusFlags.Revoked) != 0)
					{
						throw new EngineException(299, "The certificate has been revoked: " + status.StatusInformation);
					}
					if ((status.Status & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0)
					{
						throw new EngineException(298, "The revocation status of the certificate could not be determined: " + status.StatusInformation);
					}
				}
			}
		}

		public void CheckCRL()
		{
			// Without a CRL distribution point the check fails before any network access. Without
			// a selection, CheckRevocation reports that no certificate is selected.
			if (cert != null && cert.GetX509() != null && cert.GetCrlDistributionPoints().Count == 0)
			{
				throw new EngineException(298, "The certificate has no CRL distribution point.");
			}
			CheckRevocation();
		}

		public void CheckOCSP()
		{
			// Without an OCSP address the check fails before any network access.
			if (cert != null && cert.GetX509() != null && string.IsNullOrEmpty(cert.GetOcspUrl()))
			{
				throw new EngineException(298, "The certificate has no OCSP responder address.");
			}
			CheckRevocation();
		}
	}
}
