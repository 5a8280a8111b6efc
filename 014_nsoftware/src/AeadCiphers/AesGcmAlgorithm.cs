/*
 * Provides an authenticated cipher with a fixed 128-bit block, 256-bit key and 128-bit tag, whose
 * encryptor and decryptor both pass their work to a GcmCore. The algorithm object holds
 * initialCounter, legacyLayout and tagBits, and reads them only when a transform is created, so
 * they must be set before CreateAuthenticatedEncryptor or CreateAuthenticatedDecryptor is called.
 * Each transform sets processesDirectly, and TransformFinalBlock and tag access go straight to the
 * core.
 */
using System;
using System.Security.Cryptography;
namespace AeadCiphers
{
	internal class AesGcmAlgorithm : AeadAlgorithmBase
	{
		internal class GcmEncryptor : BlockModeTransform, IAuthenticatedTransform, ICryptoTransform, IDisposable
		{
			private GcmCore core = new GcmCore();

			internal GcmEncryptor(byte[] key, byte[] iv, byte[] AAD, int mode, long macLen, bool tagCheck, int flag)
				:
			base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
			{
				canReuseTransform = true;
				canTransformMultipleBlocks = true;
				// With this flag, the inherited TransformBlock skips the CBC dispatch named in the
				// base call. It sends the input through ProcessDirect, which copies it into
				// chainBlock, calls ComputeKeystream and copies count bytes back out.
				processesDirectly = true;
				core.Initialize(key, iv, AAD, null, mode, macLen, true);
				core.SetLegacyLayout(tagCheck);
				core.SetTagBits(flag);
			}

			public override void ProcessAdditionalData(byte[] input, byte[] output, int align)
			{
				core.TransformBlocks(input, output, null, align);
			}

			protected override void ComputeKeystream()
			{
				// The core's result replaces chainBlock, and ProcessDirect then copies count bytes
				// from it, so the returned array must be at least as long as the input.
				chainBlock = core.EncryptBlock(chainBlock);
			}

			public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
			{
				return core.TransformFinal(input, inputOffset, inputCount);
			}

			public byte[] GetTag()
			{
				return core.GetTag();
			}

			public void SetTag(byte[] tag)
			{
				// When encrypting, the tag is produced rather than supplied, so this always throws
				// EngineException.
				throw new EngineException("Encrypt cannot set tag.");
			}
		}

		internal class GcmDecryptor : CngDecryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
		{
			private GcmCore core = new GcmCore();

			internal GcmDecryptor(byte[] key, byte[] iv, byte[] AAD, byte[] tag, long macLen, bool tagCheck, int flag)
				:
			base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
			{
				canReuseTransform = true;
				canTransformMultipleBlocks = true;
				processesDirectly = true;
				// Unlike the encryptor, this one receives the expected tag at construction, and
				// its mode argument is fixed at 16.
				core.Initialize(key, iv, AAD, tag, 16, macLen, false);
				core.SetLegacyLayout(tagCheck);
				core.SetTagBits(flag);
			}

			public override void ProcessAdditionalData(byte[] input, byte[] inputPlus16, byte[] output, int align)
			{
				core.TransformBlocks(input, inputPlus16, output, align);
			}

			protected override void ProcessChainBlock()
			{
				chainBlock = core.DecryptBlock(chainBlock);
			}

			public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
			{
				return core.TransformFinal(input, inputOffset, inputCount);
			}

			public byte[] GetTag()
			{
				return core.GetTag();
			}

			public void SetTag(byte[] tag)
			{
				core.SetTag(tag);
			}
		}

		private long initialCounter;

		private bool legacyLayout;

		private int tagBits;

		public AesGcmAlgorithm()
		{
			LegalBlockSizesValue = new KeySizes[1]
			{
				new KeySizes(128, 128, 0)
			};
			LegalKeySizesValue = new KeySizes[1]
			{
				new KeySizes(256, 256, 0)
			};
			// Minimum and maximum are both 128, so 128 bits is the only legal tag size.
			LegalTagSizesValue = new KeySizes[1]
			{
				new KeySizes(128, 128, 64)
			};
			KeySizeValue = 256;
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			legacyLayout = false;
			SetTagLength(128);
		}

		protected override bool IsValidIVSize(int len)
		{
			// Accepts 64 or 96 and nothing else; for example, 96 returns true and 128 returns
			// false.
			if (len != 64)
			{
				return len == 96;
			}
			return true;
		}

		public override void GenerateKey()
		{
			SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
		}

		public override void GenerateIVCore()
		{
			// Twelve random bytes make a 96-bit IV, which is one of the two sizes IsValidIVSize
			// accepts.
			SetIV(RandomGenerator.GetBytes(12));
		}

		public void SetTagBits(int bits)
		{
			tagBits = bits;
		}

		public int GetTagBits()
		{
			return tagBits;
		}

		public void SetInitialCounter(long counter)
		{
			initialCounter = counter;
		}

		public long GetInitialCounter()
		{
			return initialCounter;
		}

		public void SetLegacyLayout(bool flag)
		{
			legacyLayout = flag;
		}

		public bool IsLegacyLayout()
		{
			return legacyLayout;
		}

		public override IAuthenticatedTransform CreateAuthenticatedEncryptor(byte[] key, byte[] iv, byte[] additionalData)
		{
			// GetTagLength fills the encryptor's mode parameter and initialCounter fills its
			// macLen parameter; the decryptor receives no tag length.
			return new GcmEncryptor(key, iv, additionalData, GetTagLength(), initialCounter, legacyLayout, tagBits);
		}

		public override IAuthenticatedTransform CreateAuthenticatedDecryptor(byte[] key, byte[] iv, byte[] additionalData, byte[] tag)
		{
			return new GcmDecryptor(key, iv, additionalData, tag, initialCounter, legacyLayout, tagBits);
		}
	}
}
