/*
 * Wraps an EC private value, optional public coordinates, curve parameters and the curve OID as a
 * private key. GetPayload serializes these through an EcdsaKey into an EcPublicKeyInfo structure.
 */
namespace AeadCiphers
{
	internal class EcPrivateKey : IKeyPairProvider, PrivateKeyInfo, IPayloadSource, IKeyHolder
	{
		protected internal Asn1Integer PointA;
		protected internal Asn1Integer PointB;
		protected internal Asn1Integer PointC;
		private KeyPairInfo _keyInfo;
		private string _curveOid;

		public EcPrivateKey(Asn1Integer pointA, Asn1Integer pointB, Asn1Integer pointC, KeyPairInfo keyInfo, string curveOid)
		{
			PointA = pointA;
			PointB = pointB;
			PointC = pointC;
			_keyInfo = keyInfo;
			_curveOid = curveOid;
		}

		public Asn1Integer GetKeyPair()
		{
			// Returns the private value.
			return PointA;
		}

		public string GetAlgorithm()
		{
			return "IdEcPublicKey";
		}

		public string GetAlgorithmParameterName()
		{
			return "";
		}

		public byte[] GetPayload()
		{
			EcPublicKeyInfo keyInfo = new EcPublicKeyInfo();
			keyInfo.Key = new EcdsaKey();
			// The curve must be set first, because PadTo uses its key size for every value written
			// below.
			keyInfo.Key.SetCurve(_curveOid);

			// PointA is the private value; PointB and PointC are the optional coordinates and may be
			// null here.
			keyInfo.Key.PrivateKey = EcdsaKey.PadTo(PointA.ToByteArray(), keyInfo.Key.GetKeySize());

			// Coordinates are written only when present.
			if (PointB != null)
				keyInfo.Key.X = EcdsaKey.PadTo(PointB.ToByteArray(), keyInfo.Key.GetKeySize());

			if (PointC != null)
				keyInfo.Key.Y = EcdsaKey.PadTo(PointC.ToByteArray(), keyInfo.Key.GetKeySize());
			return keyInfo.GetEncoding();
		}

		public KeyPairInfo GetKeyInfo()
		{
			return _keyInfo;
		}
	}
}
