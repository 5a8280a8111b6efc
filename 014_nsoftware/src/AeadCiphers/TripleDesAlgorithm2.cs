/*
 * Triple DES as a SymmetricAlgorithm. The algorithm class accepts 16- or 24-byte keys and calls
 * SetOddParity on each 8-byte part. Its encryptor and decryptor expand each part into a DES key
 * schedule and run encrypt-decrypt-encrypt on the base class's chainBlock in place. With a 16-byte
 * key the third schedule is the first one, giving the K1, K2, K1 form. The decryptor uses the
 * forward direction in CFB and OFB.
 */
using System.Security.Cryptography;


namespace AeadCiphers
{
    internal class TripleDesAlgorithm2 : DesAlgorithmBase
    {

        public TripleDesAlgorithm2()
        {
            // Key sizes are 128 or 192 bits in 64-bit steps; block and feedback sizes match the
            // 64-bit DES block.
            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 192, 64) };
            KeySizeValue = 128;

            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
        }

        /// <summary>
        /// Encryption Function
        /// </summary>
        /// <param name="key"> Service Provider Key</param>
        /// <param name="iv">Service Provider Initial Value</param>
        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new TripleDesEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        /// <summary>
        /// Decryption Function
        /// </summary>
        /// <param name="key"> Service Provider Key</param>
        /// <param name="iv"> Service Provider Initial Value</param>
        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new TripleDesDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        /// <summary>
        /// Sets the key and processes each 8-byte DES subkey
        /// </summary>
        /// <param name="key">Service Provider Key</param>
        public override void SetKey(byte[] key)
        {
            // Base stores the key; each 8-byte DES key is then passed to SetOddParity.
            base.SetKey(key); ;
            // KeyValue is read after base.SetKey, so SetOddParity works on the stored key at
            // offsets 0 and 8, and also 16 for a 24-byte key.
            SetOddParity(KeyValue, 0);
            SetOddParity(KeyValue, 8);

            if (KeyValue.Length == 24)
            {
                SetOddParity(KeyValue, 16);
            }
        }
    }


    internal class TripleDesEncryptor : BlockModeTransform
    {
        /// <summary>
        /// One 32-word DES schedule for each key part.
        /// </summary>
        private uint[] key1Schedule = new uint[32], key2Schedule = new uint[32], key3Schedule = new uint[32];

        internal TripleDesEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
        {
            DesCore.ExpandKey(key, 0, key1Schedule);
            DesCore.ExpandKey(key, 8, key2Schedule);

            // A 16-byte key has no third part, so key3Schedule refers to the same array as
            // key1Schedule.
            if (key.Length == 24)
            {
                key3Schedule = new uint[32];
                DesCore.ExpandKey(key, 16, key3Schedule);
            }
            else
            {
                key3Schedule = key1Schedule;
            }

            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }

        /// <summary>
        /// A stub that offers the ability to encrypt the data in the implemented mode
        /// </summary>
        protected override void ComputeKeystream()
        {
            // Transforms chainBlock in place with E(K1), D(K2), E(K3); the base class decides what
            // chainBlock holds for the mode.
            TripleDesCore.EncryptTriple(chainBlock, key1Schedule, key2Schedule, key3Schedule);
        }
    }

    /// <summary>
    /// This class provides decryption, makes use of the CngDecryptorBase class and must override DecryptBlock()
    /// </summary>
    internal class TripleDesDecryptor : CngDecryptorBase
    {

        private uint[] key1Schedule = new uint[32], key2Schedule = new uint[32], key3Schedule = new uint[32];

        internal TripleDesDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 8, 8, cipherMode, paddingMode, feedbackSize)
        {
            DesCore.ExpandKey(key, 0, key1Schedule);
            DesCore.ExpandKey(key, 8, key2Schedule);

            if (key.Length == 24)
            {
                key3Schedule = new uint[32];
                DesCore.ExpandKey(key, 16, key3Schedule);
            }
            else
            {
                key3Schedule = key1Schedule;
            }

            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }

        /// <summary>
        /// A stub that offers the ability to decrypt the data in the implemented mode
        /// </summary>
        protected override void DecryptBlock()
        {
            // In CFB and OFB the keystream is made by encrypting the feedback block, so decryption
            // also uses the forward direction.
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
            {
                TripleDesCore.EncryptTriple(chainBlock, key1Schedule, key2Schedule, key3Schedule);
                return;
            }
            TripleDesCore.DecryptTriple(chainBlock, key1Schedule, key2Schedule, key3Schedule);
        }
    }

    /// <summary>
    /// Static helpers that turn an 8-byte block into two 32-bit halves, run three DES passes on
    /// them, and write the block back.
    /// </summary>
    internal class TripleDesCore : TripleDesAlgorithm2
    {

        internal static void EncryptTriple(byte[] block, uint[] key1Schedule, uint[] key2Schedule, uint[] key3Schedule)
        {
            uint[] halves = new uint[2];
            int halfIndex, byteIndex;

            halfIndex = byteIndex = 0;

            for (; halfIndex < 2; halfIndex++)
            {
                // Each half is read little-endian: bytes 01 02 03 04 become 0x04030201.
                halves[halfIndex] = (((uint)(block[byteIndex++] & 255 | block[byteIndex++] << 8 & 65280 | block[byteIndex++] << 16 & 16711680)) | ((uint)block[byteIndex++] << 24 & 4278190080));
            }

            DesCore.EncryptBlock(halves, key1Schedule);
            DesCore.DecryptBlock(halves, key2Schedule);
            DesCore.EncryptBlock(halves, key3Schedule);
            halfIndex = byteIndex = 0;

            for (; halfIndex < 2; halfIndex++)
            {
                // The halves are written back little-endian, mirroring the read.
                block[byteIndex++] = (byte)halves[halfIndex];
                block[byteIndex++] = (byte)(halves[halfIndex] >> 8);
                block[byteIndex++] = (byte)(halves[halfIndex] >> 16);
                block[byteIndex++] = (byte)(halves[halfIndex] >> 24);
            }
        }

        internal static void DecryptTriple(byte[] block, uint[] key1Schedule, uint[] key2Schedule, uint[] key3Schedule)
        {
            uint[] halves = new uint[2];
            int halfIndex, byteIndex;
            halfIndex = byteIndex = 0;

            for (; halfIndex < 2; halfIndex++)
            {
                halves[halfIndex] = (((uint)(block[byteIndex++] & 255 | block[byteIndex++] << 8 & 65280 | block[byteIndex++] << 16 & 16711680)) |
                ((uint)block[byteIndex++] << 24 & 4278190080));
            }

            // Reverses EncryptTriple: decrypt with K3, encrypt with K2, then decrypt with K1.
            DesCore.DecryptBlock(halves, key3Schedule);
            DesCore.EncryptBlock(halves, key2Schedule);
            DesCore.DecryptBlock(halves, key1Schedule);

            halfIndex = byteIndex = 0;

            for (; halfIndex < 2; halfIndex++)
            {
                block[byteIndex++] = (byte)halves[halfIndex];
                block[byteIndex++] = (byte)(halves[halfIndex] >> 8);
                block[byteIndex++] = (byte)(halves[halfIndex] >> 16);
                block[byteIndex++] = (byte)(halves[halfIndex] >> 24);
            }
        }
    }
}
