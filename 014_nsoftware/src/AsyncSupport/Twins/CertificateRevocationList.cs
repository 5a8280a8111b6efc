namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateRevocationList.</summary>
	partial class CertificateRevocationList
	{
		public ScpIO.ObjectList BagKeys { get { return _2rc; } }
		public ScpIO.ObjectList BagNames { get { return _o3D; } }
		public byte[] EncodedContent { get { return _JoF; } }
		public SignatureInfo EncryptionAlgorithm { get { return _U3e; } }
	}
}
