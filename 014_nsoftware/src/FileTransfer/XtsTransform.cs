/*
 * Implements AES in XTS mode as a block transform. The key is split in half, with the first half
 * keying the data cipher and the second keying the tweak cipher. Each data unit, 512 bytes by
 * default, has a number. Its tweak is that number encrypted, XORed in before and after each
 * block's cipher and multiplied by x in GF(2^128) after each block. Process carries sectorNumber
 * and unitOffset across TransformBlock calls so the tweak restarts at unit boundaries, and
 * TransformFinalBlock resets them to the starting sector. A final length that is not a multiple of
 * 16 is handled by ciphertext stealing.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace FileTransfer
{
	internal class XtsTransform : System.Security.Cryptography.ICryptoTransform, IDisposable
	{
		private const int BlockSize = 16;
		private uint[] tweakKeySchedule;
		private uint[] encryptKeySchedule = new uint[64];
		private uint[] decryptKeySchedule = new uint[64];
		private byte[] tweak;
		private int rounds = 10;
		private long sectorNumber;
		private long startSector;
		/// <summary>
		/// Index of the next block within the current data unit, carried between Process calls.
		/// </summary>
		private int unitOffset;
		private bool isEncrypt;
		protected byte[] buffer;
        public int DataUnitSize = 512;
		private bool disposed;

		/* Create a working instance. */
		internal XtsTransform(byte[] key)
        {
            // Each half is one AES key: a 64-byte key yields two 32-byte keys, and a 32-byte key
            // two 16-byte keys.
            int half = key.Length / 2;
            tweakKeySchedule = new uint[64];
            uint[] unusedSchedule = new uint[64];
            buffer = new byte[BlockSize];
            // The round count from the data key is also used for the tweak cipher, which holds
            // because both halves have the same length.
            rounds = AesBlockCipher.ExpandKey(key, 0, half, encryptKeySchedule, decryptKeySchedule);
            AesBlockCipher.ExpandKey(key, half, half, tweakKeySchedule, unusedSchedule);
		}

		/* Create an instance, determine IsEncrypt. */
		internal XtsTransform(byte[] key, bool encrypt) : this(key)
			=> isEncrypt = encrypt;

		/// <summary>
		/// Result is true when it's safe to reuse a transform from this module.
		/// </summary>
		public bool IsReusable() => true;

		/// <summary>
		/// Result is true when more than one block can be transformed at once.
		/// </summary>
		public bool SupportsMultipleBlocks() => true;

		/// <summary>
		/// Returns the input block size in bytes.
		/// </summary>
		public int GetInputBlockSizeCore() => BlockSize;

		/// <summary>
		/// Returns the output block size in bytes.
		/// </summary>
		public int GetOutputBlockSizeCore() => BlockSize;

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			// Rounds down to whole blocks and reports that count, leaving any partial tail for
			// TransformFinalBlock; for example, 40 bytes give 32.
			inputCount = (inputCount / BlockSize) * BlockSize;
			Process(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
			return inputCount;
		}

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            byte[] outputBuffer = new byte[inputCount];
            Process(inputBuffer, inputOffset, inputCount, outputBuffer, 0, true);
            // Rewinds to the starting sector and clears the tweak, so the next Process recomputes
            // it and a reused transform starts from the same sector.
            sectorNumber = startSector;
            unitOffset = 0;
            tweak = null;
            return outputBuffer;
        }

		public void EncryptSector(byte[] data, long sector)
		{
			isEncrypt = true;
			SetSectorNumber(sector);
            // Transforms the buffer in place as one final piece, so a length that is at least 16
            // but not a multiple of 16 is allowed.
            Process(data, 0, data.Length, data, 0, true);
        }

		public void DecryptSector(byte[] data, long sector)
		{
			isEncrypt = false;
			SetSectorNumber(sector);
            Process(data, 0, data.Length, data, 0, true);
		}

		public void SetSectorNumber(long sector)
		{
			sectorNumber = sector;
			startSector = sector;
			unitOffset = 0;
			tweak = new byte[BlockSize];
			ComputeTweak();
		}

		public void SetDataUnitSize(int size) => DataUnitSize = size;

		private void ComputeTweak()
		{
            // Writes the sector number into the tweak buffer, then encrypts it with the tweak key
            // schedule.
            StringHelper.WriteInt64(sectorNumber, tweak, 0, BlockSize);
            AesBlockCipher.EncryptBlock(tweak, tweakKeySchedule, rounds);
		}

		/// <summary>
		/// Multiplies the tweak by x in GF(2^128), with byte 0 least significant. Each byte shifts
		/// left one bit and takes in the top bit of the byte before it. A bit shifted out of byte
		/// 15 is folded back by XORing 0x87 into byte 0.
		/// </summary>
		private void MultiplyTweak()
        {
            byte carryIn = 0;
			byte carryOut = 0;
            for (int i = 0; i < BlockSize; i++)
            {
				carryOut = (byte)((tweak[i] >> 7) & 1);
				tweak[i] = (byte)((tweak[i] << 1) + carryIn);
				carryIn = carryOut;
            }

			if(carryOut != 0)
				tweak[0] ^= 0x87;
		}

		private void CipherBuffer()
        {
            if (isEncrypt)
                AesBlockCipher.EncryptBlock(buffer, encryptKeySchedule, rounds);
            else
                AesBlockCipher.EncryptBlock(buffer, decryptKeySchedule, rounds);
		}

		/// <summary>
        /// Encrypt/Decrypt provided data.
		/// </summary>
        /// <param name="input">Input Data</param>
        /// <param name="inOff">Input Offset</param>
        /// <param name="len">Length of input</param>
        /// <param name="output">Transformed Data</param>
        /// <param name="outOff">Offset to begin output</param>
		private void Process(byte[] input, int inOff, int len, byte[] output, int outOff, bool isFinal)
        {
            if (len == 0)
                return;

            // Any non-empty input needs at least one full block, because ciphertext stealing
            // cannot work with less.
            if (len < BlockSize)
                throw new System.Security.Cryptography.CryptographicException("Invalid Input.");

            /* Number of full blocks. */
            int fullBlocks = len / BlockSize;
            /* Length of partial block, 0 if block is full. */
            int partialLength = len % BlockSize;

            /* Error check input length for underflow. */
            if (!isFinal && partialLength > 0)
                throw new System.Security.Cryptography.CryptographicException("Invalid Input.");

            // With a partial tail, the last full block is held back to pair with it in the
            // stealing step.
            int blocksToProcess = (partialLength == 0) ? fullBlocks : fullBlocks - 1;

            if (tweak == null)
            {
                tweak = new byte[BlockSize];
                ComputeTweak();
            }

            int block;
            int remaining = len;
            for (block = 0; block < blocksToProcess && remaining > 0; remaining -= BlockSize, block++)
            {
                Array.Copy(input, inOff, buffer, 0, BlockSize);
                inOff += BlockSize;

                // At each data-unit boundary after the first block, the sector number advances and
                // the tweak is recomputed from it rather than multiplied again. With 512-byte
                // units this happens every 32 blocks, counted across calls through unitOffset.
                if ((((unitOffset + block) % (DataUnitSize / BlockSize) == 0) && (unitOffset + block != 0)) )
                {
                    sectorNumber++;
                    ComputeTweak();
                }

                for (int i = 0; i < BlockSize; i++)
                    buffer[i] ^= tweak[i];

                CipherBuffer();

                for (int i = 0; i < BlockSize; i++)
                    buffer[i] ^= tweak[i];

                MultiplyTweak();

                Array.Copy(buffer, 0, output, outOff, BlockSize);
                outOff += BlockSize;
            }

            // If the processed blocks end exactly on a boundary, the next sector's tweak is
            // prepared here so the following call starts with it.
            if ((((unitOffset + block) % (DataUnitSize / BlockSize) == 0) && (unitOffset + block != 0)))
            {
                sectorNumber++;
                ComputeTweak();
            }
            unitOffset = (unitOffset + block) % (DataUnitSize / BlockSize);

            if (partialLength > 0)
            {
                byte[] savedTweak = new byte[BlockSize];

                // Decryption must undo the last full block with the next tweak and the stolen
                // block with the current one, so the current tweak is saved and the next one
                // computed first.
                if (!isEncrypt)
                {
                    Array.Copy(tweak, 0, savedTweak, 0, BlockSize);

                    MultiplyTweak();
                }

                Array.Copy(input, inOff, buffer, 0, BlockSize);
                inOff += BlockSize;

                for (int i = 0; i < BlockSize; i++)
                    buffer[i] ^= tweak[i];

                CipherBuffer();

                for (int i = 0; i < BlockSize; i++)
                    buffer[i] ^= tweak[i];

                if (isEncrypt)
                {
                    MultiplyTweak();
                }

                byte[] remWorker = new byte[partialLength];
                Array.Copy(buffer, 0, remWorker, 0, partialLength);

                // The partial input overwrites the front of the processed block, and the block's
                // remaining bytes stay in buffer to be carried into the final cipher.
                Array.Copy(input, inOff, buffer, 0, partialLength);

                if (!isEncrypt)
                {
                    Array.Copy(savedTweak, 0, tweak, 0, BlockSize);
                }

                for (int i = 0; i < BlockSize; i++)
                    buffer[i] ^= tweak[i];

                CipherBuffer();

                for (int i = 0; i < BlockSize; i++)
                    buffer[i] ^= tweak[i];

                // The full block is written first and the held-back partial bytes follow, so the
                // output has the same length as the input.
                Array.Copy(buffer, 0, output, outOff, BlockSize);
                outOff += BlockSize;
                Array.Copy(remWorker, 0, output, outOff, partialLength);
            }
        }

        #region ICryptoTransform data members

        public virtual bool CanReuseTransform => IsReusable();

        public virtual bool CanTransformMultipleBlocks => SupportsMultipleBlocks();

        public virtual int InputBlockSize => GetInputBlockSizeCore();

        public virtual int OutputBlockSize => GetOutputBlockSizeCore();

        #endregion

        /// <summary>
        /// Dispose object instance, disposing resources as needed.
        /// </summary>
        /// <param name="isDisposing">
        /// True if resources should be destroyed, False if referring to finalizer and do not call managed code.
        /// </param>
		protected virtual void Dispose2(bool isDisposing)
        {
            if (disposed)
				return;

			disposed = true;
		}

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~XtsTransform()
		{
			Dispose2(false);
		}

		#region IDispoable data members

		public void Dispose()
		{
			Dispose2(true);
		}
		#endregion
    }
}
