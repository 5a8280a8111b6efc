/*
 * Sets the CNG AES provider's chaining-mode property to GCM as a UTF-16 string and generates
 * 12-byte random nonces.
 */
using System.Text;
using System.Security.Cryptography;

namespace AeadCiphers 
{
	internal class CngGcmAlgorithm : CngAesBase 
	{
		public CngGcmAlgorithm() : base() 
		{
			byte[] chainingModeValue = System.Text.Encoding.Unicode.GetBytes(BCryptNative.ChainingModeGcm);
			BCryptNative.SetProperty(providerHandle, BCryptNative.ChainingModeProperty, chainingModeValue);
		}

		public override void GenerateIV() 
		{
			SetIV(RandomGenerator.GetBytes(12));
		}
	}
}
