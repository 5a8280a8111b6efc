/*
 * Decrypts with the block cipher. The constructor expands the key into masking keys, rotation keys
 * and a round count, and DecryptBlock applies the cipher to the base class's chain block with
 * them.
 */
using System.Security.Cryptography;

namespace AeadCiphers
{
	//Decryption transform for the block cipher.
	internal class CipherDecryptor: CngDecryptorBase {
		//Creates an instance of the decryptor.
		uint [] maskingKeys = new uint[16];
		byte [] rotationKeys = new byte[16];
		int rounds = 16;

		internal CipherDecryptor(byte[] e, byte[] o, CipherMode @as, PaddingMode by, int ce) : base(o, 8, 8, @as, by, ce) {
			// The round count returned by key expansion replaces the default of 16.
			rounds = CipherCore.ExpandKey(e, maskingKeys, rotationKeys);
			
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void DecryptBlock() {
			// In CFB and OFB the keystream comes from encrypting the chain block, so decryption
			// runs the forward cipher here.
			if (mode == CipherMode.CFB || mode == CipherMode.OFB) {
				CipherCore.EncryptBlock(chainBlock, maskingKeys, rotationKeys, rounds);
			}
			else {
				CipherCore.DecryptBlock(chainBlock, maskingKeys, rotationKeys, rounds);
			}
		}
	}
}
