using System.Threading;
using System.Threading.Tasks;

namespace AeadCiphers
{
	/// <summary>The async certificate stores' listing call on the CertMgr engine.</summary>
	internal partial class CertificateSink
	{
		/// <summary>
		/// Reports one listed certificate (CertList event). A cancelled token stops the listing
		/// here, before the event is raised.
		/// </summary>
		public Task AddCertificateAsync(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			AddCertificate(encoded, subject, issuer, serialNumber, hasPrivateKey);
			return Task.CompletedTask;
		}
	}
}
