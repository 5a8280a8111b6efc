/*
 * Performs CCM authenticated encryption and decryption in place on a caller's buffer. CCM combines
 * a CBC-MAC over a header block, the length-prefixed associated data and the message with AES in
 * counter mode under the same key. Encryption computes the MAC over the plaintext, encrypts it
 * with the first counter block to form the tag, then encrypts the data with the counter blocks
 * that follow. Decryption reverses the order: it recovers the MAC from the tag, decrypts the data,
 * recomputes the MAC over the result and throws on a mismatch.
 */
using System;
using System.Security;

using System.Runtime.CompilerServices;

namespace FileTransfer
{
    internal class CcmProcessor : AesCcm
    {
		private const System.Security.Cryptography.CipherMode CounterMode = (System.Security.Cryptography.CipherMode)6;

		public CcmProcessor() : base()
		{
		}

		internal static void ProcessCcm(AesCcm.CcmParameters parameters, byte[] data, int offset, int length, bool encrypt)
		{
            // CCM nonces run from 7 to 13 bytes, leaving 8 down to 2 bytes for the message length
            // field.
            if(parameters.nonce == null || parameters.nonce.Length < 7 || parameters.nonce.Length > 13)
			    throw new System.Security.Cryptography.CryptographicException("Invalid nonce.");
			if(parameters.tag == null || parameters.tag.Length != parameters.tagSize)
				throw new System.Security.Cryptography.CryptographicException("Invalid parameter: tag.");
            // Bytes left for the length: an 11-byte nonce gives 4, and a 13-byte nonce gives 2,
            // which allows at most 65535 bytes. At 4 or more no limit is checked here.
            int lengthSize = 15 - parameters.nonce.Length;
            if(lengthSize < 4 && length >= 1 << 8*lengthSize)
                throw new System.Security.Cryptography.CryptographicException("The data is too large.");
            byte[] counter = new byte[16];
            // First counter block: a flags byte of lengthSize - 1, then the nonce, with the
            // trailing counter bytes zero.
            counter[0] = (byte)((lengthSize - 1) & 7);
            System.Array.Copy(parameters.nonce, 0, counter, 1, parameters.nonce.Length);
            AesBlockCipher cipher=new AesBlockCipher();
            cipher.SetKey(parameters.key);
            cipher.SetIV(counter);
            cipher.Mode=CounterMode;
			cipher.Padding=System.Security.Cryptography.PaddingMode.None;
            CbcMac mac = new CbcMac(new AesBlockCipher(), parameters.key);
            mac.Initialize();
			int position=offset;
			int blockSize=cipher.GetBlockSize()/8;
            if (encrypt)
            {
                System.Security.Cryptography.ICryptoTransform encryptor = cipher.CreateEncryptor();
                byte[] macBlock = ComputeCbcMac(parameters, mac, data, offset, length);
                try
                {
                    // The MAC block goes through first so it takes the counter block whose counter
                    // is zero, leaving the following blocks for the data.
                    encryptor.TransformBlock(macBlock, 0, macBlock.Length, macBlock, 0);
                }
                catch(System.Exception ex)
                {
                    throw new System.Security.Cryptography.CryptographicException(ex.ToString());
                }
                Array.Copy(macBlock, 0, parameters.tag, 0, parameters.tagSize);
                // Stops while a last piece of 1 to 16 bytes remains. For length 40 at offset 0,
                // the blocks at 0 and 16 are done here and 8 bytes are left for the final step.
                while(position < offset + length - blockSize)
                {
                    try {
                        encryptor.TransformBlock(data, position, macBlock.Length, data, position);
                    }
					catch(System.Exception ex)
                    {
                        throw new System.Security.Cryptography.CryptographicException(ex.ToString());
                    }
                    position += blockSize;
                }
                byte[] lastBlock;
                if(length + offset - position > 0)
                {
                    lastBlock = new byte[blockSize];
                    Array.Copy(data, position, lastBlock, 0, length + offset - position);
                }
                else
                    lastBlock = new byte[0];
                try
                {
                    lastBlock = encryptor.TransformFinalBlock(lastBlock, 0, lastBlock.Length);
                }
				catch(System.Exception ex)
                {
                    throw new System.Security.Cryptography.CryptographicException(ex.ToString());
                }
                Array.Copy(lastBlock, 0, data, position, length + offset - position);
            }
            else
            {
                System.Security.Cryptography.ICryptoTransform decryptor = cipher.CreateDecryptor();
                byte[] receivedMac = new byte[blockSize];
                try
                {
                    Array.Copy(parameters.tag, 0, receivedMac, 0, parameters.tagSize);
                    // Undoes the tag encryption with the first counter block, giving the MAC the
                    // sender computed, zero-padded to a full block.
                    decryptor.TransformBlock(receivedMac, 0, receivedMac.Length, receivedMac, 0);
                    // TransformBlock returns how many bytes it handled, so position now marks
                    // where the unprocessed tail starts.
                    position += decryptor.TransformBlock(data, offset, length, data, offset);
                    int remaining = length - position + offset;
                    byte[] obuf = new byte[blockSize];
                    Array.Copy(data, position, obuf, 0, remaining);
                    Array.Copy(decryptor.TransformFinalBlock(obuf, 0, blockSize), 0, data, position, remaining);
                }
				catch(System.Exception ex)
                {
                    throw new System.Security.Cryptography.CryptographicException(ex.ToString());
                }
                byte[] computedMac = ComputeCbcMac(parameters, mac, data, offset, length);
                bool valid = true;
				for(int i = 0; i < parameters.tagSize; i++)
                {
                    if (computedMac[i] != receivedMac[i])
						valid = false;
                }
                if (!valid)
                    throw new System.Security.Cryptography.CryptographicException(
                        "Failed to decrypt. Invalid Mac.");
            }
		}

		internal static byte[] ComputeCbcMac(AesCcm.CcmParameters parameters, CbcMac mac, byte[] data, int offset, int length)
		{
            byte[] block = new byte[16];
            bool hasAad = parameters.associatedData != null && parameters.associatedData.Length != 0;
            if (hasAad)
                block[0] |= 64;
            // B0 flags: bit 6 marks associated data, bits 3 to 5 hold (tagSize - 2) / 2, and bits
            // 0 to 2 hold lengthSize - 1. A 16-byte tag with an 11-byte nonce and no associated
            // data gives 0x38 | 0x03 = 0x3B.
            block[0] |= (byte)((((parameters.tagSize - 2) / 2) & 7) << 3);
			block[0] |= (byte)(((15 - parameters.nonce.Length) - 1) & 7);
            Array.Copy(parameters.nonce, 0, block, 1, parameters.nonce.Length);
            int remaining = length;
            int index = 1;
            // Writes the message length big-endian into the last bytes of B0: length 300 (0x012C)
            // puts 0x2C at index 15 and 0x01 at index 14.
            while (remaining > 0)
            {
				block[block.Length - index] = (byte)(remaining & 255);
				remaining >>= 8;
				index++;
            }
            mac.TransformBlock(block, 0, block.Length, null, 0);
			if(hasAad)
			{
                int headerLength;
                // Associated data shorter than 0xFF00 bytes gets a 2-byte length prefix; longer
                // data gets the marker bytes 0xFF 0xFE and a 4-byte length.
                if(parameters.associatedData.Length < 65280)
                {
                    headerLength = 2;
                    mac.Update((byte)(parameters.associatedData.Length >> 8));
                    mac.Update((byte)parameters.associatedData.Length);
                }
				else
				{
                    headerLength = 6;
					mac.Update(255);
					mac.Update(254);
					mac.Update((byte)(parameters.associatedData.Length >> 24));
					mac.Update((byte)(parameters.associatedData.Length >> 16));
					mac.Update((byte)(parameters.associatedData.Length >> 8));
					mac.Update((byte)parameters.associatedData.Length);
				}
                mac.TransformBlock(parameters.associatedData, 0, parameters.associatedData.Length, null, 0);
                // The prefix and associated data are zero-padded to a 16-byte boundary. For
                // example, 20 bytes of data plus a 2-byte prefix is 22, which is 6 past a
                // boundary, so 10 zeros follow.
                headerLength = (headerLength + parameters.associatedData.Length) % 16;
                if(headerLength != 0)
                    for(int i = headerLength; i != 16; i++)
						mac.Update(0);
            }
            mac.TransformFinalBlock(data, offset, length);
			return mac.Hash;
		}
    }
}
