/*
 * Sets up a symmetric algorithm with a fixed 128-bit key, a 64-bit default block, CBC mode and no
 * padding. It passes the key, IV and these settings to TeaEncryptor or TeaDecryptor.
 */
using System.Security.Cryptography;
using AeadCiphers;

namespace AeadCiphers {
class TeaAlgorithm : SymmetricAlgorithmBase
{
	public TeaAlgorithm()
	{
		LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
		// Block sizes start at 64 bits and grow in 32-bit steps, so a block is always whole words.
		LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 2147483615, 32) };
		BlockSizeValue = 64;
		FeedbackSizeValue = 64;
		KeySizeValue = 128;
		ModeValue = CipherMode.CBC;
		PaddingValue = PaddingMode.None;
	}

	public override void GenerateKey()
	{
		SetKeyBytes(RandomGenerator.GetBytes(KeySizeValue / 8));
	}

	public override void GenerateIV()
	{
		// The IV length follows the current block size, which is 8 bytes by default.
		SetIVBytes(RandomGenerator.GetBytes(BlockSizeValue / 8));
	}

	public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
	{
		return new TeaEncryptor(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
	}

	public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
	{
		return new TeaDecryptor(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
	}
}
}
