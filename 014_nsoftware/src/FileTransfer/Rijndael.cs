using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>
	/// The TeaSymmetricAlgorithm class implements the TEA block cipher with a
	/// 64-bit block, a 128-bit key and a configurable number of rounds.
	/// </summary>
	internal class TeaSymmetricAlgorithm : ICipherCore
	{
		/// <summary>
		/// Copied into each transform at creation. The transforms' own default of 32 is always
		/// overwritten.
		/// </summary>
		private int rounds;
		
		/// <summary>
		/// Default constructor
		/// </summary>
		public TeaSymmetricAlgorithm() : base()
		{
			LegalKeySizesValue = new KeySizes[1];
			LegalBlockSizesValue = new KeySizes[1];
			LegalKeySizesValue[0] = new KeySizes(128, 128, 0);
			LegalBlockSizesValue[0] = new KeySizes(64, 64, 0);
			rounds = 64;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 128;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		/// <summary>
		/// Generate a random Key for use in encryption
		/// </summary>
		public override void GenerateKey()
		{
			// KeySizeValue / 8 = 16 bytes.
			SetKey(RandomBytes.GetBytes(KeySizeValue/8));
		}

		/// <summary>
		/// Generate a random IV for use in initialization of the Feedback register
		/// </summary>
		public override void GenerateIV()
		{
			// One 8-byte block.
			SetIV(RandomBytes.GetBytes(BlockSizeValue/8));
		}
		
		/// <summary>
		/// Set the number of rounds used by the cipher.
		/// </summary>
		/// <param name="roundCount"></param>
		public void SetRounds(int roundCount)
		{
			// Affects only transforms created afterwards. Existing ones keep the count they
			// copied.
			rounds = roundCount;
		}
		
		/// <summary>
		/// Creates a TeaEncryptor2 transform for the given key and IV
		/// </summary>
		/// <param name="key"></param>
		/// <param name="iv"></param>
		/// <returns></returns>
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new TeaEncryptor2(key, iv, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
		}
		
		/// <summary>
		/// Creates a TeaDecryptor2 transform for the given key and IV
		/// </summary>
		/// <param name="key"></param>
		/// <param name="iv"></param>
		/// <returns></returns>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new TeaDecryptor2(key, iv, ModeValue, PaddingValue, rounds, FeedbackSizeValue);
		}
	}

	/// <summary>
	/// This class does the actual encryption. Do not use this class,
	/// rather use the above symmetric algorithm class to access it.
	/// </summary>
	internal class TeaEncryptor2 : CipherEncryptorBase
	{
		private uint[] keyWords = new uint[4];
		private int rounds = 32;
		
		internal TeaEncryptor2(byte[] key, byte[] iv, CipherMode  mode, PaddingMode padding, int roundCount, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			TeaCore2.LoadKeyWords(key, keyWords);
			rounds = roundCount;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void EncryptBlock()
		{
			TeaCore2.EncryptRounds(chainBlock, keyWords, rounds);
		}
	}

	/// <summary>
	/// This class does the actual decryption. Do not use this class,
	/// rather use the above symmetric algorithm class to access it
	/// </summary>
	internal class TeaDecryptor2 : CipherDecryptorBase
	{
		private uint[] keyWords = new uint[4];
		private int rounds = 32;
		
		internal TeaDecryptor2(byte[] key, byte[] iv, CipherMode  mode, PaddingMode padding, int roundCount, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			TeaCore2.LoadKeyWords(key, keyWords);
			rounds = roundCount;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		/// <summary>
		/// In CFB and OFB the keystream comes from the forward cipher in both directions.
		/// </summary>
		protected override void DecryptBlock()
		{
			if (mode == CipherMode.CFB || mode == CipherMode.OFB)
			{
				TeaCore2.EncryptRounds(chainBlock, keyWords, rounds);
				return;
			}
			TeaCore2.DecryptRounds(chainBlock, keyWords, rounds);
		}
	}

	/// <summary>
	/// The block transformations of the TEA cipher on big-endian 32-bit words.
	/// </summary>
	internal class TeaCore2 : TeaSymmetricAlgorithm
	{
		/// <summary>
		/// Big-endian. offset through offset + 3 must lie inside data.
		/// </summary>
		private static uint ReadWord(byte[] data, int offset)
		{
			return ((uint)data[offset] << 24 & 0xFF000000) | ((uint)data[offset + 1] << 16 & 0x00FF0000)
				| ((uint)data[offset + 2] << 8 & 0x0000FF00) | ((uint)data[offset + 3] & 0x000000FF);
		}
		
		private static void WriteWord(uint value, byte[] data, int offset)
		{
			data[offset] = (byte)(value >> 24);
			data[offset + 1] = (byte)(value >> 16);
			data[offset + 2] = (byte)(value >> 8);
			data[offset + 3] = (byte)value;
		}
		
		/// <summary>
		/// The key must hold at least 16 bytes. Only the first 16 are read.
		/// </summary>
		internal static void LoadKeyWords(byte[] key, uint[] keyWords)
		{
			for (int i = 0; i < 4; i++)
			{
				keyWords[i] = ReadWord(key, i * 4);
			}
		}
		
		/// <summary>
		/// All word arithmetic wraps modulo 2^32, which the rounds rely on.
		/// </summary>
		internal static void EncryptRounds(byte[] block, uint[] keyWords, int rounds)
		{
			uint delta = 0x9E3779B9;
			uint sum = 0;
			uint left = ReadWord(block, 0);
			uint right = ReadWord(block, 4);
			for (int i = 0; i < rounds; i++)
			{
				sum += delta;
				left += ((right << 4) + keyWords[0]) ^ (right + sum) ^ ((right >> 5) + keyWords[1]);
				right += ((left << 4) + keyWords[2]) ^ (left + sum) ^ ((left >> 5) + keyWords[3]);
			}
			WriteWord(left, block, 0);
			WriteWord(right, block, 4);
		}
		
		internal static void DecryptRounds(byte[] block, uint[] keyWords, int rounds)
		{
			uint delta = 0x9E3779B9;
			// Starts at delta * rounds so the rounds run in reverse. 0xC6EF3720 is 0x9E3779B9 * 32
			// mod 2^32.
			uint sum = rounds == 32 ? 0xC6EF3720 : delta * (uint)rounds;
			uint left = ReadWord(block, 0);
			uint right = ReadWord(block, 4);
			for (int i = 0; i < rounds; i++)
			{
				// Right is undone before left, the reverse of the encryption order.
				right -= ((left << 4) + keyWords[2]) ^ (left + sum) ^ ((left >> 5) + keyWords[3]);
				left -= ((right << 4) + keyWords[0]) ^ (right + sum) ^ ((right >> 5) + keyWords[1]);
				sum -= delta;
			}
			WriteWord(left, block, 0);
			WriteWord(right, block, 4);
		}
	}
}
