/*
 * Holds RSA key components and turns them into platform key objects through a key factory in
 * Initialize, with key type 1.
 */
namespace AeadCiphers
{
	internal class RsaKeyData : AsymmetricKeyBase
	{
		public Asn1Integer Modulus;
		public Asn1Integer PublicExponent;
		public Asn1Integer PrivateExponent;
		public Asn1Integer Prime1;
		public Asn1Integer Prime2;
		public Asn1Integer Exponent1;
		public Asn1Integer Exponent2;
		public Asn1Integer Coefficient;

		public RsaKeyData()
		{
			KeyType = 1;
		}

		// InitRSAKeyData
		public void Initialize(string provider)
		{
			if (Modulus == null)
				throw new EngineException(280, "RSA key data contained no modulus.");

			// A modulus plus at least one exponent is required.
			if (PublicExponent == null && PrivateExponent == null)
				throw new EngineException(280, "RSA key data contained no public or private values.");

			try
			{
				KeyFactory factory = AsymmetricKeyBase.CreateKeyFactory("RSA", provider);

				if (PublicExponent != null)
					PublicKey = factory.CreatePublicKey(new RsaPublicKeySpec(Modulus, PublicExponent));

				if (PrivateExponent != null)
				{
					// With e, p and q present the private key gets the full CRT form, with missing
					// parts derived. Otherwise it is built from n and d alone.
					if (PublicExponent != null && Prime1 != null && Prime2 != null)
					{
						// The missing parts are d mod (p-1), d mod (q-1) and q^-1 mod p, so p=61,
						// q=53, d=2753 gives 53, 49 and 38.
						if (Exponent1 == null)
							Exponent1 = PrivateExponent.Mod(Prime1.Subtract(Asn1Integer.One));

						if (Exponent2 == null)
							Exponent2 = PrivateExponent.Mod(Prime2.Subtract(Asn1Integer.One));

						if (Coefficient == null)
							Coefficient = Prime2.ModInverse(Prime1);

						PrivateKey = factory.CreatePrivateKey(new RsaKeyParameters2(Modulus, PublicExponent, PrivateExponent, Prime1, Prime2, Exponent1, Exponent2, Coefficient));
					}
					else
					{
						PrivateKey = factory.CreatePrivateKey(new RsaPrivateKeySpec(Modulus, PrivateExponent));
					}
				}
			}
			catch (System.Exception)
			{
				// Any failure becomes error 280, without the original exception.
				throw new EngineException(280, "Could not validate RSA key data.");
			}
		} // InitRSAKeyData

		public override int GetKeySize()
		{
			// The size is the bit length of the modulus, so n=3233 gives 12, and it is 0 without a
			// modulus.
			if (Modulus == null)
				return 0;
			else
				return Modulus.BitLength();
		}
	} // RSAKeyData
}
