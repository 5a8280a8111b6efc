/*
 * Computes a CBC-MAC: the data runs through the algorithm's CBC encryptor, and the final output
 * serves as the hash. One block is always held back in buffer so that HashFinal can pass the last,
 * possibly partial, block to TransformFinalBlock, where the padding applies. The short constructor
 * uses a 16-byte zero IV, Zeros padding and a hash size of half the block size in bits.
 */
using System;
using System.Security.Cryptography;
namespace AeadCiphers
{
	internal class CbcMacHash : HashAlgorithm
	{
		private SymmetricAlgorithmBase algorithm;

		private ICryptoTransform encryptor;

		private byte[] key;

		private byte[] iv;

		private byte[] buffer;

		private int bufferPosition;

		private CbcMacHash()
		{
		}

		public CbcMacHash(SymmetricAlgorithmBase algorithm, byte[] key)
			:
			this(algorithm, key, new byte[16], algorithm.GetBlockSize() / 2, PaddingMode.Zeros)
		{
		}

		public CbcMacHash(SymmetricAlgorithmBase algorithm, byte[] key, byte[] iv, int hashSize, PaddingMode padding)
		{
			HashSizeValue = hashSize;
			this.algorithm = algorithm;
			this.algorithm.Mode = CipherMode.CBC;
			this.algorithm.Padding = padding;
			this.key = key;
			this.iv = iv;
			buffer = new byte[algorithm.GetBlockSize()/8];
			Initialize();
		}

		public override void Initialize()
		{
			bufferPosition = 0;
			for (int i = 0; i < buffer.Length; i++)
			{
				buffer[i] = 0;
			}
			// A new encryptor is created only on first use or when the existing one reports that
			// it cannot be reused.
			if (encryptor == null || !encryptor.CanReuseTransform)
			{
				encryptor = algorithm.CreateEncryptor(key, iv);
			}
		}

		public void AddByte(byte value)
		{
			if (bufferPosition == buffer.Length)
			{
				try
				{
					encryptor.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
				}
				catch (Exception ex)
				{
					// Any failure from the transform is rethrown as a CryptographicException
					// carrying the original exception's text.
					throw new CryptographicException(ex.ToString());
				}
				bufferPosition = 0;
			}
			buffer[bufferPosition++] = value;
		}

		protected override void HashCore(byte[] data, int offset, int count)
		{
			int num = buffer.Length;
			int num2 = num - bufferPosition;
			// The strict comparisons leave a block that exactly fills the buffer unencrypted until
			// more data arrives or HashFinal runs.
			if (count > num2)
			{
				Array.Copy(data, offset, buffer, bufferPosition, num2);
				try
				{
					encryptor.TransformBlock(buffer, 0, num, buffer, 0);
				}
				catch (Exception ex)
				{
					throw new CryptographicException(ex.ToString());
				}
				bufferPosition = 0;
				count -= num2;
				offset += num2;
				while (count > num)
				{
					try
					{
						encryptor.TransformBlock(data, offset, num, buffer, 0);
					}
					catch (Exception ex2)
					{
						throw new CryptographicException(ex2.ToString());
					}
					count -= num;
					offset += num;
				}
			}
			Array.Copy(data, offset, buffer, bufferPosition, count);
			bufferPosition += count;
		}

		protected override byte[] HashFinal()
		{
			byte[] result;
			try
			{
				result = encryptor.TransformFinalBlock(buffer, 0, bufferPosition);
			}
			catch (Exception ex)
			{
				throw new CryptographicException(ex.ToString());
			}
			// When the last block was full, the result is cut to its first block; for example,
			// with 16-byte blocks and 16 buffered bytes, only 16 bytes are returned.
			if (bufferPosition == algorithm.GetBlockSize() / 8)
			{
				byte[] array = new byte[algorithm.GetBlockSize() / 8];
				Array.Copy(result, 0, array, 0, array.Length);
				result = array;
			}
			// Resetting here lets the same instance hash a new message.
			Initialize();
			return result;
		}
	}
}
