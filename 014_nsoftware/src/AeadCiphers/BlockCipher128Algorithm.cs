using System.Security.Cryptography;

namespace AeadCiphers
{
    /// <summary>
    /// 128-bit block cipher with keys of 128 to 256 bits in 8-bit steps; defaults to 256 bits, CBC
    /// and no padding.
    /// </summary>
    internal class BlockCipher128Algorithm : SymmetricAlgorithmBase
    {
        public BlockCipher128Algorithm()
        {

            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 8) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };

            base.BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            base.KeySizeValue = 256;
            base.ModeValue = CipherMode.CBC;
            base.PaddingValue = PaddingMode.None;
        }


        /// <summary>
        /// Encryption Function
        /// </summary>
        /// <param name="key"> Service Provider Key</param>
        /// <param name="iv">Service Provider Initial Value</param>
        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new BlockCipher128Encryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        /// <summary>
        /// Decryption Function
        /// </summary>
        /// <param name="key"> Service Provider Key</param>
        /// <param name="iv"> Service Provider Initial Value</param>
        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new BlockCipher128Decryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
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

        /// <summary>
        /// Sets the key
        /// </summary>
        /// <param name="key">Service Provider Key</param>
        public override void SetKey(byte[] key)
        {
            base.SetKey(key);
        }

    }

    /// <summary>
    /// This class provides Encryption and makes use of the BlockModeTransform class. It must override the function ComputeKeystream()
    /// </summary>
    internal class BlockCipher128Encryptor : BlockModeTransform
    {

        /// <summary>
        /// 40 subkey words and a 1024-word table, both filled by ExpandKey from the key.
        /// </summary>
        private uint[] subkeys = new uint[40];
        private uint[] sBoxes = new uint[1024];

        internal BlockCipher128Encryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 16, 16, cipherMode, paddingMode, feedbackSize)
        {
            BlockCipher128Core.ExpandKey(key, subkeys, sBoxes);
            // Key tables are fixed after construction, so the transform may be reused.
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }

        /// <summary>
        /// A stub that offers the ability to encrypt the data in the implemented mode
        /// </summary>
        protected override void ComputeKeystream()
        {
            BlockCipher128Core.EncryptBlock(chainBlock, subkeys, sBoxes);
        }
    }

    /// <summary>
    /// This class provides decryption, makes use of the CngDecryptorBase class and must override DecryptBlock()
    /// </summary>
    internal class BlockCipher128Decryptor : CngDecryptorBase
    {

        private uint[] subkeys = new uint[40], sBoxes = new uint[1024];

        internal BlockCipher128Decryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode paddingMode, int feedbackSize) : base(iv, 16, 16, cipherMode, paddingMode, feedbackSize)
        {
            BlockCipher128Core.ExpandKey(key, subkeys, sBoxes);
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }

        /// <summary>
        /// A stub that offers the ability to decrypt the data in the implemented mode
        /// </summary>
        protected override void DecryptBlock()
        {
            // CFB and OFB use only the forward block function even for decryption.
            if (mode == CipherMode.CFB || mode == CipherMode.OFB)
            {
                BlockCipher128Core.EncryptBlock(chainBlock, subkeys, sBoxes);
                return;
            }
            BlockCipher128Core.DecryptBlock(chainBlock, subkeys, sBoxes);
        }
    }
}
