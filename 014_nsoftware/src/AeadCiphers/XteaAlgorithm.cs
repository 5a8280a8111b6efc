/*
 * A 64-bit-block, 128-bit-key cipher as a SymmetricAlgorithm. XteaAlgorithm keeps a round count,
 * 64 by default, and hands it to each encryptor or decryptor it creates. Those transforms load the
 * key as four big-endian words and run XteaCore on the base class's chainBlock in place.
 * SetRoundCount affects only transforms created afterward, and a decryptor must use the same count
 * as its encryptor.
 */
using System.Security.Cryptography;

namespace AeadCiphers
{
    internal class XteaAlgorithm : SymmetricAlgorithmBase
    {
        /// <summary>
        /// Passed to each new transform; each round updates both 32-bit halves.
        /// </summary>
        private int roundCount;


        public XteaAlgorithm()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };

            roundCount = 64;
            base.BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            base.KeySizeValue = 128;
            base.ModeValue = CipherMode.CBC;
            base.PaddingValue = PaddingMode.None;
        }


        /// <summary>
        /// Generates a random key
        /// </summary>
        public override void GenerateKey()
        {
            SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
        }

        /// <summary>
        /// Generates a random initial vector
        /// </summary>
        public override void GenerateIV()
        {
            SetIV(RandomGenerator.GetBytes(BlockSizeValue / 8));
        }



        public void SetRoundCount(int rounds)
        {
            roundCount = rounds;
        }

        /// <summary>
        /// Encryption Function
        /// </summary>
        /// <param name="key"> Service Provider Key</param>
        /// <param name="iv">Service Provider Initial Value</param>
        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new XteaEncryptor(key, iv, ModeValue, PaddingValue, roundCount, FeedbackSizeValue); ;
        }


        /// <summary>
        /// Decryption Function
        /// </summary>
        /// <param name="key"> Service provider Key</param>
        /// <param name="iv"> Service provider Initial vector</param>
        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new XteaDecryptor(key, iv, ModeValue, PaddingValue, roundCount, FeedbackSizeValue);
        }
    }

    internal class XteaEncryptor : BlockModeTransform
    {
        private uint[] keySchedule = new uint[4];
        /// <summary>
        /// Replaced by roundCount in the constructor.
        /// </summary>
        private int rounds = 32;

        internal XteaEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int roundCount, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
        {
            // Reads the first 16 key bytes as four big-endian words.
            XteaCore.LoadKey(key, keySchedule);
            rounds = roundCount;
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }

        /// <summary>
        /// A stub that offers the ability to encrypt the data in the implemented mode
        /// </summary>
        protected override void ComputeKeystream()
        {
            XteaCore.EncipherBlock(chainBlock, keySchedule, rounds);
        }
    }

    internal class XteaDecryptor : CngDecryptorBase
    {

        private uint[] keySchedule = new uint[4];
        private int rounds = 32;

        internal XteaDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int roundCount, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
        {
            XteaCore.LoadKey(key, keySchedule);
            rounds = roundCount;
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }

        /// <summary>
        /// A stub that offers the ability to decrypt the data in the implemented mode
        /// </summary>
        protected override void DecryptBlock()
        {
            // CFB and OFB make their keystream by enciphering the feedback block, so decryption
            // there runs the forward direction.
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
            {
                XteaCore.EncipherBlock(chainBlock, keySchedule, rounds);
            }
            else
            {
                XteaCore.DecipherBlock(chainBlock, keySchedule, rounds);
            }
        }
    }


    /// <summary>
    /// Static routines for the key layout and for enciphering and deciphering one 8-byte block.
    /// </summary>
    internal class XteaCore : XteaAlgorithm
    {
        private static uint ReadUInt32BigEndian(byte[] block, int offset)
        {
            // Big-endian read: bytes 01 02 03 04 become 0x01020304.
            return ((uint)block[offset] << 24 & 4278190080) | ((uint)block[offset + 1] << 16 & 16711680) |
                 ((uint)block[offset + 2] << 8 & 65280) | ((uint)block[offset + 3] & 255);
        }


        private static void WriteUInt32BigEndian(uint value, byte[] block, int offset)
        {
            block[offset] = (byte)(value >> 24);
            block[offset + 1] = (byte)(value >> 16);
            block[offset + 2] = (byte)(value >> 8);
            block[offset + 3] = (byte)value;
        }


        internal static void LoadKey(byte[] key, uint[] keySchedule)
        {
            for (int i = 0; i < 4; i++)
            {
                keySchedule[i] = ReadUInt32BigEndian(key, i * 4);
            }
        }


        /// <summary>
        /// Each round first adds delta to sum. It then updates v0 from v1 with key words 0 and 1,
        /// and v1 from the new v0 with words 2 and 3; all arithmetic wraps modulo 2^32.
        /// </summary>
        internal static void EncipherBlock(byte[] block, uint[] keySchedule, int rounds)
        {
            uint delta = 0x9e3779b9;
            uint sum = 0;
            uint v0 = ReadUInt32BigEndian(block, 0);
            uint v1 = ReadUInt32BigEndian(block, 4);

            for (int round = 0; round < rounds; round++)
            {
                sum += delta;
                v0 += ((v1 << 4) + keySchedule[0]) ^ (v1 + sum) ^ ((v1 >> 5) + keySchedule[1]);
                v1 += ((v0 << 4) + keySchedule[2]) ^ (v0 + sum) ^ ((v0 >> 5) + keySchedule[3]);
            }

            WriteUInt32BigEndian(v0, block, 0);
            WriteUInt32BigEndian(v1, block, 4);
        }

        internal static void DecipherBlock(byte[] block, uint[] keySchedule, int rounds)
        {
            uint delta = 0x9e3779b9;
            // Decryption starts sum at the value encryption ended with, rounds·delta modulo 2^32.
            // For 32 rounds that is 0x9e3779b9·32 = 0x13C6EF3720, cut to 0xC6EF3720. For other
            // counts the product is computed as a long and cast to uint, so it wraps the same way.
            uint sum = (uint)(rounds == 32 ? 0xC6EF3720 : delta * rounds);
            uint v0 = ReadUInt32BigEndian(block, 0);
            uint v1 = ReadUInt32BigEndian(block, 4);

            for (int round = 0; round < rounds; round++)
            {
                // Undoes the rounds in reverse: v1 first, using v0 as it stood, then v0, and then
                // sum steps back by delta.
                v1 -= (((v0 << 4) + keySchedule[2]) ^ (v0 + sum) ^ ((v0 >> 5) + keySchedule[3]));
                v0 -= (((v1 << 4) + keySchedule[0]) ^ (v1 + sum) ^ ((v1 >> 5) + keySchedule[1]));
                sum -= delta;
            }

            WriteUInt32BigEndian(v0, block, 0);
            WriteUInt32BigEndian(v1, block, 4);
        }
    }
}
