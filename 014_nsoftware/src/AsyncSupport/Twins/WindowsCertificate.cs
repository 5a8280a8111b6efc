using ScpIO;
using AeadCiphers;
using System;
using CertificateModel;
using FileTransfer;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.Sys.Internal.Public;

namespace FileTransfer
{
	/// <summary>
	/// The names the async half uses for members of WindowsCertificate, and the part of it the tree
	/// lacks, following its sync twin CertificateStore.
	/// </summary>
	partial class WindowsCertificate
	{

		/// <summary>Open-existing flag of the system store open call.</summary>
		private const int OpenExistingFlag = 0x4000;

		private SshException pendingEventError;

		/// <summary>Records (or, with null, clears) an error raised by an event handler during an enumeration.</summary>
		private void SetPendingEventError(SshException error) { pendingEventError = error; }

		/// <summary>Throws the error recorded by SetPendingEventError, if any.</summary>
		private void ThrowPendingEventError()
		{
			SshException error = pendingEventError;
			pendingEventError = null;
			if (error != null) throw error;
		}

		/// <summary>Public key of a certificate handle.</summary>
		private KeyMaterial GetPublicKey(IntPtr handle)
		{
			if (handle == IntPtr.Zero) return null;
			return new CertificateHandle(CertLib.GetDEREncoded(handle)).GetPublicKey();
		}

		/// <summary>The certificate of the store that matches name: DER, or PKCS#12 with its key when includePrivateKey is set.</summary>
		private byte[] ExportCertificate(string name, bool includePrivateKey)
		{
			IntPtr handle = CertLib.FindCert(StoreHandle, name, null, false);
			if (handle == IntPtr.Zero) throw new SshException(272, "No matching certificate found in the certificate store.");
			X509Certificate2 x509 = CertLib.Cert(handle).Certificate;
			if (includePrivateKey && x509.HasPrivateKey) return x509.Export(X509ContentType.Pkcs12, Password ?? "");
			return x509.RawData;
		}

		/// <summary>The handle of the store certificate whose subject matches, IntPtr.Zero when none.</summary>
		private IntPtr FindHandleBySubject(string subject)
		{
			if (StoreHandle == IntPtr.Zero) return IntPtr.Zero;
			return CertLib.FindCert(StoreHandle, subject, null, false);
		}

		/// <summary>Store certificate handles belong to the store, so there is nothing to keep or release.</summary>
		public override void SetNativeHandle(IntPtr handle)
		{
		}

		/// <summary>
		/// Creates a certificate with a new key of keyAlgorithm and adds it to the store:
		/// self-signed, or issued by the issuer certificate ConfigureChannel set (which must carry
		/// its private key).
		/// </summary>
		private void CreateCertificate(string subject, int serialNumber, int startDays, int validityDays, string hashAlgorithm, int keySize, bool selfSigned, string keyAlgorithm)
		{
			KeyHandle key = CertificateBuilder.CreateKeyHandle(string.IsNullOrEmpty(keyAlgorithm) ? "RSA" : keyAlgorithm, keySize);
			CertificateHandle issuer = selfSigned ? null : _certificateManager;
			string signatureHash = string.IsNullOrEmpty(hashAlgorithm) ? (CipherTransform.PreferSha1() ? "SHA1" : "SHA256") : hashAlgorithm;
			CertificateRequest certificate = CertificateBuilder.BuildCertificate(key, subject, serialNumber, startDays, validityDays <= 0 ? 365 : validityDays, issuer, null, signatureHash);
			byte[] pfx = CertificateBuilder.ExportPfx(certificate, "", key, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
			X509Certificate2 withKey = X509CertificateLoader.LoadPkcs12(pfx, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
			IntPtr handle = CertLib.NewCert(withKey, null);
			CertLib.AddCertificateToStore(StoreHandle, handle, 3);
			_certContext = handle;
		}
	}
}
