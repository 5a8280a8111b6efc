using AeadCiphers;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The part of CertificateBuilder its other parts call but the tree lacks: the certificate
	/// list cache, the cipher lock, the distinguished-name comparisons, signature and chain checks
	/// and the key helpers. Each is the sync twin's (PkcsCertificates) member of the same role.
	/// </summary>
	internal partial class CertificateBuilder
	{
		/// <summary>Certificate lists of the system stores and CA files, by name (also the lock of LoadCertificatesFromFiles).</summary>
		private static readonly CertificateCache certificateCache = new CertificateCache();

		/// <summary>Serializes the cipher setup and transform of EncryptKeyData.</summary>
		private static readonly object cryptoLock = new object();

		/// <summary>Text of a certificate name as the sync half's parsed certificates hold it (see EncodeBlockText).</summary>
		public static string EncodeBlockText(string name) { return PkcsCertificates.NameToString(name); }
		public static string EncodeBlockWithFlag(string name, bool flag) { return PkcsCertificates.NameToX500(name, flag); }

		public static string NormalizeDistinguishedName(string name) { return PkcsCertificates.NormalizeDistinguishedName(name); }
		public static bool ContainsDistinguishedName(string name, string pattern) { return PkcsCertificates.ContainsDistinguishedName(name, pattern); }
		public static bool EqualsDistinguishedName(string first, string second) { return PkcsCertificates.EqualsDistinguishedName(first, second); }

		/// <summary>Whether certificate (DER or PEM) is signed by the key of issuerCertificate.</summary>
		public static bool VerifyPfxPassword(byte[] certificate, byte[] issuerCertificate) { return PkcsCertificates.VerifyCertificateSignature(certificate, issuerCertificate); }
		public static bool VerifySignedCertificate(CertificateRequest certificate, CertificateHandle issuer) { return PkcsCertificates.VerifySignedCertificate(certificate, issuer); }
		private static void VerifyWindowsChain(byte[] certificate, ref int status, ref int detail) { PkcsCertificates.CheckPlatformChain(certificate, ref status, ref detail); }

		private static byte[] PadWithLeadingZero(byte[] value) { return PkcsCertificates.PadPositiveInteger(value); }
		public static string ExportPublicKeyPem(KeyHandle key) { return PkcsCertificates.ExportPublicKeyPem(key); }
		public static void SetKeyParameters(KeyHandle key, KeyParametersBase keyParameters) { PkcsCertificates.LoadKey(key, keyParameters); }
		public static KeyFactory GetKeyFactory(string algorithm) { return PkcsCertificates.GetKeyFactory(algorithm); }
		public static void LoadKey(KeyHandle key, byte keyType, byte[] pkcs8) { PkcsCertificates.ImportKey(key, keyType, pkcs8); }
		public static KeyParametersBase CreateKey(KeyHandle key, string subjectFilter) { return PkcsCertificates.LoadKey(key, subjectFilter); }
		public static KeyHandle CreateKeyHandle(string keyAlgorithm, int keySize) { return PkcsCertificates.GenerateKey(keyAlgorithm, keySize); }

		/// <summary>Orders the records so that every issuer comes before the certificates it issued.</summary>
		public static void SortCertificates(AlgorithmList certificates) { PkcsCertificates.SortCertificates(certificates); }

		/// <summary>Loads store data (PFX, PEM, DER, ...) into reader.</summary>
		private static void LoadCertificateData(CertificateFileReader reader, byte[] data, bool isFile, string password, PlatformKeyContainer storeInfo, bool[] isPem, int[] status) { PkcsCertificates.LoadStoreData(reader, data, isFile, password, storeInfo, isPem, status); }
	}
}
