using System.Threading;
using System.Threading.Tasks;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateSink.</summary>
	partial class CertificateSink
	{
		public Task WriteCertificateAsync(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey, CancellationToken cancellationToken) { return AddCertificateAsync(encoded, subject, issuer, serialNumber, hasPrivateKey, cancellationToken); }
	}
}
