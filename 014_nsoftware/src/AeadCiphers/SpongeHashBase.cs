/*
 * Finishes a sponge hash: it pads the pending input, absorbs it, and squeezes output bytes from
 * the rate lanes until HashSizeValue bits are produced. The defaults are a 512-bit output and a
 * 136-byte rate; subclasses, or SetHashSize, change them before hashing.
 */
using System;

namespace AeadCiphers
{
    /// <summary>
    /// Sponge hash built on SpongeAlgorithm; RateBytes is the rate in bytes and sets how many lanes are
    /// absorbed and squeezed per block.
    /// </summary>
    internal class SpongeHashBase : SpongeAlgorithm
    {
        protected int securityBits = 256;

        public SpongeHashBase()
        {
            this.HashSizeValue = 512;
            this.RateBytes = 136;
        }

        public void SetHashSize(int hashSize)
        {
            HashSizeValue = hashSize;
        }


        /// <summary>
        /// Computes the final hash
        /// </summary>
        /// <returns> Hash </returns>
        protected override byte[] HashFinal()
        {
            byte[] block = Pad(PendingInput, PendingLength);
            HashValue = new byte[this.HashSizeValue / 8];

            int outputIndex = 0;

            while (outputIndex < HashSizeValue / 8)
            {
                this.AbsorbBlock(block, this.RateBytes);
                for (int y = 0; y < 5; y++)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        // Only lanes whose index x + 5y lies within the rate are read, in
                        // ascending index and little-endian; e.g. a rate of 136 exposes 17 lanes.
                        if (x + 5 * y < this.RateBytes / 8)
                        {
                            UInt64 lane = this.Lanes[x][y];

                            for (int byteIndex = 0; byteIndex < 8 && outputIndex < HashSizeValue / 8; byteIndex++)
                            {
                                HashValue[outputIndex] = (byte)lane;

                                ++outputIndex; lane = lane >> 8;
                            }
                        }
                    }
                }
                // Each further pass absorbs an all-zero block before reading the lanes again.
                block = new byte[this.RateBytes];
            }
            return HashValue;
        }

        private byte[] Pad(byte[] data, int length)
        {
            // Pads to a multiple of RateBytes: 0x1F goes right after the data and 0x80 is XORed
            // into byte RateBytes − 1. With rate 136 and 135 pending bytes, both land on byte 135,
            // which becomes 0x9F.
            byte[] padded = new byte[length + RateBytes - length % RateBytes];
            Array.Copy(data, 0, padded, 0, length);
            padded[length] = 0x1F;
            padded[RateBytes - 1] ^= 0x80;
            return padded;
        }
    }
}
