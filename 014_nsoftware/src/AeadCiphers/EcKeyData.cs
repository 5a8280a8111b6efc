/*
 * Holds an EC key as a curve id, coordinates and a private value, and builds EcPublicKey and
 * EcPrivateKey from them in Initialize. The static helpers convert between curve ids, names, OIDs
 * and KeyPairInfo domain parameters, and -1 stands for no curve throughout.
 */
namespace AeadCiphers
{
	internal class EcKeyData : AsymmetricKeyBase
	{
		public Asn1Integer CoordinateX;
		public Asn1Integer CoordinateY;
		public Asn1Integer PrivateValue;
		public int CurveId = -1;

		public EcKeyData()
		{
			KeyType = 3;
		}

		// InitECKeyData
		public void Initialize(string provider)
		{
			if (CurveId == -1)
				throw new EngineException(280, "EC key data contained no EC parameter.");

			// Either both coordinates or the private value must be present, so a single coordinate
			// without a private value is rejected.
			if ((CoordinateX == null || CoordinateY == null) && PrivateValue == null)
				throw new EngineException(280, "EC key data contained no public or private values.");

			try
			{
				string curveOID = EcdsaKey.GetCurveOid(CurveId);

				KeyPairInfo parameters = GetCurveParameters(CurveId);

				// The public key needs both coordinates, while the private key is built even when
				// they are null.
				if (CoordinateX != null && CoordinateY != null)
					PublicKey = new EcPublicKey(CoordinateX, CoordinateY, parameters, curveOID);

				if (PrivateValue != null)
					PrivateKey = new EcPrivateKey(PrivateValue, CoordinateX, CoordinateY, parameters, curveOID);
			}
			catch (System.Exception)
			{
				// Any failure, including an unsupported curve, surfaces here as the generic error
				// 280.
				throw new EngineException(280, "Could not validate EC key data.");
			}
		} // InitECKeyData

		public override int GetKeySize()
		{
			if (CurveId != -1)
			{
				return EcdsaKey.GetKeyBits(CurveId);
			}

			return 0;
		}

		public static KeyPairInfo GetCurveParameters(int curveId)
		{
			try
			{
				return BuildCurveParameters(curveId);
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				// Turns the CryptographicException from an unknown curve into error 280 with the
				// same message.
				throw new EngineException(280, ex.Message);
			}
		}

		public static KeyPairInfo BuildCurveParameters(int curveId)
		{
			// Looks the curve up by the OID for the id and copies its prime, coefficients,
			// generator, order and cofactor into a KeyPairInfo.
			CurveDomain curve = CurveDomain.GetNamedCurve(EcdsaKey.GetCurveOid(curveId));
			if (curve == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Error decoding key: Unsupported EC curve.");
			}
			return new KeyPairInfo(new EcCurveField(new EcCurve(new Asn1Integer(1, curve.Prime)), new Asn1Integer(1, curve.A), new Asn1Integer(1, curve.B), null), new SessionState(new Asn1Integer(1, curve.Gx), new Asn1Integer(1, curve.Gy)), new Asn1Integer(1, curve.Order), curve.Cofactor);
		}

		public static int LookupCurveId(string name)
		{
			return EcdsaKey.FindCurveId(name);
		}

		public static string GetCurveName(int curveId)
		{
			if (curveId == -1)
			{
				return null;
			}

			// Ids 0 to 2 use fixed names, and other ids are named by EcdsaKey.
			switch (curveId)
			{
				case 0:
					return "nistp256";
				case 1:
					return "nistp384";
				case 2:
					return "nistp521";
				default:
					return EcdsaKey.GetCurveName(curveId);
			}
		}

		public static int GetCurveIdFromParameters(KeyPairInfo parameters)
		{
			if (parameters == null)
			{
				return -1;
			}
			// Rebuilds a curve from the parameter values, asks it for its named-curve OID and maps
			// that OID to an id.
			CurveDomain curve = new CurveDomain(GetBytesOrNull(((EcCurve)parameters.GetCurve().GetField()).GetPrime()), GetBytesOrNull(parameters.GetCurve().GetA()), GetBytesOrNull(parameters.GetCurve().GetB()), GetBytesOrNull(parameters.GetGenerator().GetX()), GetBytesOrNull(parameters.GetGenerator().GetY()), GetBytesOrNull(parameters.GetOrder()), parameters.GetCurve().GetSeed());
			return EcdsaKey.FindCurveId(curve.GetNamedCurveOid());
		}

		// PointBytes
		protected internal static byte[] GetBytesOrNull(Asn1Integer value)
		{
			// Missing parameter values pass through as null instead of throwing.
			if (value == null)
			{
				return null;
			}
			return value.ToByteArray();
		}
	} // ECKeyData
}
