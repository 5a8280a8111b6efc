/*
 * Provides an AES algorithm object whose encryptors and decryptors are CngBlockCipherTransform
 * instances, each wrapping a NativeCipher whose Encrypt and Decrypt calls do the work. The
 * algorithm's current mode, padding and feedback size are passed to the transform when it is
 * created, so they must be set before CreateEncryptor or CreateDecryptor is called. The transform
 * passes intermediate blocks straight to the cipher and handles the final block itself, including
 * a partial block in CFB mode without padding.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace AeadCiphers 
{
	internal class CngAesAlgorithm : SymmetricAlgorithmBase 
	{
		public CngAesAlgorithm() 
		{
			// Keys may be 128, 192 or 256 bits in steps of 64. The defaults are a 256-bit key, CBC
			// mode and no padding.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			KeySizeValue = 256;
			ModeValue = System.Security.Cryptography.CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) 
		{
			return new CngBlockCipherTransform(key, iv, false, ModeValue, PaddingValue, FeedbackSize);
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) 
		{
			return new CngBlockCipherTransform(key, iv, true, ModeValue, PaddingValue, FeedbackSize);
		}

		public override void GenerateIV() 
		{
			// BlockSizeValue is in bits, so 128 / 8 gives a 16-byte IV. GenerateKey likewise
			// yields 32 bytes at the default key size.
			SetIV(RandomGenerator.GetBytes(BlockSizeValue / 8));
		}

		public override void GenerateKey() 
		{
			SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
		}
	}

	internal class CngBlockCipherTransform : ICryptoTransform 
	{
		private bool encrypting;
		private NativeCipher cipher = new NativeCipher();

		public int InputBlockSize 
		{
			get 
			{
				return 16;
			}
		}

		public int OutputBlockSize 
		{
			get 
			{
				return 16;
			}
		}

		public bool CanTransformMultipleBlocks 
		{
			get 
			{
				return true;
			}
		}

		public bool CanReuseTransform 
		{
			get 
			{
				return true;
			}
		}

		public CngBlockCipherTransform(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackSize) 
		{
			encrypting = encrypt;
			cipher.Initialize(key, iv, encrypt, mode, padding, feedbackSize);
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) 
		{
			if (encrypting) 
			{
				return cipher.Encrypt(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
			}

			return cipher.Decrypt(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) 
		{
			int written = 0;
			byte[] output;
			byte[] result;

			if (cipher.GetCipherMode() == CipherMode.CFB && cipher.GetPaddingMode() == PaddingMode.None) 
			{
				int blockSize = cipher.GetBlockSize();
				if (inputCount % blockSize != 0) 
				{
					// Rounds up to the next whole block and leaves the tail zero so the cipher
					// sees only full blocks. For example, inputCount 20 with a 16-byte block gives
					// (20 / 16 + 1) * 16 = 32 bytes, and only the first 20 output bytes are
					// returned.
					byte[] padded = new byte[((inputCount / blockSize + 1) * blockSize)];

					Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
					output = new byte[padded.Length];

					if (encrypting) 
					{
						written = cipher.Encrypt(padded, 0, padded.Length, output, 0, true);
					} 
					else 
					{
						written = cipher.Decrypt(padded, 0, padded.Length, output, 0, true);
					}

					result = new byte[inputCount];
					Array.Copy(output, 0, result, 0, inputCount);
					return result;
				}
			}

			if (encrypting) 
			{
				// Leaves room for one extra block beyond the input for any padding the cipher
				// appends. Decrypted output can only shrink, so inputCount bytes are enough there,
				// and the result is trimmed to the bytes actually written.
				output = new byte[inputCount + 16];
				written = cipher.Encrypt(inputBuffer, inputOffset, inputCount, output, 0, true);
			}
			else 
			{
				output = new byte[inputCount];
				written = cipher.Decrypt(inputBuffer, inputOffset, inputCount, output, 0, true);
			}

			result = new byte[written];
			Array.Copy(output, result, written);
			return result;
		}

		public void SetDataUnitLength(int length) 
		{
			cipher.SetMessageBlockLength(length);
		}

		public void SetInitialTweak(long tweak) 
		{
			cipher.SetStreamPosition(tweak);
		}
		
		public void SetCngXtsMode(bool enabled) 
		{
			cipher.SetXtsOverride(enabled);
		}

		#region IDisposable Members
		public void Dispose() 
		{
			cipher.ReleaseResources();
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
