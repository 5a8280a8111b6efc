using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateBundle.</summary>
	partial class CertificateBundle
	{
		public CertificateModel.AlgorithmList GetCertificates() { return new CertificateModel.AlgorithmList(GetEntries()); }
		public bool HasPublicKey() { return ImportKeyAsCertificate(); }
		public CertificateModel.AlgorithmList ListAllCertificates() { return new CertificateModel.AlgorithmList(GetAllCertificates()); }
	}
}
