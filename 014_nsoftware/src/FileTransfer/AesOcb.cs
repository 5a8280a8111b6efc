/*
 * Provides AES in OCB mode as an authenticated cipher. All mode state lives in an OcbState owned
 * by each transform and filled by OcbProcessor.Initialize, which runs in the constructor and again
 * on Reinitialize; the key is kept for that second run. Whole blocks stream through ProcessBlock
 * to OcbProcessor.ProcessBlocks. TransformFinalBlock hands the remaining bytes to
 * OcbProcessor.ProcessFinal, which transforms them in place and writes the tag into the array it
 * is given. The encryptor keeps that tag for GetOutputBlock, while the decryptor computes it into
 * a separate array and compares it with the received tag.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace FileTransfer
{
    /// <summary>
    /// Implements OCB
    /// </summary>
    internal class AesOcb : AeadCipherBase
    {
        public AesOcb()
        {
            LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(128, 128, 0) };
            LegalKeySizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(128, 256, 64) };
            // Keys of 128, 192 or 256 bits; tags of 1 to 16 bytes, with 96 bits as the default set
            // below.
            LegalTagSizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(8, 128, 8) };
            KeySizeValue = 256;
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            SetTagSize(96);
        }

        public override IEncryptionTransform CreateEncryptor(byte[] key, byte[] iv, byte[] aad)
        {
            return new OcbEncryptor(key, iv, aad, GetTagSize(), FeedbackSizeValue);
        }

        public override IEncryptionTransform CreateDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag)
        {
            return new OcbDecryptor(key, iv, aad, tag, GetTagSize(), FeedbackSizeValue);
        }

        public override void GenerateKey()
        {
            SetKey(RandomBytes.GetBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // Eleven random bytes for the nonce later handed to OcbProcessor.Initialize.
            SetIV(RandomBytes.GetBytes(11));
        }

        /// <summary>
        /// Working state for one OCB transform; its fields are read and written by OcbProcessor.
        /// The tag field holds the computed tag when encrypting and the received tag when
        /// decrypting.
        /// </summary>
        internal class OcbState
        {
            public bool initialized;
            public byte[] delta = new byte[16];
            public byte[] nonceBuffer = new byte[24];
            public byte[] stretch = new byte[16];
            public byte[] temp = new byte[16];
            public byte[] scratch = new byte[16];
            public byte[] tag;
            /// <summary>
            /// Tag length in bytes; both transforms size their tag arrays and check tag lengths
            /// against this value.
            /// </summary>
            public int tagSize = 12;
            public int blockCounter;
            public byte[] checksum;
            public byte[] offset;
            public byte[] lStar;
            public byte[] lDollar;
            public byte[] pendingBlock;
            public int pendingCount;
            public ByteAccumulator buffer;
            public long encryptedLength;
            public long decryptedLength;
            public uint[] subkeys;
            public uint[] offsetTable;
        }

        internal class OcbEncryptor : CipherEncryptorBase, IEncryptionTransform
        {
            private readonly byte[] key;
            private readonly OcbState state = new OcbState();

            internal OcbEncryptor(byte[] key, byte[] IV, byte[] AAD, int tagBits, int feedbackBits)
                : base(IV, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackBits)
            {
                canReuseTransform = true;
                canTransformMultipleBlocks = true;
                processesDirectly = true;
                this.key = key;

                // Prepares the state before any ProcessBlock call, since blocks are processed
                // directly through it.
                OcbProcessor.Initialize(state, true, key, IV, AAD, tagBits);
            }

            /// <summary>
            /// Restarts with the same key but a new IV, associated data and tag length by running
            /// Initialize again on the existing state.
            /// </summary>
            public override void Reinitialize(byte[] IV, byte[] AAD, int tagBits)
            {
                OcbProcessor.Initialize(state, true, key, IV, AAD, tagBits);
            }

            protected override void ResetState()
            {
            }

            protected override void ProcessBlock(byte[] ibuf, int ioff, int ilen, byte[] obuf, int ooff)
            {
                OcbProcessor.ProcessBlocks(state, ibuf, ioff, ilen, obuf, ooff);
            }

            public override byte[] TransformFinalBlock(byte[] ibuf, int ioff, int ilen)
            {
                // The final bytes are copied so ProcessFinal can transform them in place without
                // touching the caller's array.
                byte[] encDec = new byte[ilen];
                // A new array each time, so a tag read earlier through GetOutputBlock is not
                // overwritten by a later message.
                state.tag = new byte[state.tagSize];

                Array.Copy(ibuf, ioff, encDec, 0, ilen);

                OcbProcessor.ProcessFinal(state, encDec, state.tag);
                return encDec;
            }

            public byte[] GetOutputBlock()
            {
                return state.tag;
            }

            public void SetInputBlock(byte[] buf)
            {
            }
        }

        internal class OcbDecryptor : CipherDecryptorBase, IEncryptionTransform
        {
            private readonly byte[] key;
            private readonly OcbState state = new OcbState();

            internal OcbDecryptor(byte[] key, byte[] IV, byte[] AAD, byte[] tag, int tagBits, int feedbackBits)
                : base(IV, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackBits)
            {
                canReuseTransform = true;
                canTransformMultipleBlocks = true;
                processesDirectly = true;
                this.key = key;
                state.tag = tag;

                OcbProcessor.Initialize(state, false, key, IV, AAD, tagBits);
            }

            public override void Reinitialize(byte[] IV, byte[] AAD, byte[] tag, int tl)
            {
                state.tag = tag;
                OcbProcessor.Initialize(state, false, key, IV, AAD, tl);
            }

            protected override void ResetState()
            {
            }

            protected override void ProcessBlock(byte[] ibuf, int ioff, int ilen, byte[] obuf, int ooff)
            {
                OcbProcessor.ProcessBlocks(state, ibuf, ioff, ilen, obuf, ooff);
            }

            public override byte[] TransformFinalBlock(byte[] ibuf, int ioff, int ilen)
            {
                // An empty tag is refused unless the tag size is zero, in which case there is
                // nothing to compare.
                if (state.tag.Length == 0 && state.tagSize != 0)
                {
                    throw new SshException("Tag must be specified.");
                }

                string message = "Failed to decrypt: invalid cipher/tag.";
                byte[] encDec = new byte[ilen];
                // The tag recomputed by ProcessFinal goes here, kept apart from the received tag
                // in state.tag.
                byte[] block = new byte[state.tagSize];

                // A wrong-length tag fails with the same code and message as a wrong tag, before
                // any data is processed.
                if (state.tagSize != state.tag.Length)
                {
                    throw new SshException(2001, message);
                }

                Array.Copy(ibuf, ioff, encDec, 0, ilen);

                OcbProcessor.ProcessFinal(state, encDec, block);

                // FixedTimeEquals takes the same time wherever the bytes differ. On a mismatch the
                // decrypted bytes in encDec are dropped and not returned.
                if (!CryptographicOperations.FixedTimeEquals(block, state.tag))
                {
                    throw new SshException(2001, message);
                }

                return encDec;
            }

            public byte[] GetOutputBlock()
            {
                return state.tag;
            }

            public void SetInputBlock(byte[] buf)
            {
                // Sets the received tag to be checked in TransformFinalBlock; it must have tagSize
                // bytes.
                state.tag = buf;
            }
        }
    }
}
