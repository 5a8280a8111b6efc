/*
 * Implements the per-mode loops for CipherModeTransform on top of a single hook, ComputeKeystream,
 * which a subclass implements by running its cipher over chainBlock. Each loop stages data in
 * chainBlock, calls the hook and reads the result back from chainBlock. The chaining modes start
 * from initialVector and write the final register back to it, so the next call continues the same
 * chain. TransformFinalBlock adds padding and routes the input to the direct, CTS or block path.
 */
using System;
using System.Security.Cryptography;
namespace AeadCiphers
{
	internal abstract class BlockModeTransform : CipherModeTransform
	{
		protected abstract void ComputeKeystream();

		protected BlockModeTransform(byte[] iv, int bs, int bb, CipherMode mode, PaddingMode padding, int te)
			:
		base(iv, bs, bb, mode, padding, te)
		{
		}

		protected override void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(input, inputOffset, chainBlock, 0, inputBlockSize);
				inputOffset += inputBlockSize;
				ComputeKeystream();
				Array.Copy(chainBlock, 0, output, outputOffset, inputBlockSize);
				outputOffset += inputBlockSize;
				count -= inputBlockSize;
			}
		}

		protected override void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
			while (count > 0)
			{
				for (int i = 0; i < inputBlockSize; i++)
				{
					// CBC XORs the plaintext into the previous ciphertext block, or into the IV on
					// the first pass, before the hook encrypts it.
					chainBlock[i] ^= input[inputOffset++];
				}
				ComputeKeystream();
				Array.Copy(chainBlock, 0, output, outputOffset, inputBlockSize);
				outputOffset += inputBlockSize;
				count -= inputBlockSize;
			}
			// Saving the last ciphertext block lets a following call continue the chain from where
			// this one stopped; ProcessCts depends on this.
			Array.Copy(chainBlock, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
			while (count > 0)
			{
				ComputeKeystream();
				// The last pass may use only part of the keystream block, so the input need not be
				// a whole number of blocks.
				int num = Math.Min(count, inputBlockSize);
				int num2 = 0;
				while (num2 < num)
				{
					output[outputOffset++] = (byte)(chainBlock[num2] ^ input[inputOffset++]);
					num2++;
					count--;
				}
			}
			Array.Copy(chainBlock, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
			byte[] array = new byte[inputBlockSize];
			while (count > 0)
			{
				Array.Copy(chainBlock, 0, array, 0, inputBlockSize);
				ComputeKeystream();
				output[outputOffset++] = (byte)(chainBlock[0] ^ input[inputOffset++]);
				count--;
				// The register shifts left by one byte: old bytes 1 through n-1 move to the front,
				// and the new keystream byte fills the last slot.
				chainBlock[inputBlockSize - 1] = chainBlock[0];
				Array.Copy(array, 1, chainBlock, 0, inputBlockSize - 1);
			}
			Array.Copy(chainBlock, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
			byte[] array = new byte[inputBlockSize];
			while (count > 0)
			{
				Array.Copy(chainBlock, 0, array, 0, inputBlockSize);
				ComputeKeystream();
				byte b = (byte)(chainBlock[0] ^ input[inputOffset++]);
				// CFB-8 feeds back the output ciphertext byte, whereas OFB-8 feeds back the
				// keystream byte.
				chainBlock[inputBlockSize - 1] = b;
				output[outputOffset++] = b;
				count--;
				Array.Copy(array, 1, chainBlock, 0, inputBlockSize - 1);
			}
			Array.Copy(chainBlock, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
			while (count > 0)
			{
				ComputeKeystream();
				int num = Math.Min(count, inputBlockSize);
				int num2 = 0;
				while (num2 < num)
				{
					byte b = (byte)(chainBlock[num2] ^ input[inputOffset++]);
					// Each ciphertext byte overwrites its keystream byte, so the register holds
					// ciphertext when the next block is encrypted.
					chainBlock[num2] = b;
					output[outputOffset++] = b;
					num2++;
					count--;
				}
			}
			Array.Copy(chainBlock, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessDirect(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			// chainBlock is resized to this call's length so the hook sees exactly count bytes; a
			// later call with a different length allocates a new array.
			if (chainBlock == null || chainBlock.Length != count)
			{
				chainBlock = new byte[count];
			}
			Array.Copy(input, inputOffset, chainBlock, 0, count);
			ComputeKeystream();
			Array.Copy(chainBlock, 0, output, outputOffset, count);
		}

		protected override byte[] ProcessCts(byte[] input, int inputOffset, int count)
		{
			byte[] array = new byte[count + carryCount];
			// Everything except the last block-and-a-bit (more than one block, at most two) is
			// encrypted now and the rest is kept in carryBuffer. With 16-byte blocks and 40 bytes
			// in, 16 bytes are encrypted and 24 are carried.
			int num = ProcessBuffered(input, inputOffset, count, array, 0);
			if (carryCount <= inputBlockSize)
			{
				throw new Exception("CTS require the plaintext to be longer than one block.");
			}
			byte[] array2 = new byte[inputBlockSize];
			// The first carried block is encrypted. ProcessCbc stores its output in initialVector,
			// so the zero-padded partial block below chains from it.
			ProcessCbc(carryBuffer, 0, inputBlockSize, array2, 0);
			for (int i = carryCount; i < carryBuffer.Length; i++)
			{
				carryBuffer[i] = 0;
			}
			byte[] array3 = new byte[inputBlockSize];
			ProcessCbc(carryBuffer, inputBlockSize, inputBlockSize, array3, 0);
			byte[] array4 = new byte[num + carryCount];
			Array.Copy(array, 0, array4, 0, num);
			Array.Copy(array3, 0, array4, num, array3.Length);
			// The output ends with the padded last block's ciphertext, followed by the first
			// carryCount minus one block of bytes from the block before it. In the 40-byte example
			// this gives 16 + 16 + 8 bytes.
			Array.Copy(array2, 0, array4, num + array3.Length, carryCount - inputBlockSize);
			return array4;
		}

		protected override void ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				// segmentPosition is the offset inside the current keystream block and persists
				// across calls, so a new block is generated only after the previous one is used
				// up.
				if (segmentPosition == 0)
				{
					Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
					ComputeKeystream();
				}
				int wI = segmentPosition;
				int num = inputBlockSize - wI;
				// Example with 16-byte blocks: at position 10 with 4 bytes left, all 4 are used
				// and position becomes 14. With 10 bytes left instead, the 6 remaining keystream
				// bytes are used, the counter is incremented and position resets to 0.
				if (num > count)
				{
					num = count;
					segmentPosition += num;
				}
				else
				{
					IncrementCounter(initialVector);
					segmentPosition = 0;
				}
				int num2 = wI + num;
				for (int i = wI; i < num2; i++)
				{
					output[outputOffset++] = (byte)(chainBlock[i] ^ input[inputOffset++]);
				}
				count -= num;
			}
		}

		public virtual void ProcessAdditionalData(byte[] input, byte[] output, int align)
		{
		}

		public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
		{
			if (inputOffset + inputCount > input.Length)
			{
				throw new Exception("Offset and length combination goes beyond bounds of array.");
			}
			if (processesDirectly)
			{
				byte[] array = new byte[inputCount];
				ProcessDirect(input, inputOffset, inputCount, array, 0);
				return array;
			}
			if (mode == CipherMode.CTS)
			{
				return ProcessCts(input, inputOffset, inputCount);
			}
			int num = inputCount % inputBlockSize;
			// OFB, CFB and counter mode can end on a partial block, so only the other modes reject
			// an unaligned length when padding is None.
			if (mode != CipherMode.OFB && num > 0 && padding == PaddingMode.None && mode != CipherMode.CFB && mode != CounterMode)
			{
				throw new Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
			}
			if (padding != PaddingMode.None && mode != CipherMode.OFB)
			{
				// num2 always lies between 1 and inputBlockSize, so aligned input still gets a
				// full block of padding. For 16-byte blocks and 20 bytes of input, 12 bytes are
				// added, each 0x0C under PKCS7.
				int num2 = inputBlockSize - num;
				if (num2 > 0)
				{
					byte[] array2 = new byte[inputCount + num2];
					Array.Copy(input, inputOffset, array2, 0, inputCount);
					byte b = 0;
					switch (padding)
					{
					case PaddingMode.PKCS7:
					case PaddingMode.ANSIX923:
					case PaddingMode.ISO10126:
						b = (byte)num2;
						break;
					case PaddingMode.Zeros:
						b = 0;
						break;
					}
					byte[] array3 = null;
					if (padding == PaddingMode.ISO10126)
					{
						if (!EmptyBytes.AllowDeprecatedPadding)
						{
							throw new EngineException(702, "ISO10126 is deprecated.");
						}
						array3 = RandomGenerator.GetBytes(inputBlockSize);
					}
					for (int i = inputCount; i < inputCount + num2; i++)
					{
						byte b2 = b;
						// For ANSIX923 and ISO10126, only the final pad byte holds the count, and
						// the earlier ones are zero or random. PKCS7 repeats the count in every
						// byte, and Zeros writes zero throughout.
						if (i < inputCount + num2 - 1)
						{
							switch (padding)
							{
							case PaddingMode.ANSIX923:
								b2 = 0;
								break;
							case PaddingMode.ISO10126:
								b2 = array3[i % inputBlockSize];
								break;
							}
						}
						array2[i] = b2;
					}
					input = array2;
					inputOffset = 0;
					inputCount += num2;
				}
			}
			byte[] array4 = new byte[inputCount];
			ProcessBlocks(input, inputOffset, inputCount, array4, 0);
			return array4;
		}
	}
}
