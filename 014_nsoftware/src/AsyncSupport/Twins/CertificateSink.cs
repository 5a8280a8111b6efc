using System.Threading;
using System.Threading.Tasks;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateSink.</summary>
	partial class CertificateSink
	{
		public void WriteCertificateAsync(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey) { AddCertificate(encoded, subject, issuer, serialNumber, hasPrivateKey); }
		public void _8hc(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey) { _fNb(encoded, subject, issuer, serialNumber, hasPrivateKey); }
	}
}
