namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateRevocationList.</summary>
	partial class CertificateRevocationList
	{
	}
}
