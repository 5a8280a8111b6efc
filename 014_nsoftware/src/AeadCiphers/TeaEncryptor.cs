/*
 * Encrypts through the shared block-cipher base class. It loads the 16-byte key into four words
 * once and runs BteaCore.EncryptBlock on the block buffer in place.
 */
using System.Security.Cryptography;
using AeadCiphers;

namespace AeadCiphers {
class TeaEncryptor : BlockCipherEncryptorBase
{
	private uint[] keyWords = new uint[4];

	internal TeaEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int blockSize,
		int feedbackSize)
		: base(iv, blockSize, blockSize, mode, padding, feedbackSize)
	{
		BteaCore.LoadKeyWords(key, keyWords);
		
		this.VariableBlockSize = true;
		this.ProcessWholeBlock = true;
	}

	protected override void EncryptBuffer()
	{
		BteaCore.EncryptBlock(this.BlockBuffer, this.keyWords);
	}
}
}
