/*
 * Provides AES in GCM mode as an authenticated cipher. Each transform expands the key once into
 * round keys kept in a GcmState, and stores the IV, associated data and tag length it was given.
 * The work happens in TransformFinalBlock: the input slice is copied, and ProcessKeystream sets up
 * the GCM state with IV and associated data when its Stage is not 2, then runs
 * GcmProcessor.Process over the data. GcmProcessor.ComputeTag then yields the tag. The encryptor
 * keeps that tag for GetOutputBlock, while the decryptor compares it with the tag it was given and
 * returns plaintext only on a match.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer
{
    /// <summary>
    /// Implements GCM
    /// </summary>
    internal class AesGcm : AeadCipherBase
    {
        public AesGcm()
        {
            LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(128, 128, 0) };
            LegalKeySizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(128, 256, 8) };
            // Keys from 128 to 256 bits in 8-bit steps; tags of 12 to 16 bytes, with 96 bits (12
            // bytes) as the default set below.
            LegalTagSizesValue = new System.Security.Cryptography.KeySizes[] { new System.Security.Cryptography.KeySizes(96, 128, 8) };
            KeySizeValue = 256;
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            SetTagSize(96);
        }

        public override void GenerateKey()
        {
            SetKey(RandomBytes.GetBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // Twelve random bytes, the 96-bit IV length that the GCM standard defines.
            SetIV(RandomBytes.GetBytes(12));
        }

        public override IEncryptionTransform CreateEncryptor(byte[] key, byte[] iv, byte[] aad)
        {
            return new GcmEncryptor(key, iv, aad, GetTagSize(), FeedbackSizeValue);
        }

        public override IEncryptionTransform CreateDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag)
        {
            return new GcmDecryptor(key, iv, aad, tag, GetTagSize(), FeedbackSizeValue);
        }

        internal class GcmEncryptor : CipherEncryptorBase, IEncryptionTransform
        {
            private byte[] iv;
            private byte[] associatedData;
            private GcmState state = new GcmState();
            private int tagBits = 96;

            internal GcmEncryptor(byte[] key, byte[] iv, byte[] aad, int tagBits, int feedbackBits)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackBits)
            {
                canReuseTransform = true;
                canTransformMultipleBlocks = true;
                processesDirectly = true;
                // 64 words cover the 60 that a 256-bit key schedule needs; ExpandKey fills them
                // and its result is kept in state.Rounds.
                state.RoundKeys = new uint[64];
                this.iv = iv;
                associatedData = aad;
                this.tagBits = tagBits;
                state.Rounds = AesBlockCipher.ExpandKey(key, 0, key.Length, state.RoundKeys, new uint[64]);
            }

            /// <summary>
            /// Only stores the new values. The GCM state is rebuilt from them by ProcessKeystream
            /// the next time it finds Stage not equal to 2.
            /// </summary>
            public override void Reinitialize(byte[] iv, byte[] aad, int tagBits)
            {
                this.iv = iv;
                associatedData = aad;
                this.tagBits = tagBits;
            }

            protected override void ResetState()
            {
                chainBlock = ProcessKeystream(chainBlock);
            }

            protected byte[] ProcessKeystream(byte[] input)
            {
                // Any Stage other than 2 causes a full setup (reset, IV, associated data) before
                // data is processed; at Stage 2 the existing state is continued.
                if (state.Stage != 2)
                {
                    GcmProcessor.Reset(state);
                    GcmProcessor.SetIV(state, iv);
                    GcmProcessor.ProcessAad(state, associatedData);
                }

                byte[] output = new byte[input.Length];
                GcmProcessor.Process(state, input, output, true);
                return output;
            }

            protected byte[] ProcessAndTag(byte[] input, int offset, int count)
            {
                // Rejects a range running past the end of the array, for example offset 10 with
                // count 8 in a 16-byte array.
                if (offset + count > input.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }

                byte[] data = new byte[count];
                Array.Copy(input, offset, data, 0, count);
                byte[] result = ProcessKeystream(data);

                // tagBits is in bits, so the default 96 gives a 12-byte tag.
                byte[] tag = new byte[tagBits / 8];
                GcmProcessor.ComputeTag(state, tag);
                // Kept so GetOutputBlock can return it after TransformFinalBlock.
                state.Tag = tag;
                return result;
            }

            public override byte[] TransformFinalBlock(byte[] input, int offset, int count)
            {
                return ProcessAndTag(input, offset, count);
            }

            public byte[] GetOutputBlock()
            {
                return state.Tag;
            }

            /// <summary>
            /// The encryptor makes its own tag, so a block given here is ignored.
            /// </summary>
            public void SetInputBlock(byte[] block)
            {
            }
        }

        internal class GcmDecryptor : CipherDecryptorBase, IEncryptionTransform
        {
            private byte[] iv;
            private byte[] associatedData;
            private byte[] tag;
            private GcmState state = new GcmState();
            private int tagBits = 96;

            internal GcmDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag, int tagBits, int feedbackBits)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackBits)
            {
                canReuseTransform = true;
                canTransformMultipleBlocks = true;
                processesDirectly = true;
                state.RoundKeys = new uint[64];
                this.iv = iv;
                associatedData = aad;
                this.tag = tag;
                this.tagBits = tagBits;
                state.Rounds = AesBlockCipher.ExpandKey(key, 0, key.Length, state.RoundKeys, new uint[64]);
            }

            /// <summary>
            /// As in the encryptor, the values are only stored and take effect at the next setup in
            /// ProcessKeystream.
            /// </summary>
            public override void Reinitialize(byte[] iv, byte[] aad, byte[] tag, int tagBits)
            {
                this.iv = iv;
                associatedData = aad;
                this.tag = tag;
                this.tagBits = tagBits;
            }

            protected override void ResetState()
            {
                chainBlock = ProcessKeystream(chainBlock);
            }

            protected byte[] ProcessKeystream(byte[] input)
            {
                if (state.Stage != 2)
                {
                    GcmProcessor.Reset(state);
                    GcmProcessor.SetIV(state, iv);
                    GcmProcessor.ProcessAad(state, associatedData);
                }

                byte[] output = new byte[input.Length];
                GcmProcessor.Process(state, output, input, false);
                return output;
            }

            protected byte[] DecryptAndVerify(byte[] input, int offset, int count)
            {
                if (offset + count > input.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }

                // An empty tag is refused unless the tag length is zero bits, in which case there
                // is nothing to compare.
                if (tag.Length == 0 && tagBits != 0)
                {
                    throw new SshException("Tag must be specified.");
                }

                string message = "Failed to decrypt: invalid cipher/tag.";
                // A tag whose byte length differs from tagBits / 8 fails with the same code and
                // message as a wrong tag, before any data is decrypted. For example, 128 bits
                // expects 16 bytes.
                if (tagBits / 8 != tag.Length)
                {
                    throw new SshException(2001, message);
                }

                byte[] data = new byte[count];
                Array.Copy(input, offset, data, 0, count);
                byte[] result = ProcessKeystream(data);

                // Sized from the received tag, which the check above made equal to tagBits / 8.
                byte[] computedTag = new byte[tag.Length];
                GcmProcessor.ComputeTag(state, computedTag);
                // Any differing byte throws, so decrypted data is never returned for a mismatched
                // tag.
                for (int i = 0; i < tag.Length; i++)
                {
                    if (computedTag[i] != tag[i])
                    {
                        throw new SshException(2001, message);
                    }
                }

                return result;
            }

            public override byte[] TransformFinalBlock(byte[] input, int offset, int count)
            {
                return DecryptAndVerify(input, offset, count);
            }

            public byte[] GetOutputBlock()
            {
                return tag;
            }

            public void SetInputBlock(byte[] block)
            {
                tag = block;
            }
        }
    }
}
