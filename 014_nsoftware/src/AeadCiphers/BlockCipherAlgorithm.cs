/*
 * Configures a cipher with a 64-bit block whose defaults are a 128-bit key, CBC mode and no
 * padding. It creates separate encryptor and decryptor transforms, passing each the key, IV, mode,
 * padding and feedback size.
 */
using System.Security.Cryptography;

namespace AeadCiphers
{
	internal class BlockCipherAlgorithm: SymmetricAlgorithmBase {
		protected const int BufferLength = 16;
		
		public BlockCipherAlgorithm()
		{
			// The smallest legal key is 40 bits when EmptyBytes.LegacyKeySizes is set, otherwise
			// 112, up to 128 in 8-bit steps, so 120 is accepted but 124 is not.
			LegalKeySizesValue = new KeySizes[]{ new KeySizes(EmptyBytes.LegacyKeySizes? 40: 112, 128, 8) };
			LegalBlockSizesValue = new KeySizes[]{ new KeySizes(64, 64, 0) };
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 128;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}
		
		public override ICryptoTransform CreateEncryptor(byte[] e, byte[] o)
		{
			return new CipherEncryptor(e, o, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		
		public override ICryptoTransform CreateDecryptor(byte[] e, byte[] o)
		{
			return new CipherDecryptor(e, o, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		public override void GenerateKey()
		{
			// With the default 128-bit key this draws 16 random bytes.
			SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			// The 64-bit block gives an 8-byte IV.
			SetIV(RandomGenerator.GetBytes(BlockSizeValue / 8));
		}

		public override void SetKey(byte[] e)
		{
			base.SetKey(e);
		}
	}
}
