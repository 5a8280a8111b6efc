/*
 * Computes SHA-512 as a HashAlgorithm. HashCore copies input byte by byte into a 128-byte buffer,
 * keeps a 128-bit bit count, and runs the compression function in ProcessBlock whenever the buffer
 * fills. HashFinal pads the last block with 0x80, zeros and the bit length, runs the final
 * compression or compressions, and writes the eight state words out big-endian. Initialize resets
 * the state to the SHA-512 starting values, and Clone copies every field so a partial hash can be
 * forked.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
    internal class Sha512Hasher : HashAlgorithm
    {
        /// <summary>
        /// Message block (in bytes)
        /// </summary>
        private const int BlockSizeBytes = 128;

        /// <summary>Hash state words</summary>
        protected ulong[] hashState = new ulong[8];

        /// <summary>Index for the buffer (number of bytes buffered)</summary>
        private int bufferIndex = 0;

        /// <summary>
        /// Holds the block being filled; between calls, the first bufferIndex bytes are valid
        /// message data.
        /// </summary>
        private byte[] buffer = new byte[BlockSizeBytes];

        /// <summary>
        /// Counts up to 2^128 bits, which is 2^125 bytes
        /// </summary>
        private ulong bitCountHigh = 0ul;

        /// <summary>
        /// Low 64 bits of the message length in bits; when it wraps to zero, the carry goes into
        /// bitCountHigh.
        /// </summary>
        private ulong bitCountLow = 0ul;

        /// <summary>
        /// Set once HashFinal has padded and compressed. A repeated HashFinal then rebuilds the
        /// digest from hashState without padding again, until Initialize clears the flag.
        /// </summary>
        private bool finalized = false;

        /// <summary>
        /// Set when the 128-bit bit counter wraps; HashCore stops buffering input from then on.
        /// </summary>
        private bool overflowed = false;



        /// <summary>
        /// The constructor
        /// </summary>
        public Sha512Hasher()
        {
            // 512 bits means HashFinal returns 64 bytes.
            this.HashSizeValue = 512;
            this.Initialize();
        }

        /// <summary>
        /// Copies the whole state into another instance
        /// </summary>
        /// <param name="create"> Target SHA Algorithm</param>
        protected void CopyStateTo(Sha512Hasher create)
        {
            // Copies element by element into the target's own arrays, so the two instances share
            // no buffer afterward.
            for (int i = 0; i < (create.hashState.Length); i++)
            {
                create.hashState[i] = this.hashState[i];
            }
            create.bufferIndex = this.bufferIndex;
            for (int j = 0; j < (create.buffer.Length); j++)
            {
                create.buffer[j] = this.buffer[j];
            }
            create.bitCountHigh = this.bitCountHigh;
            create.bitCountLow = this.bitCountLow;
            create.finalized = this.finalized;
            create.overflowed = this.overflowed;
        }

        /// <summary>
        /// Creates a copy of the hasher with the same state
        /// </summary>
        /// <returns> Returns a Clone object</returns>
        public virtual Object Clone()
        {
            // The constructor gives the new instance fresh initial state, which CopyStateTo then
            // overwrites.
            Sha512Hasher create = new Sha512Hasher();
            this.CopyStateTo(create);
            return create;
        }

        /// <summary>
        /// Initializes the buffer to original state
        /// </summary>
        public override void Initialize()
        {
            this.bitCountLow = 0ul;
            this.bitCountHigh = 0ul;
            this.bufferIndex = 0;

            // SHA-512 initial hash values.
            this.hashState[0] = 0x6a09e667f3bcc908;
            this.hashState[1] = 0xbb67ae8584caa73b;
            this.hashState[2] = 0x3c6ef372fe94f82b;
            this.hashState[3] = 0xa54ff53a5f1d36f1;
            this.hashState[4] = 0x510e527fade682d1;
            this.hashState[5] = 0x9b05688c2b3e6c1f;
            this.hashState[6] = 0x1f83d9abfb41bd6b;
            this.hashState[7] = 0x5be0cd19137e2179;

            this.finalized = false;
            this.overflowed = false;
        }


        /// <summary>
        /// Valid for shifts 1 to 63; every caller passes a constant in that range.
        /// </summary>
        private ulong RotateRight(ulong value, int shift)
        {
            return (value >> shift) | (value << (64 - shift));
        }


        /// <summary>
        /// Copmputes the final hash
        /// </summary>
        /// <returns> Hash </returns>
        protected override byte[] HashFinal()
        {

            if (!finalized)
            {
                PadMessage();

                // After the final block is compressed, the buffered message bytes and the bit
                // counts are cleared.
                for (int i = 0; i < (buffer.Length); i++)
                {
                    buffer[i] = 0x00;
                }

                bitCountLow = 0ul; ;
                bitCountHigh = 0ul;
                finalized = true;
            }

            HashValue = new Byte[this.HashSizeValue / 8];

            //iterates the buffer to array
            for (int i = 0; i < (HashValue.Length); i++)
            {
                // Big-endian output: byte i comes from word i/8 shifted right by (7 − i%8)·8. E.g.
                // i = 9 reads word 1 shifted by 48, which is its second-highest byte.
                HashValue[i] = (byte)(hashState[i >> 3] >> ((7 - (i & 7)) << 3));
            }

            return (HashValue);
        }


        /// <summary>
        /// Hashes the data, adds it into the buffer and executes the SHA512 function every 128 bytes of data
        /// </summary>
        /// <param name="data">data to hash</param>
        /// <param name="offset">zero based offset into MsgBuffer</param>
        /// <param name="count">length of MsgBuffer to process</param>
        protected override void HashCore(byte[] data, int offset, int count)
        {
            if (data == null)
            {
                throw (new ArgumentNullException("data"));
            }

            // Each byte adds 8 to the 128-bit counter; once the counter has wrapped, no further
            // bytes are buffered.
            while (count > 0 && !overflowed)
            {
                count--;
                buffer[bufferIndex++] = data[offset++];

                bitCountLow += 8ul;

                if (bitCountLow == 0ul)
                {
                    bitCountHigh++;

                    if (bitCountHigh == 0ul)
                    {
                        overflowed = true;
                    }
                }

                // A full block is compressed at once, and ProcessBlock resets bufferIndex to 0.
                if (bufferIndex == BlockSizeBytes)
                {
                    ProcessBlock();
                }
            }
        }

        /// <summary>
        /// The main SHA512 hash function
        /// </summary>
        private void ProcessBlock()
        {
            // Message schedule of 80 64-bit words.
            ulong[] words = new ulong[80];

            ulong a, b, c, d, e, f, g, h, s0, s1, ch, maj, t1, t2;


            for (int i = 0; i < 16; i++)
            {
                // Each of the first 16 words is read big-endian from eight consecutive buffer
                // bytes.
                words[i] = (((ulong)(this.buffer[i * 8])) << 56) & (0xFF00000000000000);
                words[i] |= ((ulong)(this.buffer[i * 8 + 1])) << 48 & (0x00FF000000000000);
                words[i] |= ((ulong)(this.buffer[i * 8 + 2])) << 40 & (0x0000FF0000000000);
                words[i] |= ((ulong)(this.buffer[i * 8 + 3])) << 32 & (0x000000FF00000000);
                words[i] |= ((ulong)(this.buffer[i * 8 + 4])) << 24 & (0x00000000FF000000);
                words[i] |= ((ulong)(this.buffer[i * 8 + 5])) << 16 & (0x0000000000FF0000);
                words[i] |= ((ulong)(this.buffer[i * 8 + 6])) << 8 & (0x000000000000FF00);
                words[i] |= ((ulong)(this.buffer[i * 8 + 7])) & (0x00000000000000FF);
            }

            // Later words mix earlier ones through σ0 (rotations 1 and 8, shift 7) and σ1
            // (rotations 19 and 61, shift 6).
            for (int t = 16; t < 80; t++)
            {
                s0 = RotateRight(words[t - 15], 1) ^ RotateRight(words[t - 15], 8) ^ (words[t - 15] >> 7);

                s1 = RotateRight(words[t - 2], 19) ^ RotateRight(words[t - 2], 61) ^ (words[t - 2] >> 6);
                words[t] = words[t - 16] + s0 + words[t - 7] + s1;
            }

            // The working variables start from the chaining state.
            a = hashState[0];
            b = hashState[1];
            c = hashState[2];
            d = hashState[3];
            e = hashState[4];
            f = hashState[5];
            g = hashState[6];
            h = hashState[7];


            // 80 rounds, each using one round constant and one schedule word.
            for (int j = 0; j < 80; j++)
            {
                /*** One round of SHA512 compression function on every block ***/
                s0 = RotateRight(a, 28) ^ RotateRight(a, 34) ^ RotateRight(a, 39);
                maj = (a & b) ^ (a & c) ^ (b & c);
                t2 = s0 + maj;
                s1 = RotateRight(e, 14) ^ RotateRight(e, 18) ^ RotateRight(e, 41);
                ch = (e & f) ^ (~e & g); 
                t1 = h + s1 + ch + RoundConstants[j] + words[j];
                h = g;
                g = f;
                f = e;
                e = d + t1;
                d = c;
                c = b;
                b = a;
                a = t1 + t2;
            }

            // Adding the round output back into the state, modulo 2^64, gives the new chaining
            // value.
            hashState[0] += a;
            hashState[1] += b;
            hashState[2] += c;
            hashState[3] += d;
            hashState[4] += e;
            hashState[5] += f;
            hashState[6] += g;
            hashState[7] += h;

            bufferIndex = 0;
        }

        /// <summary>
        /// Puts the buffer in the necessary state to receive the final hash
        /// </summary>
        private void PadMessage()
        {
            /* A 1 bit is added to the end of the message stream,
               followed by 0 to 127 zeros to pad it out */

            if (bufferIndex > (BlockSizeBytes - 17))
            {
                // With more than 111 bytes buffered, the 0x80 marker and the 16-byte length do not
                // both fit, so padding spills into a second block. E.g. with 120 bytes buffered,
                // 0x80 goes at 120, bytes 121–127 are zeroed and compressed, then bytes 0–111 of
                // the next block are zeroed.
                buffer[bufferIndex++] = 0x80;

                while (bufferIndex < BlockSizeBytes)
                {
                    buffer[bufferIndex++] = 0;
                }

                ProcessBlock();

                // ProcessBlock has reset bufferIndex to 0, so this loop zeroes the new block up to
                // the length field.
                while (bufferIndex < (BlockSizeBytes - 16))
                {
                    buffer[bufferIndex++] = 0;
                }
            }
            else
            {
                // The marker and zeros fit in one block here: with 5 bytes buffered, 0x80 goes at
                // 5 and bytes 6–111 are zeroed.
                buffer[bufferIndex++] = 0x80;

                while (bufferIndex < (BlockSizeBytes - 16))
                {
                    buffer[bufferIndex++] = 0;
                }
            }


            //Append the 64 most significant bits of the length
            buffer[112] = (byte)((bitCountHigh) >> 56);
            buffer[113] = (byte)((bitCountHigh) >> 48);
            buffer[114] = (byte)((bitCountHigh) >> 40);
            buffer[115] = (byte)((bitCountHigh) >> 32);
            buffer[116] = (byte)((bitCountHigh) >> 24);
            buffer[117] = (byte)((bitCountHigh) >> 16);
            buffer[118] = (byte)((bitCountHigh) >> 8);
            buffer[119] = (byte)bitCountHigh;

            //Append the 64 least significant bits of the length
            buffer[120] = (byte)(bitCountLow >> 56);
            buffer[121] = (byte)(bitCountLow >> 48);
            buffer[122] = (byte)(bitCountLow >> 40);
            buffer[123] = (byte)(bitCountLow >> 32);
            buffer[124] = (byte)(bitCountLow >> 24);
            buffer[125] = (byte)(bitCountLow >> 16);
            buffer[126] = (byte)(bitCountLow >> 8);
            buffer[127] = (byte)bitCountLow;

            // Compresses the block that carries the length, which leaves the digest in hashState.
            ProcessBlock();
        }


        /// <summary>
        /// Constants based in the cubic roots of the first 80 prime numbers
        /// </summary>
        public static UInt64[] RoundConstants = new UInt64[]
        {
		0x428a2f98d728ae22, 0x7137449123ef65cd, 0xb5c0fbcfec4d3b2f, 0xe9b5dba58189dbbc, 0x3956c25bf348b538,
		0x59f111f1b605d019, 0x923f82a4af194f9b, 0xab1c5ed5da6d8118, 0xd807aa98a3030242, 0x12835b0145706fbe,
		0x243185be4ee4b28c, 0x550c7dc3d5ffb4e2, 0x72be5d74f27b896f, 0x80deb1fe3b1696b1, 0x9bdc06a725c71235,
		0xc19bf174cf692694, 0xe49b69c19ef14ad2, 0xefbe4786384f25e3, 0x0fc19dc68b8cd5b5, 0x240ca1cc77ac9c65,
		0x2de92c6f592b0275, 0x4a7484aa6ea6e483, 0x5cb0a9dcbd41fbd4, 0x76f988da831153b5, 0x983e5152ee66dfab,
		0xa831c66d2db43210, 0xb00327c898fb213f, 0xbf597fc7beef0ee4, 0xc6e00bf33da88fc2, 0xd5a79147930aa725,
		0x06ca6351e003826f, 0x142929670a0e6e70, 0x27b70a8546d22ffc, 0x2e1b21385c26c926, 0x4d2c6dfc5ac42aed,
		0x53380d139d95b3df, 0x650a73548baf63de, 0x766a0abb3c77b2a8, 0x81c2c92e47edaee6, 0x92722c851482353b,
		0xa2bfe8a14cf10364, 0xa81a664bbc423001, 0xc24b8b70d0f89791, 0xc76c51a30654be30, 0xd192e819d6ef5218,
		0xd69906245565a910, 0xf40e35855771202a, 0x106aa07032bbd1b8, 0x19a4c116b8d2d0c8, 0x1e376c085141ab53,
		0x2748774cdf8eeb99, 0x34b0bcb5e19b48a8, 0x391c0cb3c5c95a63, 0x4ed8aa4ae3418acb, 0x5b9cca4f7763e373,
		0x682e6ff3d6b2b8a3, 0x748f82ee5defb2fc, 0x78a5636f43172f60, 0x84c87814a1f0ab72, 0x8cc702081a6439ec,
		0x90befffa23631e28, 0xa4506cebde82bde9, 0xbef9a3f7b2c67915, 0xc67178f2e372532b, 0xca273eceea26619c,
		0xd186b8c721c0c207, 0xeada7dd6cde0eb1e, 0xf57d4f7fee6ed178, 0x06f067aa72176fba, 0x0a637dc5a2c898a6,
		0x113f9804bef90dae, 0x1b710b35131c471b, 0x28db77f523047d84, 0x32caab7b40c72493, 0x3c9ebe0a15c9bebc,
		0x431d67c49c100d4c, 0x4cc5d4becb3e42b6, 0x597f299cfc657e2a, 0x5fcb6fab3ad6faec, 0x6c44198c4a475817
        };
    }

}
