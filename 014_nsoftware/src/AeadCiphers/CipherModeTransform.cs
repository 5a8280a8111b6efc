/*
 * Serves as the abstract ICryptoTransform base that holds state shared by every mode and chooses
 * the per-mode routine. TransformBlock checks bounds, then either hands the call to ProcessDirect
 * when processesDirectly is set, or trims the count and dispatches through ProcessBlocks based on
 * mode and feedbackSize. chainBlock, initialVector, carryBuffer, carryCount and segmentPosition
 * carry state from one call to the next, so one instance must process a single stream in order.
 */
using System;
using System.Security.Cryptography;
namespace AeadCiphers
{
	internal abstract class CipherModeTransform : ICryptoTransform, IDisposable
	{
		/// <summary>
		/// The value 6 lies outside the defined CipherMode members and is used here to mark counter
		/// mode.
		/// </summary>
		protected const CipherMode CounterMode = (CipherMode)6;

		protected System.Security.Cryptography.CipherMode mode = CipherMode.ECB;

		protected PaddingMode padding = PaddingMode.None;

		protected bool canReuseTransform;

		protected bool canTransformMultipleBlocks;

		protected int inputBlockSize;

		protected int outputBlockSize;

		protected int feedbackSize;

		protected byte[] chainBlock;

		protected byte[] initialVector;

		protected bool processesDirectly;

		protected byte[] carryBuffer;

		protected int carryCount;

		protected int segmentPosition;

		private bool disposed;

		protected CipherModeTransform(byte[] iv, int inputSize, int outputSize, CipherMode cipherMode, PaddingMode paddingMode, int feedback)
		{
			inputBlockSize = inputSize;
			outputBlockSize = outputSize;
			feedbackSize = feedback;
			mode = cipherMode;
			padding = paddingMode;
			// The IV is cloned because the chaining modes write their register back into
			// initialVector.
			initialVector = iv != null ? (byte[])iv.Clone() : null;
			chainBlock = new byte[inputBlockSize];
			// This holds two blocks for CTS, which keeps up to two blocks back until the final
			// call.
			carryBuffer = new byte[inputBlockSize * 2];
			carryCount = 0;
			segmentPosition = 0;
		}

		public virtual bool IsReusable()
		{
			return canReuseTransform;
		}

		public virtual bool SupportsMultipleBlocks()
		{
			return canTransformMultipleBlocks;
		}

		public virtual int GetInputBlockSize()
		{
			return inputBlockSize;
		}

		public virtual int GetOutputBlockSize()
		{
			return outputBlockSize;
		}

		public virtual bool CanReuseTransform
        {
			get
            {
				return IsReusable();
			}
        }

		public virtual bool CanTransformMultipleBlocks
        {
			get
            {
				return SupportsMultipleBlocks();
			}
        }

		public virtual int InputBlockSize
		{
			get
			{
				return GetInputBlockSize();
			}
		}

		public virtual int OutputBlockSize
        {
			get
            {
				return GetOutputBlockSize();
            }
        }

		public abstract byte[] TransformFinalBlock(byte[] buff, int offset, int count);

		protected abstract void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected abstract void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected abstract void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected abstract void ProcessOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected abstract void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected abstract void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected abstract void ProcessDirect(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected abstract byte[] ProcessCts(byte[] input, int inputOffset, int count);

		protected abstract void ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset);

		protected virtual void ReleaseResources(bool disposing)
		{
			if (!disposed)
			{
				// Only the flag is set here; no other resource is released.
				disposed = true;
			}
		}

		~CipherModeTransform()
		{
			ReleaseResources(disposing: false);
		}

		public void Dispose()
		{
			ReleaseResources(disposing: true);
		}

		public virtual int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			if (inputOffset + count > input.Length)
			{
				throw new Exception("Input offset and length combination goes beyond bounds of array.");
			}
			if (outputOffset + count > output.Length)
			{
				throw new Exception("Output offset and length combination goes beyond bounds of array.");
			}
			if (processesDirectly)
			{
				ProcessDirect(input, inputOffset, count, output, outputOffset);
				return count;
			}
			if (mode != CipherMode.CFB && mode != CipherMode.OFB)
			{
				if (mode != CounterMode || padding != PaddingMode.None)
				{
					// Except in CFB, OFB and unpadded counter mode, a partial tail is left
					// unprocessed. With 16-byte blocks, 40 bytes in gives 32 processed and 32
					// returned, so the caller must resend the remainder.
					count = count / inputBlockSize * inputBlockSize;
				}
			}
			return ProcessBlocks(input, inputOffset, count, output, outputOffset);
		}

		public int ProcessBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			if (mode == CipherMode.ECB)
			{
				ProcessEcb(input, inputOffset, count, output, outputOffset);
			}
			else if (mode == CipherMode.CBC)
			{
				ProcessCbc(input, inputOffset, count, output, outputOffset);
			}
			else if (mode == CipherMode.OFB)
			{
				// A feedbackSize of 8 selects the byte-wise OFB and CFB variants.
				if (feedbackSize == 8)
				{
					ProcessOfb8(input, inputOffset, count, output, outputOffset);
				}
				else
				{
					ProcessOfb(input, inputOffset, count, output, outputOffset);
				}
			}
			else if (mode == CipherMode.CFB)
			{
				if (feedbackSize == 8)
				{
					ProcessCfb8(input, inputOffset, count, output, outputOffset);
				}
				else
				{
					ProcessCfb(input, inputOffset, count, output, outputOffset);
				}
			}
			else
			{
				if (mode == CipherMode.CTS)
				{
					// CTS may process fewer bytes than it is given, so this returns the count
					// actually written.
					return ProcessBuffered(input, inputOffset, count, output, outputOffset);
				}
				if (mode == CounterMode)
				{
					ProcessCtr(input, inputOffset, count, output, outputOffset);
				}
			}
			return count;
		}

		protected int ProcessBuffered(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			int num = 0;
			// Counts the whole blocks to process now so that more than one and at most two blocks
			// stay carried. For 16-byte blocks, 8 carried plus 40 new bytes gives num 16 and
			// leaves 32 carried.
			for (; carryCount + count - num > 2 * inputBlockSize; num += inputBlockSize)
			{
			}
			if (num > 0)
			{
				byte[] array = new byte[carryCount + count];
				Array.Copy(carryBuffer, 0, array, 0, carryCount);
				Array.Copy(input, inputOffset, array, carryCount, count);
				ProcessCbc(array, 0, num, output, outputOffset);
				carryCount = array.Length - num;
				Array.Copy(array, num, carryBuffer, 0, carryCount);
			}
			else
			{
				// When num is 0, the total is at most two blocks, so it fits in carryBuffer.
				Array.Copy(input, inputOffset, carryBuffer, carryCount, count);
				carryCount += count;
			}
			return num;
		}

		protected void IncrementCounter(byte[] counter)
		{
			// Performs a big-endian increment with carry: ...00 FF becomes ...01 00, and all-FF
			// wraps to all zero.
			for (int num = counter.Length - 1; num >= 0; num--)
			{
				counter[num] = (byte)(counter[num] + 1 & 0xFF);
				if (counter[num] != 0)
				{
					break;
				}
			}
		}
	}
}
