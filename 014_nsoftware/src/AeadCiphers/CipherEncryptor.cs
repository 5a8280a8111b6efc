/*
 * Encrypts with the block cipher. The key is expanded once in the constructor, and each
 * ComputeKeystream call encrypts the base class's chain block with the expanded keys.
 */
using System.Security.Cryptography;

namespace AeadCiphers
{
	//Encryption transform for the block cipher.
	internal class CipherEncryptor: BlockModeTransform {
		//Creates an instance of the encryptor.
		uint [] maskingKeys = new uint[16];
		byte [] rotationKeys = new byte[16];
		int rounds = 16;

		internal CipherEncryptor(byte[] e, byte[] o, CipherMode @as, PaddingMode by, int ce) : base(o, 8, 8, @as, by, ce) {
			// The round count returned by key expansion replaces the default of 16.
			rounds = CipherCore.ExpandKey(e, maskingKeys, rotationKeys);
			
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void ComputeKeystream() {
			CipherCore.EncryptBlock(chainBlock, maskingKeys, rotationKeys, rounds);
		}
	}
}
