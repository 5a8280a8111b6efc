namespace AeadCiphers
{
	/// <summary>The TLS handshake's names (ServerHandshake) for members of NativeCertificate.</summary>
	partial class NativeCertificate
	{
	}
}
