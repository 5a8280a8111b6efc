using System;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateInfo.</summary>
	partial class CertificateInfo
	{
		public String GetAlgorithmName() { return GetDescription(); }
		/// <summary>
		/// SetIsDefault writes the key-only flag, and ToBytes returns the stored encoded value
		/// through ExportKey, so both share state with the main class.
		/// </summary>
		public void SetIsDefault(bool value) { SetKeyOnly(value); }
		public void SetIssuerDisplay(string value) { SetIssuerX500(value); }
		public void SetKeyUsages(ScpIO.ObjectList value) { SetExtensions(value); }
		public void SetProvider(string value) { SetSource(value); }
		public void SetPublicKeyAlgorithm(string value) { SetKeyAlgorithm(value); }
		public void SetSubjectDisplay(string value) { SetSubjectX500(value); }
		public void SetThumbprintMd5(string value) { SetMd5Thumbprint(value); }
		public void SetThumbprintSha1(string value) { SetSha1Thumbprint(value); }
		public void SetThumbprintSha256(string value) { SetSha256Thumbprint(value); }
		public byte[] ToBytes() { return ExportKey(); }
	}
}
