/*
 * Stores EdDSA key bytes with their curve on an EdDsaKeyBase.
 */
namespace AeadCiphers
{
	internal class EdDsaSigningKey : EdDsaKeyBase
	{
		private EdDsaCurve _curve;
		private byte[] _keyBytes;

		public EdDsaSigningKey(byte[] keyBytes, EdDsaCurve curve)
		{
			_curve = curve;
			_keyBytes = keyBytes;
		}
	}
}
