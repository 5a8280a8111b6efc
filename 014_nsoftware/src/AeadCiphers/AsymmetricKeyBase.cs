/*
 * Base for the per-algorithm key holders: a subclass sets KeyType and fills PrivateKey and
 * PublicKey in its init step, and the getters then hand these out.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	internal abstract class AsymmetricKeyBase
	{
		protected internal PrivateKeyInfo PrivateKey;
		protected internal CertificateKeyInfo PublicKey;
		protected internal int KeyType;

		public abstract int GetKeySize();

		public PrivateKeyInfo GetPrivateKey()
		{
			return PrivateKey;
		}

		public CertificateKeyInfo GetPublicKey()
		{
			return PublicKey;
		}

		public int GetKeyType()
		{
			return KeyType;
		}

		/// <summary>
		/// A null or empty provider falls back to the default factory for the algorithm.
		/// </summary>
		protected internal static KeyFactory CreateKeyFactory(string algorithm, string provider)
		{
			if (provider != null && provider.Length > 0)
			{
				return KeyFactory.GetInstance(algorithm, provider);
			}

			return KeyFactory.GetInstance(algorithm);
		}

		/// <summary>
		/// Reverses in place and returns the same array, so the caller's {1,2,3} also becomes
		/// {3,2,1}.
		/// </summary>
		protected static byte[] ReverseBytes(byte[] data)
		{
			Array.Reverse(data, 0, data.Length);
			return data;
		}
	} // KeyData
}
