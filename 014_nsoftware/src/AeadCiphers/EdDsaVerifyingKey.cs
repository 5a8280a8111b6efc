/*
 * Stores EdDSA key bytes with their curve on an EdDsaKeyBase.
 */
namespace AeadCiphers
{
	internal class EdDsaVerifyingKey : EdDsaKeyBase
	{
		private EdDsaCurve _curve;
		private byte[] _keyBytes;

		public EdDsaVerifyingKey(byte[] keyBytes, EdDsaCurve curve)
		{
			_curve = curve;
			_keyBytes = keyBytes;
		}
	}
}
