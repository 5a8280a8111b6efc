using System;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateInfo.</summary>
	partial class CertificateInfo
	{
		public String GetAlgorithmName() { return GetDescription(); }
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
		public void _1RD(string value) { SetSubjectX500(value); }
		public void _2WC(ScpIO.ObjectList value) { SetExtensions(value); }
		public void _6fC(string value) { SetIssuer(value); }
		public void _C4B(String value) { SetAlias(value); }
		public byte[] _CJd() { return ExportKey(); }
		public void _Cef(string value) { SetSha256Thumbprint(value); }
		public void _DLA(string value) { SetKeyAlgorithm(value); }
		public void _H9C(string value) { SetIssuerX500(value); }
		public void _NDD(String value) { SetSignatureAlgorithm(value); }
		public void _Ovd(string value) { SetSource(value); }
		public void _VAF(string value) { SetVersion(value); }
		public void _VAF(int value) { SetVersion(value); }
		public void _Ype(string value) { SetSha1Thumbprint(value); }
		public void _dPF(string value) { SetSubject(value); }
		public void _djF(String value) { SetSerialNumber(value); }
		public void _f3e(string value) { SetMd5Thumbprint(value); }
		public void _ln(int value) { SetKeySize(value); }
		public void _n0b(byte[] value) { SetEncoded(value); }
		public void _qPc(string value) { SetExpirationDate(value); }
		public void _zNd(string value) { SetEffectiveDate(value); }
	}
}
