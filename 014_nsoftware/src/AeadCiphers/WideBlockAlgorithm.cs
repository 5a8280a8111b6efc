/*
 * Configures a cipher with a fixed 512-bit block, a 256-bit key and no padding, and builds
 * WideBlockEncryptor and WideBlockDecryptor transforms from it. messageCounter and macBits are
 * passed by value when each transform is created, so later changes do not reach transforms that
 * already exist.
 */
using System.Security.Cryptography;
namespace AeadCiphers
{
	internal class WideBlockAlgorithm : SymmetricAlgorithmBase
	{
		private long messageCounter;

		private int macBits;

		public WideBlockAlgorithm()
		{
			LegalKeySizesValue = new KeySizes[1]
			{
				new KeySizes(256, 256, 0)
			};
			LegalBlockSizesValue = new KeySizes[1]
			{
				new KeySizes(512, 512, 0)
			};
			BlockSizeValue = 512;
			FeedbackSizeValue = 512;
			KeySizeValue = 256;
			PaddingValue = PaddingMode.None;
		}

		public void SetMessageCounter(long counter)
		{
			messageCounter = counter;
		}

		public long GetMessageCounter()
		{
			return messageCounter;
		}

		public void SetMacBits(int bits)
		{
			macBits = bits;
		}

		public int GetMacBits()
		{
			return macBits;
		}

		public override byte[] IV
        {
			get
            {
				return GetIV();
            }
			set
            {
				SetIV(value);
			}
        }

		public override void SetIV(byte[] rgbIV)
		{
			// The caller's array is cloned when the IV is set, but GetIV returns the stored array
			// itself.
			IVValue = (byte[])rgbIV.Clone();
		}

		public override byte[] GetIV()
		{
			return IVValue;
		}

		public override void GenerateKey()
		{
			SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
		}

		public override void GenerateIVCore()
		{
			// 64 random bytes make one 512-bit block.
			SetIV(RandomGenerator.GetBytes(BlockSizeValue / 8));
		}

		public override ICryptoTransform CreateDecryptorCore(byte[] rgbKey, byte[] rgbIV)
		{
			// messageCounter fills the macLen parameter and macBits fills flag.
			return new WideBlockDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, messageCounter, macBits);
		}

		public override ICryptoTransform CreateEncryptorCore(byte[] rgbKey, byte[] rgbIV)
		{
			return new WideBlockEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, messageCounter, macBits);
		}
	}
}
