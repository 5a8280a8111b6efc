/*
 * Holds DSA domain parameters and key values and turns them into platform key objects through a
 * key factory in Initialize, with key type 2.
 */
namespace AeadCiphers
{
	internal class DsaKeyData : AsymmetricKeyBase
	{
		public Asn1Integer PrivateValue;
		public Asn1Integer Prime;
		public Asn1Integer SubPrime;
		public Asn1Integer Generator;
		public Asn1Integer PublicValue;

		public DsaKeyData()
		{
			KeyType = 2;
		}

		// InitDSAKeyData
		public void Initialize(string provider)
		{
			if (Prime == null || SubPrime == null || Generator == null)
			{
				throw new EngineException(280, "DSA key data is missing one or more parameters.");
			}

			// At least one of the public and private values is required.
			if (PublicValue == null && PrivateValue == null)
			{
				throw new EngineException(280, "DSA key data contained no public or private values.");
			}

			// A missing public value is computed as Generator^PrivateValue mod Prime, so p=23,
			// g=5, x=6 gives y=8.
			if(PublicValue == null)
				PublicValue = Generator.ModPow(PrivateValue, Prime);

			try
			{
				KeyFactory factory = AsymmetricKeyBase.CreateKeyFactory("DSA", provider);

				if (PublicValue != null)
					PublicKey = factory.CreatePublicKey(new DsaPublicKeySpec(PublicValue, Prime, SubPrime, Generator));

				if (PrivateValue != null)
				{
					PrivateKey = factory.CreatePrivateKey(new DsaKeyParameters(PrivateValue, Prime, SubPrime, Generator));
				}
			}
			catch (System.Exception)
			{
				// Any failure while building either key is reported as error 280, without the
				// original exception.
				throw new EngineException(280, "Could not validate DSA key data.");
			}
		} // InitDSAKeyData

		public override int GetKeySize()
		{
			// The size is the bit length of Prime, so a 2048-bit prime gives 2048, and it is 0
			// while Prime is unset.
			if (Prime == null)
				return 0;
			else
				return Prime.BitLength();
		}
	} // DSAKeyData
}
