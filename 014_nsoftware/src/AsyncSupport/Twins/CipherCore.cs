namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CipherCore.</summary>
	static partial class CipherCore
	{
		public static int _u0C(byte[] key, uint[] maskingKeys, byte[] rotationKeys) { return ExpandKey(key, maskingKeys, rotationKeys); }
		public static void _G1d(byte[] block, uint[] maskingKeys, byte[] rotationKeys, int rounds) { EncryptBlock(block, maskingKeys, rotationKeys, rounds); }
		public static void _hC(byte[] block, uint[] maskingKeys, byte[] rotationKeys, int rounds) { DecryptBlock(block, maskingKeys, rotationKeys, rounds); }
	}
}
