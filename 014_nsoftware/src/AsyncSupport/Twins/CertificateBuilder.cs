using ScpIO;
using AeadCiphers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of CertificateBuilder.</summary>
	partial class CertificateBuilder
	{
		/// <summary>
		/// Each member forwards to PkcsCertificates with the arguments in the same order; only the
		/// names differ from theirs.
		/// </summary>
		public static CertificateWrapper BuildCertificate(KeyHandle key, string subject, int serialNumber, int startOffsetDays, int validDays, NativeCertificate issuer, ObjectList extensions, string signatureAlgorithm) { return AeadCiphers.PkcsCertificates.CreateCertificate(key, subject, serialNumber, startOffsetDays, validDays, issuer, extensions, signatureAlgorithm); }
		public static CertificateKeyInfo CreateKeyMaterial(PublicKeyInfoValue info) { return AeadCiphers.PkcsCertificates.CreatePublicKey(info); }
		public static KeyPair CreateKeyParameters(KeyHandle key, string subjectFilter) { return AeadCiphers.PkcsCertificates.CreateKeyPair(key, subjectFilter); }
		public static byte[] ExportPfx(CertificateWrapper certificate, string password, KeyHandle key, NativeCertificate chain, string keyAlgorithm, string certAlgorithm) { return AeadCiphers.PkcsCertificates.CreatePkcs12(certificate, password, key, chain, keyAlgorithm, certAlgorithm); }
		public static string GetKeyAlgorithmName(PublicKeyInfoValue info) { return AeadCiphers.PkcsCertificates.KeyAlgorithmName(info); }
		public static string GetKeyOid(PublicKeyInfoValue info) { return AeadCiphers.PkcsCertificates.KeyParameters(info); }
		public static int GetKeySize(PublicKeyInfoValue info) { return AeadCiphers.PkcsCertificates.KeySize(info); }
		public static string GetSignatureAlgorithmName(string oid) { return AeadCiphers.PkcsCertificates.AlgorithmName(oid); }
		public static byte[] LoadStoreData(string path) { return AeadCiphers.PkcsCertificates.ReadAllBytes(path); }
		/// <summary>
		/// Each call wraps the extension list in a new AlgorithmList, so callers never share one
		/// wrapper.
		/// </summary>
		public static AlgorithmList ReadKeyUsages(AeadCiphers.ExtensionList extensions) { return new AlgorithmList(AeadCiphers.PkcsCertificates.ListExtensions(extensions)); }
		public static NativeCertificate[] ToHandleArray(ObjectList list) { return AeadCiphers.PkcsCertificates.ToCertificateArray(list); }
		public static bool VerifySignature(NativeCertificate certificate, byte[] signature, byte[] data, SignatureInfo signatureInfo) { return AeadCiphers.PkcsCertificates.VerifyHashSignature(certificate, signature, data, signatureInfo); }
		public static byte[] ToPkcs8(KeyHandle key) { return AeadCiphers.PkcsCertificates.KeyToPkcs8(key); }
		/// <summary>
		/// flags and status are passed by reference so the platform chain check can update both for
		/// the caller.
		/// </summary>
		public static void CheckPlatformChain(byte[] certificate, ref int flags, ref int status) { AeadCiphers.PkcsCertificates.CheckPlatformChain(certificate, ref flags, ref status); }
		public static List<NativeCertificate> LoadNativeCertificatesFromFiles(string files) { return AeadCiphers.PkcsCertificates.LoadCertificatesFromFiles(files); }
		public static KeyHandle FromPkcs8(byte[] pkcs8) { return AeadCiphers.PkcsCertificates.KeyFromPkcs8(pkcs8); }
		public static List<NativeCertificate> GetStoreCertificates(string storeName, bool includeMachineStore) { return AeadCiphers.PkcsCertificates.GetSystemStoreCertificates(storeName, includeMachineStore); }
		/// <summary>
		/// This overload names a key type given as an int; the PublicKeyInfoValue overload reads
		/// the name from key info.
		/// </summary>
		public static string GetKeyAlgorithmName(int keyType) { return AeadCiphers.PkcsCertificates.GetKeyTypeName(keyType); }
		/// <summary>
		/// BadPasswordMessage holds the not-a-PFX text and PasswordRequiredMessage the
		/// wrong-password text, so pick by the text and not by the name.
		/// </summary>
		public const string BadPasswordMessage = "The data is not a valid PFX (PKCS#12) archive.";
		public const string PasswordRequiredMessage = "The specified password is not correct.";
	}
}
