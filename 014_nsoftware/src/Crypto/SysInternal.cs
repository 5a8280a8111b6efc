using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AeadCiphers;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>Error of the platform certificate layer.</summary>
	internal class NSSystemException : Exception
	{
		public NSSystemException(string message) : base(message) { }
		public NSSystemException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>Error of a platform decode call; the message is the last error.</summary>
	internal class CSystemException : Exception
	{
		public CSystemException() : base(NSSystem.FormatLastError()) { }
	}

	/// <summary>Last error text of the platform certificate layer.</summary>
	internal static class NSSystem
	{
		/// <summary>
		/// Each thread keeps its own last error, so the exception must be built on the thread that
		/// failed.
		/// </summary>
		[ThreadStatic] internal static string LastError;

		public static string FormatLastError()
		{
			// An empty or null last error falls back to a generic message.
			return string.IsNullOrEmpty(LastError) ? "The operation failed." : LastError;
		}
	}

	/// <summary>CRYPTOAPI_BLOB: length and unmanaged data.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct CRYPT_BLOB
	{
		public int cbData;
		public IntPtr pbData;

		internal static CRYPT_BLOB From(byte[] data)
		{
			CRYPT_BLOB blob = new CRYPT_BLOB();
			// Null or empty input gives a zero blob with no allocation.
			if (data == null || data.Length == 0) return blob;
			blob.cbData = data.Length;
			// The copy lives in unmanaged memory from AllocHGlobal; releasing it is up to whoever
			// holds the blob.
			blob.pbData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, blob.pbData, data.Length);
			return blob;
		}

		internal byte[] ToArray()
		{
			byte[] data = new byte[cbData];
			// A zero length or null pointer yields an empty array.
			if (cbData > 0 && pbData != IntPtr.Zero) Marshal.Copy(pbData, data, 0, cbData);
			return data;
		}
	}

	/// <summary>CRYPT_ALGORITHM_IDENTIFIER.</summary>
	internal struct CRYPT_ALGORITHM_IDENTIFIER
	{
		public string pszObjId;
		public CRYPT_BLOB Parameters;
	}

	/// <summary>FILETIME.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct MYFILETIME
	{
		public uint dwLowDateTime;
		public uint dwHighDateTime;

		internal DateTime ToDateTime()
		{
			// The low half is a uint, so it is not sign-extended into the high bits. For example,
			// high 1 and low 0 give 4294967296 ticks of 100 ns after 1601-01-01 UTC.
			long value = ((long)dwHighDateTime << 32) | dwLowDateTime;
			return DateTime.FromFileTimeUtc(value);
		}
	}

	/// <summary>SYSTEMTIME.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SYSTEMTIME
	{
		public short wYear;
		public short wMonth;
		public short wDayOfWeek;
		public short wDay;
		public short wHour;
		public short wMinute;
		public short wSecond;
		public short wMilliseconds;
	}

	/// <summary>CERT_INFO: the to-be-signed part of a certificate. The public key is DER SubjectPublicKeyInfo.</summary>
	internal struct CERT_INFO
	{
		public uint dwVersion;
		public CRYPT_BLOB SerialNumber;
		public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
		public CRYPT_BLOB Issuer;
		public MYFILETIME NotBefore;
		public MYFILETIME NotAfter;
		public CRYPT_BLOB Subject;
		public CRYPT_BLOB SubjectPublicKeyInfo;
		public int cExtension;
	}

	/// <summary>CERT_REQUEST_INFO: subject and public key of a PKCS#10 request.</summary>
	internal struct CERT_REQUEST_INFO
	{
		public uint dwVersion;
		public CRYPT_BLOB Subject;
		public CRYPT_BLOB SubjectPublicKeyInfo;
	}

	/// <summary>Time conversion.</summary>
	internal static class RtlLib
	{
		public static bool SystemTimeToFileTime(ref SYSTEMTIME time, ref MYFILETIME fileTime)
		{
			// Invalid fields, such as month 0, make the DateTime constructor throw, so the method
			// either throws or returns true.
			DateTime value = new DateTime(time.wYear, time.wMonth, time.wDay, time.wHour, time.wMinute, time.wSecond, time.wMilliseconds, DateTimeKind.Utc);
			long ft = value.ToFileTimeUtc();
			// The 64-bit tick count is split back into the two 32-bit halves that ToDateTime joins
			// again.
			fileTime.dwLowDateTime = (uint)ft;
			fileTime.dwHighDateTime = (uint)(ft >> 32);
			return true;
		}
	}

	/// <summary>
	/// Managed certificate-store layer (the native library's store, context and extension
	/// handles) on X509Store and X509Certificate2.
	/// </summary>
	internal static class CertLib
	{
		internal sealed class StoreState
		{
			public X509Store Store;
			public List<IntPtr> Certificates = new List<IntPtr>();
		}

		internal sealed class CertState
		{
			public X509Certificate2 Certificate;
			public StoreState Store;
			public string Container = "";
			public string Provider = "";
		}

		internal sealed class ExtensionState
		{
			public System.Security.Cryptography.X509Certificates.X509Extension Extension;
			public int Index;
			public IntPtr Owner;
		}

		internal static IntPtr NewCert(X509Certificate2 certificate, StoreState store)
		{
			return BCryptNative.Register(new CertState { Certificate = certificate, Store = store });
		}

		internal static CertState Cert(IntPtr handle)
		{
			CertState state = BCryptNative.Lookup<CertState>(handle);
			if (state == null) throw new NSSystemException("Invalid certificate handle.");
			return state;
		}

		internal static StoreState Store(IntPtr handle)
		{
			StoreState state = BCryptNative.Lookup<StoreState>(handle);
			if (state == null) throw new NSSystemException("Invalid store handle.");
			return state;
		}

		internal static IntPtr OpenSystemStore(string name, StoreLocation location, bool readOnly)
		{
			StoreState state = new StoreState();
			try
			{
				// An empty name opens the "MY" store.
				state.Store = new X509Store(string.IsNullOrEmpty(name) ? "MY" : name, location);
				// With read-only access the store must already exist; read-write may create it.
				state.Store.Open(readOnly ? OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly : OpenFlags.ReadWrite);
				// The handle list is a snapshot taken at open time, and later changes to the
				// system store are not reflected in it.
				foreach (X509Certificate2 certificate in state.Store.Certificates)
				{
					state.Certificates.Add(NewCert(certificate, state));
				}
			}
			catch (CryptographicException ex)
			{
				throw new NSSystemException("Cannot open certificate store \"" + name + "\": " + ex.Message, ex);
			}
			return BCryptNative.Register(state);
		}

		public static IntPtr OpenPFXStore(byte[] pfx, string password, uint flags)
		{
			StoreState state = new StoreState();
			try
			{
				// Keys are loaded as exportable.
				X509Certificate2Collection collection = X509CertificateLoader.LoadPkcs12Collection(pfx, password, X509KeyStorageFlags.Exportable);
				foreach (X509Certificate2 certificate in collection)
				{
					state.Certificates.Add(NewCert(certificate, state));
				}
			}
			catch (CryptographicException ex)
			{
				throw new NSSystemException(ex.Message, ex);
			}
			return BCryptNative.Register(state);
		}

		public static IntPtr FindCertThumbprint(IntPtr store, byte[] hash)
		{
			foreach (IntPtr handle in Store(store).Certificates)
			{
				byte[] thumb = Cert(handle).Certificate.GetCertHash();
				if (hash != null && ByteQueue2.BytesEqual(thumb, hash)) return handle;
			}
			return IntPtr.Zero;
		}

		public static IntPtr FindCertIssuer(IntPtr store, string issuer, string serialNumber)
		{
			// Spaces, colons and leading zeros are stripped from both sides, so "00:1A 2B" matches
			// a certificate whose serial is "1A2B". A null serialNumber throws here.
			string wantedSerial = serialNumber.Replace(" ", "").Replace(":", "").TrimStart('0');
			foreach (IntPtr handle in Store(store).Certificates)
			{
				X509Certificate2 c = Cert(handle).Certificate;
				if (string.Equals(c.SerialNumber.TrimStart('0'), wantedSerial, StringComparison.OrdinalIgnoreCase)
					&& (c.Issuer.IndexOf(issuer, StringComparison.OrdinalIgnoreCase) >= 0 || issuer.IndexOf(c.Issuer, StringComparison.OrdinalIgnoreCase) >= 0))
				{
					return handle;
				}
			}
			return IntPtr.Zero;
		}

		/// <summary>By alias ("*" or empty for the first, else part of the subject or the friendly name) or by public key.</summary>
		public static IntPtr FindCert(IntPtr store, string alias, byte[] keyData, bool pfx)
		{
			foreach (IntPtr handle in Store(store).Certificates)
			{
				X509Certificate2 c = Cert(handle).Certificate;
				if (keyData != null && keyData.Length > 0)
				{
					// When keyData is given, the alias is ignored and the bytes must equal either
					// the raw public key or the whole DER certificate.
					if (ByteQueue2.BytesEqual(c.PublicKey.EncodedKeyValue.RawData, keyData) || ByteQueue2.BytesEqual(c.RawData, keyData)) return handle;
					continue;
				}
				// A null, empty or "*" alias returns the first certificate in the order captured
				// when the store was opened.
				if (string.IsNullOrEmpty(alias) || alias == "*") return handle;
				if (c.Subject.IndexOf(alias, StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(c.FriendlyName, alias, StringComparison.OrdinalIgnoreCase)) return handle;
			}
			return IntPtr.Zero;
		}

		public static byte[] GetDEREncoded(IntPtr cert) { return Cert(cert).Certificate.RawData; }

		private static string FormatTime(DateTime time)
		{
			// Invariant culture keeps the month abbreviation English whatever the thread culture
			// is.
			return time.ToUniversalTime().ToString("dd-MMM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
		}

		public static string GetEffectiveDate(IntPtr cert) { return FormatTime(Cert(cert).Certificate.NotBefore); }
		public static string GetExpirationDate(IntPtr cert) { return FormatTime(Cert(cert).Certificate.NotAfter); }
		public static string GetIssuer(IntPtr cert) { return Cert(cert).Certificate.Issuer; }
		public static byte[] GetIssuerAsn(IntPtr cert) { return Cert(cert).Certificate.IssuerName.RawData; }
		public static string GetSubject(IntPtr cert) { return Cert(cert).Certificate.Subject; }
		public static byte[] GetSubjectAsn(IntPtr cert) { return Cert(cert).Certificate.SubjectName.RawData; }
		public static string GetSerialNumber(IntPtr cert) { return Cert(cert).Certificate.SerialNumber; }
		public static string GetSignatureAlgorithm(IntPtr cert) { Oid oid = Cert(cert).Certificate.SignatureAlgorithm; return oid.FriendlyName ?? oid.Value; }
		public static int GetVersion(IntPtr cert) { return Cert(cert).Certificate.Version; }
		public static string GetFriendlyName(IntPtr cert) { return Cert(cert).Certificate.FriendlyName ?? ""; }

		public static string GetPublicKeyAlgorithm(IntPtr cert)
		{
			Oid oid = Cert(cert).Certificate.PublicKey.Oid;
			return oid.FriendlyName ?? oid.Value;
		}

		public static int GetPublicKeyLength(IntPtr cert)
		{
			X509Certificate2 c = Cert(cert).Certificate;
			using (RSA rsa = c.GetRSAPublicKey()) if (rsa != null) return rsa.KeySize;
			using (ECDsa ec = c.GetECDsaPublicKey()) if (ec != null) return ec.KeySize;
			using (DSA dsa = c.GetDSAPublicKey()) if (dsa != null) return dsa.KeySize;
			// Key types other than RSA, ECDsa and DSA fall back to eight bits per byte of the
			// encoded key; for example, a 32-byte key reports 256.
			return c.PublicKey.EncodedKeyValue.RawData.Length * 8;
		}

		public static int GetExtensionCount(IntPtr cert) { return Cert(cert).Certificate.Extensions.Count; }

		/// <summary>The extension after previous (IntPtr.Zero for the first).</summary>
		public static IntPtr GetNextExtension(IntPtr cert, IntPtr previous)
		{
			int index = 0;
			ExtensionState before = BCryptNative.Lookup<ExtensionState>(previous);
			// The next index comes from the previous handle's own Index. Each call registers a new
			// handle, even for an extension already returned.
			if (before != null) index = before.Index + 1;
			X509ExtensionCollection extensions = Cert(cert).Certificate.Extensions;
			if (index >= extensions.Count) return IntPtr.Zero;
			// The owner handle is recorded but not checked when the extension is read.
			return BCryptNative.Register(new ExtensionState { Extension = extensions[index], Index = index, Owner = cert });
		}

		private static ExtensionState Extension(IntPtr handle)
		{
			ExtensionState state = BCryptNative.Lookup<ExtensionState>(handle);
			if (state == null) throw new NSSystemException("Invalid extension handle.");
			return state;
		}

		public static string GetExtensionOid(IntPtr extension) { return Extension(extension).Extension.Oid.Value; }
		public static byte[] GetExtensionValue(IntPtr extension) { return Extension(extension).Extension.RawData; }
		public static bool GetExtensionCritical(IntPtr extension) { return Extension(extension).Extension.Critical; }

		public static string GetPrivateKeyContainer(IntPtr cert)
		{
			CertState state = Cert(cert);
			// The container name is filled in lazily from the thumbprint, only when there is a
			// private key. It is cached in the state, and an explicit name set through
			// CertSetCertificateContextProperty takes precedence.
			if (state.Container.Length == 0 && state.Certificate.HasPrivateKey)
			{
				state.Container = state.Certificate.Thumbprint;
			}
			return state.Container;
		}

		public static void AddCertificateToStore(IntPtr store, IntPtr cert, int disposition)
		{
			StoreState s = Store(store);
			CertState c = Cert(cert);
			foreach (IntPtr existing in s.Certificates)
			{
				// Duplicates are matched by thumbprint. Disposition 1 refuses a duplicate, and any
				// other value drops the old handle from the list. The break matters because the
				// list is modified while it is being enumerated.
				if (Cert(existing).Certificate.Thumbprint == c.Certificate.Thumbprint)
				{
					if (disposition == 1) throw new NSSystemException("The certificate already exists in the store.");
					s.Certificates.Remove(existing);
					break;
				}
			}
			try
			{
				// A store opened from PFX data has no X509Store, so in that case the certificate
				// is only added to the in-memory list.
				if (s.Store != null) s.Store.Add(c.Certificate);
			}
			catch (CryptographicException ex)
			{
				throw new NSSystemException(ex.Message, ex);
			}
			// The owning store is recorded so that CertDeleteCertificateFromStore can unlink the
			// certificate later.
			c.Store = s;
			s.Certificates.Add(cert);
		}

		public static void AddEncodedCertToStore(IntPtr store, byte[] encoded, int disposition, ref IntPtr cert)
		{
			X509Certificate2 certificate;
			try
			{
				certificate = X509CertificateLoader.LoadCertificate(encoded);
			}
			catch (CryptographicException ex)
			{
				throw new NSSystemException(ex.Message, ex);
			}
			cert = NewCert(certificate, null);
			AddCertificateToStore(store, cert, disposition);
		}
	}

	/// <summary>CryptoAPI-style entry points of the managed certificate layer.</summary>
	internal static class WinSSL
	{
		private const int KeySpecPropertyId = 6;

		public static IntPtr CertCreateCertificateContext(int encoding, byte[] data, int length)
		{
			try
			{
				byte[] der = new byte[length];
				Array.Copy(data, der, length);
				return CertLib.NewCert(X509CertificateLoader.LoadCertificate(der), null);
			}
			catch (CryptographicException ex)
			{
				NSSystem.LastError = ex.Message;
				return IntPtr.Zero;
			}
		}

		/// <summary>Only the key-spec property (6) is known: 4 bytes when the certificate has a private key.</summary>
		public static bool CertGetCertificateContextProperty(IntPtr cert, int propertyId, IntPtr data, ref int size)
		{
			CertLib.CertState state = BCryptNative.Lookup<CertLib.CertState>(cert);
			if (state == null || propertyId != KeySpecPropertyId || !state.Certificate.HasPrivateKey)
			{
				size = 0;
				return false;
			}
			// The value is written only when a buffer of at least 4 bytes is supplied, and size is
			// always set to 4. This lets a caller first pass IntPtr.Zero to learn the size.
			if (data != IntPtr.Zero && size >= 4) Marshal.WriteInt32(data, 1);
			size = 4;
			return true;
		}

		public static IntPtr CertFindCertificateInStore(IntPtr store, int encoding, int flags, int findType, IntPtr findParameter, IntPtr previous)
		{
			List<IntPtr> list = CertLib.Store(store).Certificates;
			// findType and findParameter are not used, so this walks every certificate in list
			// order. A previous handle that is not in the list gives IndexOf -1, which becomes 0,
			// and is answered with IntPtr.Zero rather than a restart from the beginning.
			int index = previous == IntPtr.Zero ? 0 : list.IndexOf(previous) + 1;
			if (previous != IntPtr.Zero && index == 0) return IntPtr.Zero;
			return index >= list.Count ? IntPtr.Zero : list[index];
		}

		public static bool CertDeleteCertificateFromStore(IntPtr cert)
		{
			CertLib.CertState state = BCryptNative.Lookup<CertLib.CertState>(cert);
			if (state == null || state.Store == null) return false;
			try
			{
				if (state.Store.Store != null) state.Store.Store.Remove(state.Certificate);
			}
			catch (CryptographicException ex)
			{
				NSSystem.LastError = ex.Message;
				return false;
			}
			// The store link is cleared only after the platform removal succeeds. On failure the
			// handle stays listed and LastError holds the message.
			state.Store.Certificates.Remove(cert);
			state.Store = null;
			return true;
		}

		/// <summary>Type 4 (X509_CERT_REQUEST_TO_BE_SIGNED): the request is kept as DER for CertMgrLib.SetCSR.</summary>
		public static bool CryptDecodeObject(int encoding, int structType, byte[] encoded, int encodedLength, int flags, byte[] output, ref int size)
		{
			try
			{
				// Only the first DER element must parse. The input is then copied to output
				// unchanged, for SetCSR to read.
				System.Formats.Asn1.AsnReader reader = new System.Formats.Asn1.AsnReader(encoded, System.Formats.Asn1.AsnEncodingRules.DER);
				reader.ReadEncodedValue();
			}
			catch (System.Formats.Asn1.AsnContentException ex)
			{
				NSSystem.LastError = ex.Message;
				return false;
			}
			// When output is too small, size is left unchanged.
			if (encoded.Length > output.Length)
			{
				NSSystem.LastError = "More data is available.";
				return false;
			}
			Array.Copy(encoded, output, encoded.Length);
			size = encoded.Length;
			return true;
		}

		/// <summary>A key handle for the certificate's private key.</summary>
		public static bool CryptAcquireCertificatePrivateKey(IntPtr cert, int flags, ref IntPtr keyProvider, ref int keySpec, ref bool callerFree)
		{
			CertLib.CertState state = BCryptNative.Lookup<CertLib.CertState>(cert);
			if (state == null || !state.Certificate.HasPrivateKey) return false;
			// The key handle is the certificate object itself; CryptSignAndEncodeCertificate looks
			// it up under that type.
			keyProvider = BCryptNative.Register(state.Certificate);
			keySpec = 1;
			callerFree = true;
			return true;
		}
	}

	/// <summary>Certificate creation and signing for the certificate store.</summary>
	internal static class CertMgrLib
	{
		public static void CertSetCertificateContextProperty(string container, string provider, uint flags, int keySpec, IntPtr cert)
		{
			CertLib.CertState state = CertLib.Cert(cert);
			state.Container = container ?? "";
			state.Provider = provider ?? "";
		}

		public static void SetCertInfoSignatureAlg(byte[] oid, ref CERT_INFO info)
		{
			// The OID bytes are ASCII and may end in NUL padding, for example
			// "1.2.840.113549.1.1.11\0", which becomes "1.2.840.113549.1.1.11".
			info.SignatureAlgorithm.pszObjId = Encoding.ASCII.GetString(oid).TrimEnd('\0');
		}

		public static IntPtr GetCertInfo(IntPtr cert)
		{
			// The certificate handle doubles as its info handle; an unknown handle gives
			// IntPtr.Zero.
			return BCryptNative.Lookup<CertLib.CertState>(cert) == null ? IntPtr.Zero : cert;
		}

		/// <summary>The issuer of new certificates: this certificate's subject name.</summary>
		public static CRYPT_BLOB GetIssuerBlob(IntPtr cert)
		{
			return CRYPT_BLOB.From(CertLib.Cert(cert).Certificate.SubjectName.RawData);
		}

		/// <summary>Subject and public key of a DER PKCS#10 request.</summary>
		public static CERT_REQUEST_INFO SetCSR(byte[] buffer)
		{
			System.Formats.Asn1.AsnReader reader = new System.Formats.Asn1.AsnReader(buffer, System.Formats.Asn1.AsnEncodingRules.DER);
			System.Formats.Asn1.AsnReader request = reader.ReadSequence();
			System.Formats.Asn1.AsnReader info = request.ReadSequence();
			CERT_REQUEST_INFO result = new CERT_REQUEST_INFO();
			result.dwVersion = (uint)(int)info.ReadInteger();
			// Subject and SubjectPublicKeyInfo are kept as whole DER elements, tag and length
			// included, because CryptSignAndEncodeCertificate parses them as such. The request
			// attributes after them are not read.
			result.Subject = CRYPT_BLOB.From(info.ReadEncodedValue().ToArray());
			result.SubjectPublicKeyInfo = CRYPT_BLOB.From(info.ReadEncodedValue().ToArray());
			return result;
		}

		/// <summary>Builds and signs the certificate described by info with the issuer's key (from WinSSL.CryptAcquireCertificatePrivateKey).</summary>
		public static void CryptSignAndEncodeCertificate(IntPtr keyProvider, int keySpec, CERT_INFO info, CRYPT_ALGORITHM_IDENTIFIER algorithm, byte[] output, ref int size)
		{
			X509Certificate2 issuer = BCryptNative.Lookup<X509Certificate2>(keyProvider);
			if (issuer == null) throw new NSSystemException("Invalid key handle.");
			PublicKey publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(info.SubjectPublicKeyInfo.ToArray(), out _);
			X500DistinguishedName subject = new X500DistinguishedName(info.Subject.ToArray());
			// Unlisted signature OIDs, including SHA-256 ones, use SHA-256.
			HashAlgorithmName hash = HashFromSignatureOid(algorithm.pszObjId);
			System.Security.Cryptography.X509Certificates.CertificateRequest request = new System.Security.Cryptography.X509Certificates.CertificateRequest(subject, publicKey, hash);
			X509SignatureGenerator generator;
			// An RSA issuer key takes precedence and signs with PKCS#1 v1.5 padding; otherwise an
			// ECDsa key is required.
			RSA rsa = issuer.GetRSAPrivateKey();
			if (rsa != null)
			{
				generator = X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1);
			}
			else
			{
				ECDsa ecdsa = issuer.GetECDsaPrivateKey();
				if (ecdsa == null) throw new NSSystemException("The issuer key type is not supported.");
				generator = X509SignatureGenerator.CreateForECDsa(ecdsa);
			}
			byte[] serial = info.SerialNumber.ToArray();
			// The blob holds the serial least significant byte first, as CryptoAPI lays it out,
			// while CertificateRequest.Create takes big-endian bytes; for example, blob bytes 01
			// 02 become serial 0x0201. ToArray returns a copy, so the blob itself keeps its order.
			Array.Reverse(serial);
			// The issuer name comes from the issuer certificate, not from info.Issuer. The
			// validity bounds are UTC.
			using (X509Certificate2 created = request.Create(issuer.SubjectName, generator, info.NotBefore.ToDateTime(), info.NotAfter.ToDateTime(), serial))
			{
				byte[] der = created.RawData;
				// When the buffer is too small this throws before copying, and size keeps its old
				// value.
				if (der.Length > output.Length) throw new NSSystemException("The output buffer is too small.");
				Array.Copy(der, output, der.Length);
				size = der.Length;
			}
		}

		private static HashAlgorithmName HashFromSignatureOid(string oid)
		{
			switch (oid)
			{
				case "1.2.840.113549.1.1.4": return HashAlgorithmName.MD5;
				case "1.2.840.113549.1.1.5": return HashAlgorithmName.SHA1;
				case "1.2.840.113549.1.1.12": return HashAlgorithmName.SHA384;
				case "1.2.840.113549.1.1.13": return HashAlgorithmName.SHA512;
				default: return HashAlgorithmName.SHA256;
			}
		}
	}

	/// <summary>Platform trust evaluation (the macOS Security framework on Apple systems; X509Chain here).</summary>
	internal static class CFLib
	{
		public static bool IsCFAvailable()
		{
			return OperatingSystem.IsMacOS();
		}

		/// <summary>0 when the chain (leaf first, DER) builds to a trusted root, 1 otherwise.</summary>
		public static int ClientTrustEvaluate(byte[][] chain)
		{
			// A null or empty chain counts as untrusted.
			if (chain == null || chain.Length == 0) return 1;
			using (X509Chain builder = new X509Chain())
			{
				// Entries after the first are offered only as intermediates. Trust still has to
				// end at a root the platform trusts.
				for (int i = 1; i < chain.Length; i++) builder.ChainPolicy.ExtraStore.Add(X509CertificateLoader.LoadCertificate(chain[i]));
				// Revocation is not checked, so a revoked certificate can still evaluate to 0.
				builder.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
				return builder.Build(X509CertificateLoader.LoadCertificate(chain[0])) ? 0 : 1;
			}
		}
	}

	/// <summary>
	/// Kerberos (GSS-API) security context on System.Net.Security.NegotiateAuthentication with
	/// the Kerberos package. The credential-cache settings are process wide.
	/// </summary>
	internal class Kerberos : IDisposable
	{
		private static bool cacheCredentials = true;
		private static int credentialExpiration;

		private string protocol = "Kerberos";
		private System.Net.NetworkCredential credential = System.Net.CredentialCache.DefaultNetworkCredentials;
		private System.Net.Security.NegotiateAuthentication context;
		private string principal = "";

		public static void SetCacheCredentials(bool cache) { cacheCredentials = cache; }
		public static bool GetCacheCredentials() { return cacheCredentials; }
		public static void ReleaseCachedCredentials() { }
		public static int GetCredentialExpiration() { return credentialExpiration; }
		public static void SetCredentialExpiration(int expiration) { credentialExpiration = expiration; }

		public bool IsKerberos() { return string.Equals(protocol, "Kerberos", StringComparison.OrdinalIgnoreCase); }
		public void SetProtocol(string value) { protocol = string.IsNullOrEmpty(value) ? "Kerberos" : value; }

		public void SetCredentials(string user, string password, string domain)
		{
			credential = string.IsNullOrEmpty(user) ? System.Net.CredentialCache.DefaultNetworkCredentials : new System.Net.NetworkCredential(user, password, domain);
		}

		public void AcquireCredentials(string principalName, bool inbound)
		{
			principal = principalName ?? "";
		}

		public string GetUserName()
		{
			return context != null && context.IsAuthenticated && context.RemoteIdentity != null ? context.RemoteIdentity.Name : credential.UserName;
		}

		public IntPtr GetTokenHandle() { return IntPtr.Zero; }
		public void CloseTokenHandle(IntPtr handle) { }

		/// <summary>One step of the security-context exchange; true when the context is complete.</summary>
		public bool Authenticate(string target, bool delegateCredentials, bool mutual, byte[] inputToken, out byte[] outputToken)
		{
			// Options are fixed when the first step creates the context. Later SetCredentials or
			// SetProtocol calls apply only after Dispose.
			if (context == null)
			{
				System.Net.Security.NegotiateAuthenticationClientOptions options = new System.Net.Security.NegotiateAuthenticationClientOptions
				{
					Package = IsKerberos() ? "Kerberos" : protocol,
					Credential = credential,
					TargetName = target,
					RequiredProtectionLevel = System.Net.Security.ProtectionLevel.Sign,
					AllowedImpersonationLevel = delegateCredentials ? System.Security.Principal.TokenImpersonationLevel.Delegation : System.Security.Principal.TokenImpersonationLevel.Identification,
					RequireMutualAuthentication = mutual
				};
				context = new System.Net.Security.NegotiateAuthentication(options);
			}
			System.Net.Security.NegotiateAuthenticationStatusCode status;
			outputToken = context.GetOutgoingBlob(inputToken, out status);
			// Any status other than Completed or ContinueNeeded ends the exchange with an
			// exception.
			if (status != System.Net.Security.NegotiateAuthenticationStatusCode.Completed && status != System.Net.Security.NegotiateAuthenticationStatusCode.ContinueNeeded)
			{
				throw new NSSystemException("Kerberos authentication failed: " + status + ".");
			}
			// Callers always get an array, which is empty when there is nothing to send.
			if (outputToken == null) outputToken = new byte[0];
			return status == System.Net.Security.NegotiateAuthenticationStatusCode.Completed;
		}

		public byte[] Sign(byte[] data)
		{
			System.Buffers.ArrayBufferWriter<byte> writer = new System.Buffers.ArrayBufferWriter<byte>();
			// Sign and VerifySignature need a context created by Authenticate first.
			context.ComputeIntegrityCheck(data, writer);
			return writer.WrittenSpan.ToArray();
		}

		public void VerifySignature(byte[] data, byte[] signature)
		{
			if (!context.VerifyIntegrityCheck(data, signature)) throw new NSSystemException("Kerberos signature verification failed.");
		}

		public string GetDefaultRealm(string host)
		{
			// The realm is everything after the first dot, upper-cased; "srv.corp.local" gives
			// "CORP.LOCAL", and a name without a dot gives "".
			int dot = host == null ? -1 : host.IndexOf('.');
			return dot < 0 ? "" : host.Substring(dot + 1).ToUpperInvariant();
		}

		public void Dispose()
		{
			// Calling Dispose more than once is harmless, and the next Authenticate starts a fresh
			// context.
			if (context != null) context.Dispose();
			context = null;
		}
	}
}

namespace AeadCiphers
{
	/// <summary>System certificate stores by name (flags 65536 current user, 131072 local machine, 32768 read-only).</summary>
	internal static class StoreNative
	{
		public static IntPtr OpenSystemStore(int flags, string storeName)
		{
			// If the local-machine bit is set, it wins; every other case uses the current user.
			StoreLocation location = (flags & 131072) != 0 ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
			return nsoftware.Sys.Internal.Public.CertLib.OpenSystemStore(storeName, location, (flags & 32768) != 0);
		}
	}

	/// <summary>
	/// Key containers of the platform key storage provider: a process-wide table of exported
	/// PKCS#8 key blobs by container name (CNG key storage is Windows-only).
	/// </summary>
	internal static partial class KeyProviderHelper
	{
		/// <summary>
		/// Container names compare case-insensitively, so "Key1" and "KEY1" name the same blob.
		/// </summary>
		private static readonly Dictionary<string, byte[]> containers = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Exports the key of a container.</summary>
		public static byte[] ExportKey(string container, string provider, string algorithm, string option)
		{
			lock (containers)
			{
				byte[] blob;
				// A null or unknown name fails with engine error 286.
				if (container == null || !containers.TryGetValue(container, out blob))
				{
					throw new EngineException(286, "Cannot open key container \"" + container + "\".");
				}
				// A clone is returned so that callers cannot change the stored blob.
				return (byte[])blob.Clone();
			}
		}

		/// <summary>Names of the containers, sorted.</summary>
		public static string[] GetNames()
		{
			lock (containers)
			{
				List<string> names = new List<string>(containers.Keys);
				names.Sort(StringComparer.OrdinalIgnoreCase);
				return names.ToArray();
			}
		}

		public static bool Contains(string container)
		{
			lock (containers) return container != null && containers.ContainsKey(container);
		}

		public static bool Remove(string container)
		{
			lock (containers) return container != null && containers.Remove(container);
		}

		/// <summary>Stores a key blob under a container name.</summary>
		public static void StoreKey(string container, byte[] keyBlob, uint keyFlags, int keySpec, string provider, string algorithm, string password)
		{
			lock (containers)
			{
				// An existing container is overwritten. The stored blob is a copy, so later
				// changes to keyBlob do not reach it.
				containers[container] = (byte[])keyBlob.Clone();
			}
		}
	}
}
