/*
 * Holds EdDSA private bytes, optional public bytes, a name and the curve, and GetPayload encodes
 * them with the curve OID into an EdPrivateKeyInfo.
 */
namespace AeadCiphers
{
	internal class EdDsaPrivateKey : PrivateKeyInfo, IPayloadSource, EdwardsPrivateKey
	{
		private byte[] _privateBytes;
		private byte[] _publicBytes;
		private string _algorithmName;
		private EdDsaCurve _curve;

		public EdDsaPrivateKey(byte[] privateBytes, byte[] publicBytes, string algorithmName, EdDsaCurve curve)
		{
			_curve = curve;
			_privateBytes = privateBytes;
			_publicBytes = publicBytes;
			_algorithmName = algorithmName;
		}

		public int GetKeySize()
		{
			// The size is the byte count times 8, and null bytes give 0.
			if (_privateBytes != null)
				return _privateBytes.Length * 8;
			else
				return 0;
		}

		public byte[] GetPayload()
		{
			// The public bytes may be null when the key data had only a private part.
			return new EdPrivateKeyInfo() { CurveOid = EdDsaKeyData.GetCurveOid(_curve.GetCurveId()), PrivateKey = _privateBytes, PublicKey = _publicBytes }.GetEncoding();
		}

		public byte[] GetPrivateBytes()
		{
			return _privateBytes;
		}

		public EdDsaCurve GetCurve()
		{
			return _curve;
		}

		public string GetAlgorithmName()
		{
			return _algorithmName;
		}

		public string GetAlgorithm()
		{
			return "EdDSA";
		}

		public string GetAlgorithmParameterName()
		{
			return "";
		}
	} // EdDSAPrivateKey
}
