/*
 * Decrypts through the shared block-cipher base class using BteaCore's word-based routine. The key
 * is loaded once into four words.
 */
using System.Security.Cryptography;
using AeadCiphers;

namespace AeadCiphers {
class TeaDecryptor : BlockCipherDecryptorBase
{
	private uint[] keyWords = new uint[4];

	internal TeaDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int blockSize,
		int feedbackSize)
		: base(iv, blockSize, blockSize, mode, padding, feedbackSize)
	{
		BteaCore.LoadKeyWords(key, keyWords);
		
		this.VariableBlockSize = true;
		this.ProcessWholeBlock = true;
	}

	protected override void TransformBuffer()
	{
		// In OFB and CFB the cipher produces keystream in both directions, so decryption still
		// calls EncryptBlock. The other modes invert the block with DecryptBlock.
		if (TransformMode == System.Security.Cryptography.CipherMode.OFB || TransformMode == System.Security.Cryptography.CipherMode.CFB)
		{
			BteaCore.EncryptBlock(this.BlockBuffer, this.keyWords);
		}
		else
		{
			BteaCore.DecryptBlock(BlockBuffer, keyWords);
		}
	}
}
}
