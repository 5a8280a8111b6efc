/*
 * Provides AES authenticated encryption in CCM and two GCM forms, each handing out transforms with
 * the ICryptoTransform shape, plus a tweaked AES block transform that handles a partial last block
 * with ciphertext stealing. Each algorithm class sets its legal key, block and tag sizes, and its
 * Create methods pass the key, nonce, associated data and tag size to a nested transform. The CCM
 * and GcmEngine transforms divide that tag size by 8 to get bytes. The CCM transforms collect
 * every input byte and run CcmHelper.ProcessCcm over the whole message only in
 * TransformFinalBlock. The GCM transforms keep their work in a GcmEngineState or GcmContext and
 * compute or check the tag in TransformFinalBlock, which an encryptor then exposes through GetTag.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;

namespace AeadCiphers
{
    #region internal

    /// <summary>
    /// Declares AES in CCM mode with 128-bit blocks, keys of 128, 192 or 256 bits, and tags of 8 to
    /// 128 bits in 8-bit steps. The defaults are a 256-bit key and a 128-bit tag.
    /// </summary>
    class AesCcm : CipherAlgorithmBase
    {
        public AesCcm()
            : base()
        {

            LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(128, 128, 0)
            };

            LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(128, 256, 64)
            };

            LegalTagSizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(8, 128, 8)
            };

            KeySizeValue = 256;

            BlockSizeValue = 128;

            FeedbackSizeValue = 128;

            // The tag size here is in bits: CcmEncryptor and CcmDecryptor divide it by 8, so 128
            // gives a 16-byte tag.
            SetTagSize(128);
        }

        public override IAuthenticatedTransform CreateEncryptor(byte[] key, byte[] iv, byte[] aad)
        {
            // Each call builds a fresh transform with its own buffer and parameters; the key,
            // nonce and associated data arrays are assigned by reference, not copied.
            return new CcmEncryptor(key, iv, aad, GetTagSize(), FeedbackSizeValue);
        }

        public override IAuthenticatedTransform CreateDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag)
        {
            // The expected tag is given up front, and ProcessCcm checks it against the recomputed
            // MAC only when the final block is transformed.
            return new CcmDecryptor(key, iv, aad, tag, GetTagSize(), FeedbackSizeValue);
        }

        public override void GenerateKey()
        {
            SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // An 11-byte nonce leaves 15 - 11 = 4 bytes for the length field in CcmHelper, inside
            // its accepted range of 7 to 13 nonce bytes.
            SetIV(RandomGenerator.GetBytes(11));
        }

        /// <summary>
        /// Carries the state shared between a CCM transform and CcmHelper.ProcessCcm. The encryptor
        /// reads Tag after ProcessCcm fills it, and the decryptor supplies Tag for checking.
        /// TagSize is in bytes and must equal Tag.Length when ProcessCcm runs.
        /// </summary>
        internal sealed class CcmParameters
        {
            public byte[] Key;

            public byte[] Nonce;

            public byte[] AssociatedData;

            public byte[] Tag;

            public int TagSize;

            public CcmParameters()
            {
                // This is only a starting value; both transforms overwrite it with the tag size in
                // bits divided by 8.
                TagSize = 12;
            }
        }

        /// <summary>
        /// Encrypts by collecting the entire plaintext and producing the ciphertext and tag in one
        /// pass at TransformFinalBlock.
        /// </summary>
        internal sealed class CcmEncryptor : BlockCipherEncryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            private ByteQueue2 buffer;

            private CcmParameters parameters;

            internal CcmEncryptor(byte[] key, byte[] iv, byte[] aad, int aadtsize, int feedbackSize)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
            {
                // The whole message has to be held because the CCM MAC needs the message length in
                // its first block and must see every plaintext byte before any ciphertext is
                // produced.
                buffer = new ByteQueue2();
                IsAeadTransform = true;
                BufferFinalBlock = true;
                CustomFinalBlock = true;
                parameters = new CcmParameters();
                parameters.Nonce = iv;
                parameters.Key = key;
                parameters.AssociatedData = aad;
                // Converts bits to bytes, e.g. 96 becomes 12; ProcessCcm later requires Tag.Length
                // to equal this value.
                parameters.TagSize = aadtsize / 8;
            }

            protected override void FlushEncryptor()
            {
            }

            public byte[] GetTag()
            {
                return parameters.Tag;
            }
            public void SetTag(byte[] value)
            {
                parameters.Tag = value;
            }

            protected override void ProcessBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                // Only appends to the buffer and writes nothing to outputBuffer, so ciphertext for
                // every byte comes back together from TransformFinalBlock.
                buffer.Append(inputBuffer, inputOffset, inputCount);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {

                buffer.Append(inputBuffer, inputOffset, inputCount);
                // A fresh array of exactly TagSize bytes passes ProcessCcm's length check and
                // receives the encrypted MAC; GetTag returns this array afterwards.
                parameters.Tag = new byte[parameters.TagSize];
                // ProcessCcm overwrites the array from GetBuffer in place over GetLength bytes,
                // and ToArray is read only after it has finished.
                CcmHelper.ProcessCcm(parameters, buffer.GetBuffer(), 0, buffer.GetLength(), true);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Mirrors CcmEncryptor: it collects the ciphertext, then decrypts it in place and verifies
        /// the supplied tag at the final block. A mismatch comes out of ProcessCcm as a
        /// CryptographicException, so no plaintext is returned.
        /// </summary>
        internal sealed class CcmDecryptor : BlockCipherDecryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            private ByteQueue2 buffer;

            private CcmParameters parameters;

            internal CcmDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] mac, int aadtsize, int feedbackSize)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
            {
                buffer = new ByteQueue2();
                IsAeadTransform = true;
                BufferFinalBlock = true;
                CustomFinalBlock = true;
                parameters = new CcmParameters();
                parameters.Nonce = iv;
                parameters.Key = key;
                parameters.AssociatedData = aad;
                parameters.TagSize = aadtsize / 8;
                // The caller's tag must already be TagSize bytes long, or ProcessCcm rejects it
                // before decrypting anything.
                parameters.Tag = mac;
            }

            protected override void FlushDecryptor()
            {
            }

            public byte[] GetTag()
            {
                return parameters.Tag;
            }
            public void SetTag(byte[] value)
            {
                // Replaces the expected tag; it only has an effect if called before
                // TransformFinalBlock.
                parameters.Tag = value;
            }

            protected override void ProcessBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                buffer.Append(inputBuffer, inputOffset, inputCount);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                buffer.Append(inputBuffer, inputOffset, inputCount);
                // The full buffered length is processed here, not only the inputCount bytes of the
                // final call.
                CcmHelper.ProcessCcm(parameters, buffer.GetBuffer(), 0, buffer.GetLength(), false);
                // This line is reached only when the MAC check passed, and the array holds the
                // plaintext of every buffered byte.
                return buffer.ToArray();
            }
        }
    }

    /// <summary>
    /// AES-GCM backed by GcmEngine. It accepts keys of 128 to 256 bits in 8-bit steps and tags of
    /// 96 to 128 bits. The defaults are a 256-bit key and a 96-bit tag, and GenerateIV makes a
    /// 12-byte nonce.
    /// </summary>
    sealed class AesGcm : CipherAlgorithmBase
    {
        public AesGcm()
            : base()
        {

            LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(128, 128, 0)
            };

            LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(128, 256, 8)
            };

            LegalTagSizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(96, 128, 8)
            };

            KeySizeValue = 256;

            BlockSizeValue = 128;

            FeedbackSizeValue = 128;

            SetTagSize(96);
        }
        public override void GenerateKey()
        {
            SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(RandomGenerator.GetBytes(12));
        }

        public override IAuthenticatedTransform CreateEncryptor(byte[] key, byte[] iv, byte[] aad)
        {
            return new GcmEncryptor(key, iv, aad, GetTagSize(), FeedbackSizeValue);
        }

        public override IAuthenticatedTransform CreateDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag)
        {
            return new GcmDecryptor(key, iv, aad, tag, GetTagSize(), FeedbackSizeValue);
        }

        /// <summary>
        /// Encrypts with a GcmEngineState whose AES round keys are expanded once in the
        /// constructor; Reinitialize can swap the nonce, associated data and tag size while keeping
        /// that key schedule.
        /// </summary>
        internal sealed class GcmEncryptor : BlockCipherEncryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            private byte[] nonce;

            private byte[] associatedData;

            private GcmEngineState state;

            /// <summary>
            /// Tag length in bits; FinalizeEncryption allocates tagBits / 8 bytes for the tag.
            /// </summary>
            private int tagBits = 96;

            internal GcmEncryptor(byte[] key, byte[] iv, byte[] aad, int tagsize, int feedbackSize)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
            {
                state = new GcmEngineState();
                IsAeadTransform = true;
                BufferFinalBlock = true;
                CustomFinalBlock = true;
                // ExpandKey fills this 64-word array and returns the round count the engine uses.
                // The decryption schedule it also writes goes to a throwaway array, since GCM only
                // runs AES forward.
                state.RoundKeys = new uint[64];
                nonce = iv;
                associatedData = aad;
                tagBits = tagsize;
                state.Rounds = AesEngine.ExpandKey(key, 0, key.Length, state.RoundKeys, new uint[64]);
            }

            /// <summary>
            /// Leaves state untouched; EncryptBuffer applies the new nonce and associated data only
            /// when it finds state.Stage other than 2.
            /// </summary>
            public override void Reinitialize(byte[] iv, byte[] aad, int tagsize)
            {
                nonce = iv;
                associatedData = aad;
                tagBits = tagsize;
            }

            protected override void FlushEncryptor()
            {
                // Replaces whatever the base class holds in FinalBlock with its encryption, going
                // through the same engine path as the final call.
                FinalBlock = EncryptBuffer(FinalBlock);
            }

            protected byte[] EncryptBuffer(byte[] inputBuffer)
            {
                // Any Stage other than 2 restarts the engine: Reset, then the nonce, then the
                // associated data, in that order, before any message bytes. At Stage 2 the call
                // continues from the current engine state.
                if (state.Stage != 2)
                {
                    GcmEngine.Reset(state);
                    GcmEngine.SetIV(state, nonce);
                    GcmEngine.ProcessAad(state, associatedData);
                }

                byte[] output = new byte[inputBuffer.Length];

                GcmEngine.Process(state, inputBuffer, output, true);

                return output;
            }

            protected byte[] FinalizeEncryption(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                if (inputOffset + inputCount > inputBuffer.Length)
                {
                    // Rejects a range that runs past the end of inputBuffer before anything is
                    // copied or processed.
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }

                byte[] input = new byte[inputCount];

                Array.Copy(inputBuffer, inputOffset, input, 0, inputCount);

                byte[] result = EncryptBuffer(input);

                // The tag length comes from tagBits, e.g. 96 bits gives 12 bytes, and the tag is
                // computed after the last bytes have been processed.
                byte[] tag = new byte[tagBits / 8];

                GcmEngine.ComputeTag(state, tag);

                // Stored on the state so GetTag can return it once TransformFinalBlock has run.
                state.Tag = tag;

                return result;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return FinalizeEncryption(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return state.Tag;
            }

            public void SetTag(byte[] value)
            {

            }
        }

        /// <summary>
        /// Decrypts with GcmEngine and checks the expected tag only in FinalizeDecryption;
        /// decrypted bytes are returned only when every tag byte matches.
        /// </summary>
        internal sealed class GcmDecryptor : BlockCipherDecryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            private byte[] nonce;

            private byte[] associatedData;

            private byte[] tag;

            private GcmEngineState state;

            private int tagBits = 96;

            internal GcmDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] mac, int tagsize, int feedbackSize)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
            {
                state = new GcmEngineState();
                IsAeadTransform = true;
                BufferFinalBlock = true;
                CustomFinalBlock = true;
                state.RoundKeys = new uint[64];
                nonce = iv;
                associatedData = aad;
                tag = mac;
                tagBits = tagsize;
                state.Rounds = AesEngine.ExpandKey(key, 0, key.Length, state.RoundKeys, new uint[64]);
            }

            public override void Reinitialize(byte[] iv, byte[] aad, byte[] mac, int tagSize)
            {
                nonce = iv;
                associatedData = aad;
                tag = mac;
                tagBits = tagSize;
            }

            protected override void FlushDecryptor()
            {
                FinalBlock = DecryptBuffer(FinalBlock);
            }

            protected byte[] DecryptBuffer(byte[] inputBuffer)
            {
                if (state.Stage != 2)
                {
                    GcmEngine.Reset(state);
                    GcmEngine.SetIV(state, nonce);
                    GcmEngine.ProcessAad(state, associatedData);
                }

                byte[] result = new byte[inputBuffer.Length];

                GcmEngine.Process(state, result, inputBuffer, false);

                return result;
            }

            protected byte[] FinalizeDecryption(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                if (inputOffset + inputCount > inputBuffer.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }

                // An empty tag is accepted only when tagBits is 0; otherwise decryption does not
                // start without a tag to check against.
                if (tag.Length == 0 && tagBits != 0)
                {
                    throw new EngineException("Tag must be specified.");
                }

                var err = "Failed to decrypt: invalid cipher/tag.";

                // The tag must be exactly tagBits / 8 bytes, e.g. 12 for the default 96 bits. A
                // tag of the wrong length fails with the same code 2001 as a wrong tag.
                if ( (tagBits / 8) != tag.Length )
                {
                    throw new EngineException(2001, err);
                }

                byte[] result;
                byte[] input = new byte[inputCount];

                Array.Copy(inputBuffer, inputOffset, input, 0, inputCount);

                result = DecryptBuffer(input);

                // Sized from the supplied tag, which the checks above made equal to tagBits / 8.
                byte[] computedTag = new byte[tag.Length];

                GcmEngine.ComputeTag(state, computedTag);

                // Every byte must match; the first difference throws error 2001 and the decrypted
                // result is dropped.
                for (int index = 0; index < tag.Length; index++)
                {
                    if (computedTag[index] != tag[index])
                    {
                        throw new EngineException(2001, err);
                    }
                }
                return result;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return FinalizeDecryption(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return tag;
            }

            public void SetTag(byte[] value)
            {
                tag = value;
            }
        }

    }

    /// <summary>
    /// GCM variant whose work is done by GcmManagedCore over a GcmContext. It declares keys of 128,
    /// 192 or 256 bits and tags of 8 to 128 bits in 8-bit steps. It defaults to a 96-bit tag, and
    /// GenerateIV makes an 11-byte nonce.
    /// </summary>
    sealed class AesGcmManaged : CipherAlgorithmBase
    {
        public AesGcmManaged()
            : base()
        {

            LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(128, 128, 0)
            };

            LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(128, 256, 64)
            };

            LegalTagSizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(8, 128, 8)
            };

            KeySizeValue = 256;

            BlockSizeValue = 128;

            FeedbackSizeValue = 128;

            SetTagSize(96);
        }

        public override IAuthenticatedTransform CreateEncryptor(byte[] key, byte[] iv, byte[] aad)
        {
            return new GcmManagedEncryptor(key, iv, aad, GetTagSize(), FeedbackSizeValue);
        }

        public override IAuthenticatedTransform CreateDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag)
        {
            return new GcmManagedDecryptor(key, iv, aad, tag, GetTagSize(), FeedbackSizeValue);
        }

        public override void GenerateKey()
        {
            SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(RandomGenerator.GetBytes(11));
        }

        /// <summary>
        /// Working state that GcmManagedCore reads and writes across Initialize, ProcessBytes and
        /// DoFinal. Of its fields, the transforms here touch only Tag and TagLength directly, and
        /// each transform owns its own instance.
        /// </summary>
        internal sealed class GcmContext
        {
            public byte[] HashSubkey;

            public byte[] Key;

            public bool isInitialized;

            public byte[] Tag;

            public byte[] Block;

            public uint[] HashKey;

            public uint[] HashTable;

            public int Position;

            public byte[] CounterBlock;

            public byte[] EncryptedJ0;

            public byte[] GhashBuffer;

            public ByteQueue2 Stream;

            public byte[] AuthData;

            public byte[] GhashValue;

            public byte[] Nonce;

            public byte[] KeyStream;

            public int TagLength;

            public int BlockIndex;

            public long AadBitLength;

            public long CipherBitLength;

            public GcmContext()
            {
                HashSubkey = new byte[16];
                Key = new byte[24];
                Block = new byte[16];
                // Starts at 12; the transforms size their tag arrays from TagLength as it stands
                // after GcmManagedCore.Initialize.
                TagLength = 12;
                EncryptedJ0 = new byte[16];
                GhashBuffer = new byte[16];
            }
        }

        internal sealed class GcmManagedEncryptor : BlockCipherEncryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            private readonly byte[] key;

            /// <summary>
            /// Lives as long as the transform; Reinitialize runs Initialize again on this same
            /// object rather than creating a new one.
            /// </summary>
            private readonly GcmContext context = new GcmContext();

            internal GcmManagedEncryptor(byte[] key, byte[] iv, byte[] aad, int tagsize, int feedbackSize)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
            {
                IsAeadTransform = true;
                BufferFinalBlock = true;
                CustomFinalBlock = true;
                // Kept so that Reinitialize can restart the context with the same key and a new
                // nonce.
                this.key = key;
                GcmManagedCore.Initialize(context, true, key, iv, aad, tagsize);
            }

            public override void Reinitialize(byte[] iv, byte[] aad, int tagsize)
            {
                GcmManagedCore.Initialize(context, true, key, iv, aad, tagsize);
            }

            protected override void FlushEncryptor()
            {

            }

            protected override void ProcessBlock(byte[] inArray, int inOffset, int inLength, byte[] outArray, int outOffset)
            {
                // Unlike the CCM transforms, bytes are handed to the core as they arrive, and its
                // output is written straight to outArray.
                GcmManagedCore.ProcessBytes(context, inArray, inOffset, inLength, outArray, outOffset);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                // The final bytes are copied into a new array that DoFinal processes in place,
                // while the tag goes into a fresh TagLength-byte array that GetTag returns later.
                byte[] output = new byte[inputCount];
                context.Tag = new byte[context.TagLength];
                Array.Copy(inputBuffer, inputOffset, output, 0, inputCount);
                GcmManagedCore.DoFinal(context, output, context.Tag);
                return output;
            }

            public byte[] GetTag()
            {
                return context.Tag;
            }

            public void SetTag(byte[] value)
            {

            }
        }

        internal sealed class GcmManagedDecryptor : BlockCipherDecryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            private readonly byte[] key;

            private readonly GcmContext context = new GcmContext();

            internal GcmManagedDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] mac, int tagsize, int feedbackSize)
                : base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackSize)
            {
                IsAeadTransform = true;
                BufferFinalBlock = true;
                CustomFinalBlock = true;
                this.key = key;
                // The expected tag is placed on the context before Initialize runs, in the same
                // order that Reinitialize uses.
                context.Tag = mac;
                GcmManagedCore.Initialize(context, false, key, iv, aad, tagsize);
            }

            public override void Reinitialize(byte[] iv, byte[] aad, byte[] mac, int tagsize)
            {
                context.Tag = mac;
                GcmManagedCore.Initialize(context, false, key, iv, aad, tagsize);
            }

            protected override void FlushDecryptor()
            {

            }

            protected override void ProcessBlock(byte[] inArray, int inOffset, int inLength, byte[] outArray, int outOffset)
            {
                GcmManagedCore.ProcessBytes(context, inArray, inOffset, inLength, outArray, outOffset);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                // An empty tag is accepted only when TagLength is 0.
                if (context.Tag.Length == 0 && context.TagLength != 0)
                {
                    throw new EngineException("Tag must be specified.");
                }

                string err = "Failed to decrypt: invalid cipher/tag.";
                // A length mismatch is reported with error 2001, the same code as a wrong tag.
                if (context.TagLength != context.Tag.Length)
                {
                    throw new EngineException(2001, err);
                }

                byte[] output = new byte[inputCount];
                byte[] computedTag = new byte[context.TagLength];

                Array.Copy(inputBuffer, inputOffset, output, 0, inputCount);

                // DoFinal processes output in place and writes the recomputed tag into
                // computedTag, so context.Tag keeps the expected value for the comparison.
                GcmManagedCore.DoFinal(context, output, computedTag);

                // Each byte is compared; the first mismatch throws, and the processed output is
                // not returned.
                for (int index = 0; index < context.TagLength; index++)
                {
                    if (computedTag[index] != context.Tag[index])
                    {
                        throw new EngineException(2001, err);
                    }
                }

                return output;
            }

            public byte[] GetTag()
            {
                return context.Tag;
            }

            public void SetTag(byte[] value)
            {
                context.Tag = value;
            }
        }
    }

    /// <summary>
    /// Tweaked AES block transform. Each 16-byte block is XORed with a tweak, encrypted or
    /// decrypted, and XORed again, after which the tweak is doubled for the next block. The key
    /// splits into equal halves: the first is for the data and the second encrypts a counter into
    /// the starting tweak. The counter advances every RefreshInterval bytes, and a partial last
    /// block uses ciphertext stealing.
    /// </summary>
    class GcmCounterTransform : ICryptoTransform, IDisposable
    {
        private const int BlockSize = 16;

        /// <summary>
        /// Overwritten by ExpandKey in the constructor; the same round count serves both key halves
        /// because they have equal length.
        /// </summary>
        private int rounds = 10;

        private uint[] tweakKey;

        private uint[] encryptionKey = new uint[64];

        private uint[] decryptionKey = new uint[64];

        private byte[] tweak;

        /// <summary>
        /// The current tweak counter. SetCounter sets it along with startCounter, Transform
        /// increments it at each RefreshInterval boundary, and TransformFinalBlock rewinds it to
        /// startCounter.
        /// </summary>
        private long counter;

        private long startCounter;

        /// <summary>
        /// Number of blocks already processed in the current unit, carried between TransformBlock
        /// calls so unit boundaries fall in the same place however the input is split.
        /// </summary>
        private int unitOffset;

        /// <summary>
        /// Size in bytes of a unit that shares one counter value. Transform divides it by
        /// BlockSize, so 512 derives a new tweak every 32 blocks. A value below 16 makes that
        /// divisor zero.
        /// </summary>
        public int RefreshInterval = 512;

        private bool encrypting;

        /// <summary>
        /// Scratch block reused for every block that is processed.
        /// </summary>
        protected byte[] WorkBlock;

        private bool disposed;

        internal GcmCounterTransform(byte[] key)
        {
            // Integer halving, e.g. a 32-byte key gives two 16-byte halves. The first half is
            // expanded into data encryption and decryption schedules, and the second into the
            // tweak schedule.
            int halfLength = key.Length / 2;
            tweakKey = new uint[64];
            uint[] unusedKey = new uint[64];
            WorkBlock = new byte[16];

            rounds = AesEngine.ExpandKey(key, 0, halfLength, encryptionKey, decryptionKey);

            // Only the forward tweak schedule is kept, because ComputeTweak encrypts in both
            // directions.
            AesEngine.ExpandKey(key, halfLength, halfLength, tweakKey, unusedKey);
        }

        internal GcmCounterTransform(byte[] key, bool encrypt)
            : this(key)
        {
            encrypting = encrypt;
        }

        public bool IsReusable()
        {
            return true;
        }

        public bool SupportsMultipleBlocks()
        {
            return true;
        }

        public int GetInputBlockSize()
        {
            return BlockSize;
        }

        public int GetOutputBlockSize()
        {
            return BlockSize;
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // Rounds down to whole blocks, e.g. 40 bytes becomes 32, and returns the number
            // consumed. Fewer than 16 bytes gives 0 with nothing processed.
            inputCount = inputCount / BlockSize * BlockSize;

            Transform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);

            return inputCount;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            var output = new byte[inputCount];

            Transform(inputBuffer, inputOffset, inputCount, output, 0, doFinal: true);

            // Rewinds to the counter last given to SetCounter and clears the tweak, so the next
            // call starts a new message from that counter; Transform rebuilds the tweak because it
            // is null.
            counter = startCounter;
            unitOffset = 0;
            tweak = null;

            return output;
        }

        /// <summary>
        /// Sets the direction and starting counter, then processes the whole array in place as a
        /// final block, including stealing for a partial tail.
        /// </summary>
        public void EncryptInPlace(byte[] data, long vlen)
        {
            encrypting = true;
            SetCounter(vlen);
            Transform(data, 0, data.Length, data, 0, true);
        }
        /// <summary>
        /// Same as EncryptInPlace with the direction reversed; vlen has to be the counter used for
        /// encryption to recover the data.
        /// </summary>
        public void DecryptInPlace(byte[] data, long vlen)
        {
            encrypting = false;
            SetCounter(vlen);
            Transform(data, 0, data.Length, data, 0, true);
        }

        /// <summary>
        /// Starts a new message: counter and startCounter take vlen, the unit position resets, and
        /// a fresh tweak is computed at once.
        /// </summary>
        public void SetCounter(long vlen)
        {
            counter = vlen;
            startCounter = vlen;
            unitOffset = 0;

            tweak = new byte[BlockSize];

            ComputeTweak();
        }

        public void SetRefreshInterval(int segmentbitsize)
        {
            RefreshInterval = segmentbitsize;
        }

        private void ComputeTweak()
        {
            // Writes counter into tweak through BufferHelper and then encrypts it in place with
            // the tweak key.
            BufferHelper.WriteInt64(counter, tweak, 0, BlockSize);

            AesEngine.EncryptBlock(tweak, tweakKey, rounds);
        }

        private void MultiplyTweak()
        {
            // Multiplies the tweak by x in GF(2^128), with byte 0 least significant. Each byte
            // shifts left by one and takes in the top bit of the byte before it, and a bit carried
            // out of byte 15 is folded back by XORing 135 into byte 0. For example, a tweak with
            // only byte 15 = 0x80 becomes byte 0 = 0x87 with all other bytes zero.
            byte carryIn = 0;
            byte carryOut = 0;

            for (int i = 0; i < BlockSize; i++)
            {
                carryOut = (byte)((tweak[i] >> 7) & 1);
                tweak[i] = (byte)((tweak[i] << 1) + carryIn & 0xFF);
                carryIn = carryOut;
            }

            if (carryOut != 0)
            {
                tweak[0] ^= 135;
            }
        }

        private void ProcessCore()
        {
            // The direction only selects the data schedule; the tweak is always produced by
            // encryption.
            if (encrypting)
            {
                AesEngine.EncryptBlock(WorkBlock, encryptionKey, rounds);
                return;
            }

            AesEngine.DecryptBlock(WorkBlock, decryptionKey, rounds);
        }

        private void Transform(byte[] inArray, int inOffset, int inLength, byte[] outArray, int outOffset, bool doFinal)
        {
            // Empty input does nothing, which TransformBlock relies on for inputs under 16 bytes.
            if (inLength == 0)
            {
                return;
            }

            // Stealing needs one full block to borrow from, so an input of 1 to 15 bytes is
            // rejected.
            if (inLength < BlockSize)
            {
                throw new CryptographicException("Invalid Input.");
            }

            int blockCount = inLength / BlockSize;
            int remainder = inLength % BlockSize;
            // Only the final call may end in a partial block.
            if (!doFinal && remainder > 0)
            {
                throw new CryptographicException("Invalid Input.");
            }

            // With a partial tail, the last full block is held back for stealing. For example, 40
            // bytes gives 2 blocks with remainder 8, so the loop handles one block and the
            // stealing step handles bytes 16 to 39.
            int fullBlocks = ((remainder == 0) ? blockCount : (blockCount - 1));
            // A null tweak follows TransformFinalBlock or a missing SetCounter call; it is rebuilt
            // from the current counter.
            if (tweak == null)
            {
                tweak = new byte[BlockSize];
                ComputeTweak();
            }

            int blockIndex = 0;
            for (int left = inLength; blockIndex < fullBlocks && left > 0; left -= BlockSize, blockIndex++)
            {
                Array.Copy(inArray, inOffset, WorkBlock, 0, BlockSize);

                inOffset = inOffset + BlockSize;

                // Before each block, reaching a nonzero multiple of RefreshInterval / BlockSize
                // advances the counter and replaces the tweak. With 512 bytes this happens at unit
                // positions 32, 64 and so on.
                if ((unitOffset + blockIndex) % (RefreshInterval / BlockSize) == 0 && unitOffset + blockIndex != 0)
                {
                    counter++;
                    ComputeTweak();
                }

                for (int i = 0; i < BlockSize; i++)
                {
                    WorkBlock[i] ^= tweak[i];
                }

                ProcessCore();

                for (int i = 0; i < BlockSize; i++)
                {
                    WorkBlock[i] ^= tweak[i];
                }

                // Doubling after each block gives the next block in the unit its own tweak.
                MultiplyTweak();

                Array.Copy(WorkBlock, 0, outArray, outOffset, BlockSize);

                outOffset = outOffset + BlockSize;
            }

            // Repeats the boundary check after the loop so a call ending exactly on a unit edge
            // hands the next call the new tweak. unitOffset then wraps to 0, which the in-loop
            // check skips.
            if ((unitOffset + blockIndex) % (RefreshInterval / BlockSize) == 0 && unitOffset + blockIndex != 0)
            {
                counter++;
                ComputeTweak();
            }
            // Keeps the position within the unit between 0 and RefreshInterval / BlockSize - 1 for
            // the next call.
            unitOffset = (unitOffset + blockIndex) % (RefreshInterval / BlockSize);

            if (remainder > 0)
            {
                byte[] savedTweak = new byte[BlockSize];
                // Decryption uses the two tweaks in reverse order: it saves the current tweak T,
                // doubles it to T', undoes the last full block with T', and then restores T for
                // the combined block.
                if (!encrypting)
                {
                    Array.Copy(tweak, 0, savedTweak, 0, BlockSize);
                    MultiplyTweak();
                }

                Array.Copy(inArray, inOffset, WorkBlock, 0, BlockSize);
                inOffset = inOffset + BlockSize;

                for (int i = 0; i < BlockSize; i++)
                {
                    WorkBlock[i] ^= tweak[i];
                }

                ProcessCore();

                for (int i = 0; i < BlockSize; i++)
                {
                    WorkBlock[i] ^= tweak[i];
                }

                // Encryption uses T for the last full block and then doubles to T' for the
                // combined block.
                if (encrypting)
                {
                    MultiplyTweak();
                }

                byte[] tail = new byte[remainder];
                // The first remainder bytes of the processed block become the short final output
                // block.
                Array.Copy(WorkBlock, 0, tail, 0, remainder);

                // The partial input overwrites the start of WorkBlock, while its remaining 16 -
                // remainder bytes keep the processed block's tail, forming the combined block that
                // is processed next.
                Array.Copy(inArray, inOffset, WorkBlock, 0, remainder);

                if (!encrypting)
                {
                    Array.Copy(savedTweak, 0, tweak, 0, BlockSize);
                }

                for (int i = 0; i < BlockSize; i++)
                {
                    WorkBlock[i] ^= tweak[i];
                }

                ProcessCore();

                for (int i = 0; i < BlockSize; i++)
                {
                    WorkBlock[i] ^= tweak[i];
                }

                // The combined full block goes at the earlier position and the short tail after
                // it, e.g. bytes 16 to 31 and then 32 to 39 for a 40-byte input.
                Array.Copy(WorkBlock, 0, outArray, outOffset, BlockSize);

                outOffset = outOffset + BlockSize;

                Array.Copy(tail, 0, outArray, outOffset, remainder);
            }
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

        /// <summary>
        /// Only sets the flag; a second call returns early and no other state is cleared.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        ~GcmCounterTransform()
        {
            ReleaseResources(false);
        }

        public void Dispose()
        {
            ReleaseResources(disposing: true);
        }
    }

    /// <summary>
    /// Static CCM worker; deriving from AesCcm lets it name the nested CcmParameters type directly.
    /// </summary>
    sealed class CcmHelper : AesCcm
    {
        private const System.Security.Cryptography.CipherMode CounterMode = (System.Security.Cryptography.CipherMode)6;

        public CcmHelper()
            : base()
        {
        }

        internal static void ProcessCcm(CcmParameters parameters, byte[] data, int offset, int count, bool encrypt)
        {
            
            // CCM nonces are 7 to 13 bytes, so the length field takes the remaining 15 - length
            // bytes, from 8 down to 2.
            if (parameters.Nonce == null || parameters.Nonce.Length < 7 || parameters.Nonce.Length > 13)
            {
                throw new CryptographicException("Invalid nonce.");
            }

            // Both directions need a tag array of exactly TagSize bytes: the encryptor fills it,
            // and the decryptor supplies it.
            if (parameters.Tag == null || parameters.Tag.Length != parameters.TagSize)
            {
                throw new CryptographicException("Invalid parameter: tag.");
            }

            int lengthSize = 15 - parameters.Nonce.Length;

            // A length field of L bytes must hold count, e.g. a 13-byte nonce gives L = 2 and at
            // most 65535 bytes. For L of 4 or more any int count fits, and skipping the check also
            // avoids 1 << 32, which C# masks to 1 << 0.
            if (lengthSize < 4 && count >= 1 << 8 * lengthSize)
            {
                throw new CryptographicException("The data is too large.");
            }

            byte[] counterBlock = new byte[16];

            // The initial counter block is the flags byte L - 1, then the nonce, then a zero
            // counter field of L bytes.
            counterBlock[0] = (byte)((lengthSize - 1) & 7);

            Array.Copy(parameters.Nonce, 0, counterBlock, 1, parameters.Nonce.Length);

            AesEngine aes = new AesEngine();
            aes.SetKey(parameters.Key); 
            aes.SetIV(counterBlock);
            aes.Mode = CounterMode;

            aes.Padding = System.Security.Cryptography.PaddingMode.None;

            // A separate AES instance with the same key computes the CBC-MAC, so its chaining
            // state stays apart from the counter transform.
            CbcMac cbcMac = new CbcMac(new AesEngine(), parameters.Key);
            cbcMac.Initialize();

            int position = offset;

            int blockSize = aes.GetBlockSize() / 8;

            ICryptoTransform cryptoTransform;
            byte[] mac;
            byte[] lastBlock;

            if (encrypt)
            {
                cryptoTransform = aes.CreateEncryptor();

                // CCM authenticates the plaintext, so the MAC is computed before the data is
                // encrypted in place.
                mac = ComputeCbcMac(parameters, cbcMac, data, offset, count);

                try
                {
                    // The MAC goes through the counter transform first, so it takes the keystream
                    // of the zero-counter block and the data takes the blocks after it.
                    cryptoTransform.TransformBlock(mac, 0, mac.Length, mac, 0);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.ToString());
                }

                // Only the first TagSize bytes of the encrypted MAC are kept as the tag, e.g. 12
                // of 16.
                Array.Copy(mac, 0, parameters.Tag, 0, parameters.TagSize);

                // Whole blocks are encrypted while more than one block remains, leaving a last
                // block of at most 16 bytes. For example, count 40 handles positions 0 and 16
                // here, and 8 bytes remain.
                while (position < offset + count - blockSize)
                {
                    try
                    {
                        cryptoTransform.TransformBlock(data, position, mac.Length, data, position);
                    }
                    catch (Exception ex2)
                    {
                        throw new CryptographicException(ex2.ToString());
                    }

                    position += blockSize;
                }

                // The leftover bytes are zero-padded to a full block for the final transform, and
                // only that many bytes are copied back, so padding never reaches data. When
                // nothing is left, an empty block is passed.
                if (count + offset - position > 0)
                {
                    lastBlock = new byte[blockSize];
                    Array.Copy(data, position, lastBlock, 0, count + offset - position);
                }
                else
                {
                    lastBlock = new byte[0];
                }

                try
                {
                    lastBlock = cryptoTransform.TransformFinalBlock(lastBlock, 0, lastBlock.Length);
                }
                catch (Exception ex3)
                {
                    throw new CryptographicException(ex3.ToString());
                }

                Array.Copy(lastBlock, 0, data, position, count + offset - position);
            }
            else
            {
                var decryptTransform = aes.CreateDecryptor();

                // Starts zeroed, so the TagSize tag bytes followed by zeros are decrypted with the
                // zero-counter keystream.
                byte[] receivedMac = new byte[blockSize];

                try
                {
                    Array.Copy(parameters.Tag, 0, receivedMac, 0, parameters.TagSize);
                    decryptTransform.TransformBlock(receivedMac, 0, receivedMac.Length, receivedMac, 0);
                    // TransformBlock reports how many bytes it handled. The rest go through a
                    // zero-padded final block, and only those remaining bytes are copied back.
                    position += decryptTransform.TransformBlock(data, offset, count, data, offset);
                    int remaining = count - position + offset;
                    byte[] finalBlock = new byte[blockSize];
                    Array.Copy(data, position, finalBlock, 0, remaining);
                    Array.Copy(decryptTransform.TransformFinalBlock(finalBlock, 0, blockSize), 0, data, position, remaining);
                }
                catch (Exception ex4)
                {
                    throw new CryptographicException(ex4.ToString());
                }

                // The MAC is recomputed over the plaintext now held in data and compared with the
                // decrypted received MAC.
                mac = ComputeCbcMac(parameters, cbcMac, data, offset, count);

                bool valid = true;
                
                // All TagSize bytes are compared before deciding. On failure data already holds
                // the plaintext, but the exception stops CcmDecryptor from returning it.
                for (int i = 0; i < parameters.TagSize; i++)
                {
                    if (mac[i] != receivedMac[i])
                    {
                        valid = false;
                    }
                }

                if (!valid)
                {
                    throw new CryptographicException("Failed to decrypt. Invalid Mac.");
                }
            }
        }

        /// <summary>
        /// Builds the CBC-MAC input CCM defines: a first block B0 from the flags, nonce and message
        /// length, then the length-prefixed associated data zero-padded to 16 bytes, then the
        /// message. It returns the CbcMac hash.
        /// </summary>
        internal static byte[] ComputeCbcMac(CcmParameters parameters, CbcMac mac, byte[] data, int offset, int count)
        {
            byte[] block = new byte[16];

            // Null and empty associated data are treated alike: no flag bit and no length prefix.
            bool hasAad = parameters.AssociatedData != null && parameters.AssociatedData.Length != 0;

            if (hasAad)
            {
                block[0] = (byte)(block[0] | 0x40);
            }

            // The flags byte holds 0x40 when there is associated data, (TagSize - 2) / 2 in bits 3
            // to 5, and L - 1 in bits 0 to 2. For example, a 12-byte tag, an 11-byte nonce and
            // associated data give 0x40 | 5 << 3 | 3 = 0x6B.
            block[0] = (byte)(block[0] | (((parameters.TagSize - 2) / 2 & 7) << 3));
            block[0] = (byte)(block[0] | ((15 - parameters.Nonce.Length - 1) & 7));

            Array.Copy(parameters.Nonce, 0, block, 1, parameters.Nonce.Length);

            // count is written big-endian into the last bytes of B0. For example, 300 (0x012C)
            // puts 0x2C in byte 15 and 0x01 in byte 14, and count 0 leaves them zero.
            int remaining = count;
            int index = 1;
            
            while (remaining > 0)
            {
                block[block.Length - index] = (byte)(remaining & 0xFF);
                remaining >>= 8;
                index++;
            }

            // B0 is one full block; only the running MAC matters, so no output buffer is given.
            mac.TransformBlock(block, 0, block.Length, null, 0);

            if (hasAad)
            {
                int written;

                // Lengths below 65280 (0xFF00) use a 2-byte big-endian prefix; larger ones use
                // 0xFF 0xFE followed by 4 big-endian bytes.
                if (parameters.AssociatedData.Length < 65280)
                {
                    written = 2;
                    mac.Update((byte)(parameters.AssociatedData.Length >> 8));
                    mac.Update((byte)parameters.AssociatedData.Length);
                }
                else
                {
                    written = 6;
                    mac.Update(byte.MaxValue);
                    mac.Update(254);
                    mac.Update((byte)(parameters.AssociatedData.Length >> 24));
                    mac.Update((byte)(parameters.AssociatedData.Length >> 16));
                    mac.Update((byte)(parameters.AssociatedData.Length >> 8));
                    mac.Update((byte)parameters.AssociatedData.Length);
                }

                mac.TransformBlock(parameters.AssociatedData, 0, parameters.AssociatedData.Length, null, 0);

                // Pads the prefix plus associated data to a multiple of 16 with zeros. For
                // example, 20 bytes of associated data give 2 + 20 = 22 and 22 % 16 = 6, so 10
                // zero bytes follow.
                written = (written + parameters.AssociatedData.Length) % 16;

                if (written != 0)
                {
                    for (int i = written; i != 16; i++)
                    {
                        mac.Update(0);
                    }
                }
            }

            // The message is fed last through TransformFinalBlock, which ends the MAC computation
            // before Hash is read.
            mac.TransformFinalBlock(data, offset, count);

            return mac.Hash;
        }
    }
#endregion
}
