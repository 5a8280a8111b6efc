/*
 * Central table of dotted-decimal OIDs for keys, signatures, digests, ciphers, PKCS#7/#9/#12
 * content and attribute types, X.500 name attributes and X.509 extensions, plus RSA padding names.
 * Static helpers translate between OIDs and digest names, pick RSA padding names, and give key
 * sizes for a few symmetric ciphers. Unknown input either throws EngineException 508, falls back
 * to a default, or returns -1, depending on the helper.
 */
using System;

namespace AeadCiphers {
	internal class OidRegistry {
		public const String DsaKeyAlgorithm = "1.2.840.10040.4.1";
		public const String DsaWithSha1 = "1.2.840.10040.4.3";
		public const String DsaWithSha256 = "2.16.840.1.101.3.4.3.2";
		public const String RsaEncryption = "1.2.840.113549.1.1.1";
		public const String Md2WithRsa = "1.2.840.113549.1.1.2";
		public const String Md5WithRsa = "1.2.840.113549.1.1.4";
		public const String Sha1WithRsa = "1.2.840.113549.1.1.5";
		public const String MgfOne = "1.2.840.113549.1.1.8";
		public const String RsaSsaPss = "1.2.840.113549.1.1.9";
		public const String RsaSsaPssAlgorithm = "1.2.840.113549.1.1.10";
		public const String Sha256WithRsa = "1.2.840.113549.1.1.11";
		public const String Sha384WithRsa = "1.2.840.113549.1.1.12";
		public const String Sha512WithRsa = "1.2.840.113549.1.1.13";
		public const String Sha224WithRsa = "1.2.840.113549.1.1.14";
		public const String RsaesOaep = "1.2.840.113549.1.1.7";
		public const String EcPublicKey = "1.2.840.10045.2.1";
		public const String EcdsaWithSha1 = "1.2.840.10045.4.1";
		public const String EcdsaWithSha224 = "1.2.840.10045.4.3.1";
		public const String EcdsaWithSha256 = "1.2.840.10045.4.3.2";
		public const String EcdsaWithSha384 = "1.2.840.10045.4.3.3";
		public const String EcdsaWithSha512 = "1.2.840.10045.4.3.4";
		public const String X25519Curve = "1.3.101.110";
		public const String X448Curve = "1.3.101.111";
		public const String Ed25519Curve = "1.3.101.112";
		public const String Ed448Curve = "1.3.101.113";
		public const String P256Curve = "1.2.840.10045.3.1.7";
		public const String P384Curve = "1.3.132.0.34";
		public const String P521Curve = "1.3.132.0.35";
		public const String DataContentType = "1.2.840.113549.1.7.1";
		public const String EnvelopedDataContentType = "1.2.840.113549.1.7.3";
		public const String SignedDataContentType = "1.2.840.113549.1.7.2";
		public const String EncryptedDataContentType = "1.2.840.113549.1.7.6";
		public const String SmimeContentType23 = "1.2.840.113549.1.9.16.1.23";
		public const String TimestampInfoContentType = "1.2.840.113549.1.9.16.1.4";
		public const String UnstructuredNameAttribute = "1.2.840.113549.1.9.2";
		public const String ContentTypeAttribute = "1.2.840.113549.1.9.3";
		public const String MessageDigestAttribute = "1.2.840.113549.1.9.4";
		public const String SigningTimeAttribute = "1.2.840.113549.1.9.5";
		public const String UnstructuredAddressAttribute = "1.2.840.113549.1.9.8";
		public const String SmimeCapabilitiesAttribute = "1.2.840.113549.1.9.15";
		public const String SigningCertificateAttribute = "1.2.840.113549.1.9.16.2.12";
		public const String SigningCertificateV2Attribute = "1.2.840.113549.1.9.16.2.47";
		public const String SmimeContentType9 = "1.2.840.113549.1.9.16.1.9";
		public const String SmimeModuleOid = "1.2.840.113549.1.9.16.0.11";
		public const String SmimeAlgorithmOid8 = "1.2.840.113549.1.9.16.3.8";
		public const String FriendlyNameAttribute = "1.2.840.113549.1.9.20";
		public const String LocalKeyIdAttribute = "1.2.840.113549.1.9.21";
		public const String X509CertificateBagId = "1.2.840.113549.1.9.22.1";
		public const String PbeSha1Rc4_128 = "1.2.840.113549.1.12.1.1";
		public const String PbeSha1Rc4_40 = "1.2.840.113549.1.12.1.2";
		public const String PbeSha1TripleDes3Key = "1.2.840.113549.1.12.1.3";
		public const String PbeSha1TripleDes2Key = "1.2.840.113549.1.12.1.4";
		public const String PbeSha1Rc2_128 = "1.2.840.113549.1.12.1.5";
		public const String PbeSha1Rc2_40 = "1.2.840.113549.1.12.1.6";
		public const String KeyBagId = "1.2.840.113549.1.12.10.1.1";
		public const String ShroudedKeyBagId = "1.2.840.113549.1.12.10.1.2";
		public const String CertBagId = "1.2.840.113549.1.12.10.1.3";
		public const String Md5Oid = "1.2.840.113549.2.5";
		public const String HmacSha1Oid = "1.2.840.113549.2.7";
		public const String HmacSha256Oid = "1.2.840.113549.2.9";
		public const String Rc2Cbc = "1.2.840.113549.3.2";
		public const String Rc4Cipher = "1.2.840.113549.3.4";
		public const String TripleDesCbc = "1.2.840.113549.3.7";
		public const String CspKeyProviderInfoAttribute = "1.3.6.1.4.1.311.17.1";
		public const String SmartCardLogonAttribute = "1.3.6.1.4.1.311.20.2.3";
		public const String MicrosoftPolicyOid = "1.3.6.1.4.1.311.25.1";
		public const String OcspResponseTypeOid = "1.3.6.1.5.5.7.12.3";
		public const String DesCbc = "1.3.14.3.2.7";
		public const String Sha1Oid = "1.3.14.3.2.26";
		public const String OiwSha1WithRsa = "1.3.14.3.2.29";
		public const String Sha256Oid = "2.16.840.1.101.3.4.2.1";
		public const String Sha384Oid = "2.16.840.1.101.3.4.2.2";
		public const String Sha512Oid = "2.16.840.1.101.3.4.2.3";
		public const String Sha224Oid = "2.16.840.1.101.3.4.2.4";
		public const String AesFamily = "2.16.840.1.101.3.4.1";
		public const String Aes128Cbc = "2.16.840.1.101.3.4.1.2";
		public const String Aes192Cbc = "2.16.840.1.101.3.4.1.22";
		public const String Aes256Cbc = "2.16.840.1.101.3.4.1.42";
		public const String Aes128Gcm = "2.16.840.1.101.3.4.1.6";
		public const String Aes192Gcm = "2.16.840.1.101.3.4.1.26";
		public const String Aes256Gcm = "2.16.840.1.101.3.4.1.46";
		public const String Aes128Ccm = "2.16.840.1.101.3.4.1.7";
		public const String Aes192Ccm = "2.16.840.1.101.3.4.1.27";
		public const String Aes256Ccm = "2.16.840.1.101.3.4.1.47";
		public const String SmimeAlgorithmOid18 = "1.2.840.113549.1.9.16.3.18";
		public const String CommonNameAttribute = "2.5.4.3";
		public const String SurnameAttribute = "2.5.4.4";
		public const String SerialNumberAttribute = "2.5.4.5";
		public const String CountryAttribute = "2.5.4.6";
		public const String LocalityAttribute = "2.5.4.7";
		public const String StateAttribute = "2.5.4.8";
		public const String StreetAttribute = "2.5.4.9";
		public const String OrganizationAttribute = "2.5.4.10";
		public const String OrganizationalUnitAttribute = "2.5.4.11";
		public const String TitleAttribute = "2.5.4.12";
		public const String PostalCodeAttribute = "2.5.4.17";
		public const String TelephoneAttribute = "2.5.4.20";
		public const String GivenNameAttribute = "2.5.4.42";
		public const String InitialsAttribute = "2.5.4.43";
		public const String OrganizationIdentifierAttribute = "2.5.4.97";
		public const String UserIdAttribute = "0.9.2342.19200300.100.1.1";
		public const String EmailAttribute = "0.9.2342.19200300.100.1.3";
		public const String EmailAddressAttribute = "1.2.840.113549.1.9.1";
		public const String DomainComponentAttribute = "0.9.2342.19200300.100.1.25";
		public const String SubjectKeyIdentifierExtension = "2.5.29.14";
		public const String KeyUsageExtension = "2.5.29.15";
		public const String SubjectAltNameExtension = "2.5.29.17";
		public const String BasicConstraintsExtension = "2.5.29.19";
		public const String CrlDistributionPointsExtension = "2.5.29.31";
		public const String CertificatePoliciesExtension = "2.5.29.32";
		public const String AuthorityKeyIdentifierExtension = "2.5.29.35";
		public const String ExtendedKeyUsageExtension = "2.5.29.37";
		public const String AuthorityInfoAccessExtension = "1.3.6.1.5.5.7.1.1";
		public const String OcspAccessMethod = "1.3.6.1.5.5.7.48.1";
		public const String CaIssuersAccessMethod = "1.3.6.1.5.5.7.48.2";
		public const String ExtensionRequestAttribute = "1.2.840.113549.1.9.14";
		/// <summary>
		/// These four constants are names, not OIDs; the padding helpers below return them.
		/// </summary>
		public const String RsaesOaepName = "RSAES-OAEP";
		public const String RsaesPkcs1v15Name = "RSAES-PKCS1-v1_5";
		public const String RsaSsaPssName = "RSASSA-PSS";
		public const String RsaSsaPkcs1v15Name = "RSASSA-PKCS1-v1_5";

		/// <summary>
		/// Wraps GetHashName and turns any exception into "", including error 508 for an unknown
		/// OID and the NullReferenceException raised when oid is null.
		/// </summary>
		public static String TryGetHashName(String oid) {
			try {
				return GetHashName(oid);
			} catch (Exception) {
				return "";  //just ignore, to make it easy on the caller.
			}
		}

		/// <summary>
		/// Accepts both plain digest OIDs and the matching RSA signature OIDs; DSA with SHA-256
		/// also maps to "sha256". For example, Sha256WithRsa returns "sha256". ECDSA and DSA with
		/// SHA-1 OIDs are not in the list and throw.
		/// </summary>
		public static String GetHashName(String oid) {
			if (oid.Equals(Md5Oid)) {
				return "md5";
			} else if (oid.Equals(Sha1Oid) || oid.Equals(Sha1WithRsa)) {
				return "sha1";
			} else if (oid.Equals(Sha256Oid) || oid.Equals(Sha256WithRsa) || oid.Equals(DsaWithSha256)) {
				return "sha256";
			} else if (oid.Equals(Sha384Oid) || oid.Equals(Sha384WithRsa)) {
				return "sha384";
			} else if (oid.Equals(Sha512Oid) || oid.Equals(Sha512WithRsa)) {
				return "sha512";
			} else if (oid.Equals(Sha224Oid) || oid.Equals(Sha224WithRsa)) {
				return "sha224";
			} else {
				throw new EngineException(508, "Unknown hash oid:" + oid);
			}
		}

		/// <summary>
		/// Matching ignores case and allows an optional hyphen, so "SHA-256" and "sha256" both
		/// return Sha256Oid. The result is always the plain digest OID, never a signature OID.
		/// </summary>
		public static String GetHashOid(String alg) {
			if (BufferHelper.EqualsIgnoreCase(alg, "md5")) {
				return Md5Oid;
			} else if (BufferHelper.EqualsIgnoreCase(alg, "sha1") || BufferHelper.EqualsIgnoreCase(alg, "sha-1")) {
				return Sha1Oid;
			} else if (BufferHelper.EqualsIgnoreCase(alg, "sha256") || BufferHelper.EqualsIgnoreCase(alg, "sha-256")) {
				return Sha256Oid;
			} else if (BufferHelper.EqualsIgnoreCase(alg, "sha384") || BufferHelper.EqualsIgnoreCase(alg, "sha-384")) {
				return Sha384Oid;
			} else if (BufferHelper.EqualsIgnoreCase(alg, "sha512") || BufferHelper.EqualsIgnoreCase(alg, "sha-512")) {
				return Sha512Oid;
			} else if (BufferHelper.EqualsIgnoreCase(alg, "sha224") || BufferHelper.EqualsIgnoreCase(alg, "sha-224")) {
				return Sha224Oid;
			} else {
				throw new EngineException(508, "Unknown hash oid:" + alg);
			}
		}

		/// <summary>
		/// Only the exact OAEP OID yields the OAEP name; every other OID, including unknown ones,
		/// yields the PKCS#1 v1.5 name.
		/// </summary>
		public static String GetRsaEncryptionPadding(String oid) {
			if (oid.Equals(RsaesOaep)) {
				return RsaesOaepName;
			} else {
				return RsaesPkcs1v15Name;
			}
		}

		/// <summary>
		/// Only the exact PSS OID yields the PSS name; any other value falls back to the PKCS#1
		/// v1.5 signature name.
		/// </summary>
		public static String GetRsaSignaturePadding(String oid) {
			if (oid.Equals(RsaSsaPssAlgorithm)) {
				return RsaSsaPssName;
			} else {
				return RsaSsaPkcs1v15Name;
			}
		}

		/// <summary>
		/// Key sizes are in bits; DES returns 64 and triple DES 192, which count parity bits. Any
		/// OID not listed, including the AES GCM and CCM OIDs, returns -1.
		/// </summary>
		public static int GetCipherKeySize(String oid) {
			if (oid.Equals(Rc2Cbc)) {
				return 128;
			} else if (oid.Equals(TripleDesCbc)) {
				return 192;
			} else if (oid.Equals(DesCbc)) {
				return 64;
			} else if (oid.Equals(Rc4Cipher)) {
				return 128;
			} else if (oid.Equals(Aes128Cbc)) {
				return 128;
			} else if (oid.Equals(Aes192Cbc)) {
				return 192;
			} else if (oid.Equals(Aes256Cbc)) {
				return 256;
			} else {
				return -1;
			}
		}
	}
}
