/*
 * Decrypts 64-byte blocks by sending each chainBlock through ProcessChainBlock to a WideBlockCore.
 */
using System.Security.Cryptography;
namespace AeadCiphers
{
	internal class WideBlockDecryptor : CngDecryptorBase
	{
		private WideBlockCore core = new WideBlockCore();

		internal WideBlockDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long macLen, int flag)
			:
		base(iv, 64, 64, mode, padding, 64)
		{
			core.Initialize(key, iv, macLen, flag);
			processesDirectly = true;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void ProcessChainBlock()
		{
			// chainBlock is passed to the core but never reassigned, so the array itself carries
			// the result.
			core.DecryptBlock(chainBlock);
		}
	}
}
