/*
 * Holds raw EdDSA key bytes with a curve id and builds EdDsaPublicKey and EdDsaPrivateKey from
 * them in ValidateAndInit, which the full constructor calls directly.
 */
namespace AeadCiphers
{
	internal class EdDsaKeyData : AsymmetricKeyBase
	{
		public int CurveId;
		public byte[] PrivateKeyBytes;
		public byte[] PublicKeyBytes;
		public string CurveName;

		public EdDsaKeyData()
		{
		}

		public EdDsaKeyData(int curveId, byte[] privateKeyBytes, byte[] publicKeyBytes, string curveName, string provider)
		{
			CurveId = curveId;
			PrivateKeyBytes = privateKeyBytes;
			PublicKeyBytes = publicKeyBytes;
			CurveName = curveName;
			ValidateAndInit(provider);
		}

		public override int GetKeySize()
		{
			// Prefers the public key, and the size is the byte length times 8, so 32 bytes give
			// 256.
			if (PublicKey != null)
				return ((EdDsaPublicKey) PublicKey).GetKeySize();
			else if (PrivateKey != null)
				return ((EdDsaPrivateKey) PrivateKey).GetKeySize();
			else
				return 0;
		}

		// InitEdDSAKeyData
		public void ValidateAndInit(string provider)
		{
			if (PublicKeyBytes == null && PrivateKeyBytes == null)
				throw new EngineException("EdDsa key data contained no public or private values.");

			// KeyType is set here rather than in a constructor, so an instance made with the empty
			// constructor reports 0 until this runs.
			KeyType = 4;
			// Built outside the try, so an invalid curve id throws "Invalid EdDSA algorithm"
			// rather than the generic error 280.
			EdDsaCurve curve = new EdDsaCurve(CurveId);

			try
			{
				// The public key is built from PublicKeyBytes and the private key
				// from PrivateKeyBytes plus PublicKeyBytes.
				if (PublicKeyBytes != null)
					PublicKey = new EdDsaPublicKey(PublicKeyBytes, curve);

				if (PrivateKeyBytes != null)
					PrivateKey = new EdDsaPrivateKey(PrivateKeyBytes, PublicKeyBytes, CurveName, curve);
			}
			catch (System.Exception)
			{
				throw new EngineException(280, "Could not validate EdDSA key data.");
			}
		} // InitEdDSAKeyData

		public static string GetCurveOid(int curveId)
		{
			// Only ids 3 and 4 have an OID, and any other id gives an empty string.
			if (curveId == 3) return "1.3.101.112";
			else if (curveId == 4) return "1.3.101.113";
			return "";
		}
	} // EdDSAKeyData
}
