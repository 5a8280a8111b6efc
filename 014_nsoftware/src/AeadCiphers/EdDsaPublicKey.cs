/*
 * Holds EdDSA public bytes and their curve, encodes them with the curve OID into an
 * EdPublicKeyInfo, and compares keys by their bytes.
 */
namespace AeadCiphers
{
	internal class EdDsaPublicKey : CertificateKeyInfo, IPayloadSource, EdwardsPublicKey
	{
		private byte[] _keyBytes;
		private EdDsaCurve _curve;

		public EdDsaPublicKey(byte[] keyBytes, EdDsaCurve curve)
		{
			_curve = curve;
			_keyBytes = keyBytes;
		}

		public int GetKeySize()
		{
			// The size is the byte count times 8, and null bytes give 0.
			if (_keyBytes != null)
				return _keyBytes.Length * 8;
			else
				return 0;
		}

		public byte[] GetPayload()
		{
			return new EdPublicKeyInfo() { CurveOid = EdDsaKeyData.GetCurveOid(_curve.GetCurveId()), PublicKey = _keyBytes }.GetEncoding();
		}

		public EdDsaCurve GetCurve()
		{
			return _curve;
		}

		public byte[] GetKeyBytes()
		{
			return _keyBytes;
		}

		public string GetAlgorithm()
		{
			return "EdDSA";
		}

		public string GetAlgorithmParameterName()
		{
			return "";
		}

		public override bool Equals(object other)
		{
			if (!(other is EdDsaPublicKey))
				return false;

			EdDsaPublicKey objB = (EdDsaPublicKey) other;

			// Only the key bytes are compared, not the curve.
			return ByteQueue2.BytesEqual(GetKeyBytes(), objB.GetKeyBytes());
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	} // EdDSAPublicKey
}
