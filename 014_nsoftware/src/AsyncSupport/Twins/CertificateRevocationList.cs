namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateRevocationList.</summary>
	partial class CertificateRevocationList
	{
		public ScpIO.ObjectList BagKeys { get { return CertificateList; } }
		public ScpIO.ObjectList BagNames { get { return CertificateNames; } }
		public byte[] EncodedContent { get { return KeyIdentifier; } }
		public SignatureInfo EncryptionAlgorithm { get { return Attributes; } }
	}
}
