/*
 * Provides AES in CCM mode as an authenticated cipher: the outer class fixes the legal sizes and
 * builds encryptor or decryptor objects, and the nested transforms keep key, nonce, associated
 * data and tag in a CcmParameters object. Neither transform produces output while data streams in.
 * ProcessBlock only appends to a ByteAccumulator, and TransformFinalBlock passes the whole
 * accumulated buffer to CcmProcessor.ProcessCcm, which rewrites it in place and writes or checks
 * the tag. A tag is read with GetOutputBlock only after TransformFinalBlock, and a decryptor's tag
 * must be in place before that call.
 */
using System.Security;

using System.Runtime.CompilerServices;

namespace FileTransfer
{
    internal class AesCcm : AeadCipherBase
    {
		public AesCcm() : base()
        {
            LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[] {new System.Security.Cryptography.KeySizes(128, 128, 0)};
            // Keys of 128, 192 or 256 bits; tags from 1 to 16 bytes in 1-byte steps, with 128 bits
            // (16 bytes) as the default set below.
            LegalKeySizesValue = new System.Security.Cryptography.KeySizes[] {new System.Security.Cryptography.KeySizes(128, 256, 64)};
            LegalTagSizesValue = new System.Security.Cryptography.KeySizes[] {new System.Security.Cryptography.KeySizes(8, 128, 8)};
			KeySizeValue = 256;
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
            SetTagSize(128);
		}

        public override IEncryptionTransform CreateEncryptor(byte[] key, byte[] iv, byte[] aad)
        {
            return new CcmEncryptor(key, iv, aad, GetTagSize(), FeedbackSizeValue);
        }

        public override IEncryptionTransform CreateDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag)
        {
            return new CcmDecryptor(key, iv, aad, tag, GetTagSize(), FeedbackSizeValue);
        }

        public override void GenerateKey()
		{
			SetKey(RandomBytes.GetBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
        {
			// An 11-byte nonce leaves ProcessCcm a 4-byte length field (15 - 11), so no size limit
			// is checked there.
			SetIV(RandomBytes.GetBytes(11));
		}

		/// <summary>
		/// Data holder for CCM.
		/// </summary>
		internal class CcmParameters
		{
            /// <summary>
            /// Tag length in bytes; both constructors overwrite this default with tagBits / 8, so a
            /// 128-bit setting gives 16.
            /// </summary>
            public int tagSize = 12;
			public byte[] key;
			public byte[] nonce;
			public byte[] associatedData;
			public byte[] tag;
		}

		internal class CcmEncryptor : CipherEncryptorBase, IEncryptionTransform
		{
			private ByteAccumulator accumulator = new ByteAccumulator();
			private readonly CcmParameters parameters = new CcmParameters();

			internal CcmEncryptor(byte[] key, byte[] iv, byte[] aad, int tagBits, int feedbackBits) : base(iv, 16, 16,
                System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackBits)
			{
                canReuseTransform = true;
                canTransformMultipleBlocks = true;
                processesDirectly = true;
				parameters.nonce = iv;
				parameters.key = key;
				parameters.associatedData = aad;
                parameters.tagSize = tagBits / 8;
			}

			protected override void ResetState()
            {
            }

			public byte[] GetOutputBlock()
			{
				return parameters.tag;
			}

			public void SetInputBlock(byte[] block)
			{
                parameters.tag = block;
			}

			/// <summary>
			/// Only buffers the input and writes nothing to output, because the CBC-MAC header
			/// needs the full message length before any byte can be produced.
			/// </summary>
			protected override void ProcessBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
			{
                accumulator.Append(input, inputOffset, inputCount);
            }

			public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
			{
                accumulator.Append(input, inputOffset, inputCount);
				// ProcessCcm rejects a null tag or one whose length differs from tagSize, so an
				// array of exactly that size is made for it to fill.
				parameters.tag = new byte[parameters.tagSize];
				CcmProcessor.ProcessCcm(parameters, accumulator.GetBuffer(), 0, accumulator.GetLength(), true);
				// ProcessCcm rewrote the accumulated bytes in place, so this returns the
				// ciphertext of everything appended since construction.
				return accumulator.ToArray();
			}
		}

		internal class CcmDecryptor : CipherDecryptorBase, IEncryptionTransform
		{
			private ByteAccumulator accumulator = new ByteAccumulator();
			private readonly CcmParameters parameters = new CcmParameters();

			internal CcmDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag, int tagBits, int feedbackBits) : base(iv, 16, 16,
                System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, feedbackBits)
			{
                canReuseTransform = true;
                canTransformMultipleBlocks = true;
                processesDirectly = true;
                parameters.nonce = iv;
                parameters.key = key;
                parameters.associatedData = aad;
                parameters.tagSize = tagBits / 8;
                parameters.tag = tag;
			}

            protected override void ResetState()
            {
            }

            public byte[] GetOutputBlock()
			{
				return parameters.tag;
			}

			public void SetInputBlock(byte[] block)
			{
                // Supplies the received tag after construction; it must be set before
                // TransformFinalBlock, where ProcessCcm requires its length to equal tagSize.
                parameters.tag = block;
			}

			protected override void ProcessBlock(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
			{
                accumulator.Append(input, inputOffset, inputCount);
			}

			public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
			{
                accumulator.Append(input, inputOffset, inputCount);
                // The accumulated total is passed as the length, so data buffered by earlier
                // ProcessBlock calls is counted in the length.
                CcmProcessor.ProcessCcm(parameters, accumulator.GetBuffer(), 0, accumulator.GetLength(), false);
                // Reached only when ProcessCcm found the recomputed MAC equal to the tag;
                // otherwise it threw a CryptographicException.
                return accumulator.ToArray();
			}
		}
    }
}
