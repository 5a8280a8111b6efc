using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>
	/// The Block64Algorithm class implements a 64-bit block cipher applied
	/// three times (encrypt, decrypt, encrypt) with two or three keys.
	/// </summary>
	internal class Block64Algorithm : BlockCipherBase2
	{
		public Block64Algorithm() : base()
		{
			LegalKeySizesValue = new KeySizes[1];
			// Two or three 8-byte keys: 128 or 192 bits.
			LegalKeySizesValue[0] = new KeySizes(128, 192, 64);
			KeySizeValue = 128;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
		}
		
		/// <summary>
		/// Creates a Block64Encryptor transform for the symmetric encryption algorithm
		/// </summary>
		/// <param name="key">The key to be used</param>
		/// <param name="iv">The IV to use</param>
		/// <returns>A transform</returns>
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new Block64Encryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		
		/// <summary>
		/// Creates a Block64Decryptor transform for the symmetric encryption algorithm
		/// </summary>
		/// <param name="key">The key to be used</param>
		/// <param name="iv">The IV to use</param>
		/// <returns>A transform</returns>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new Block64Decryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		
		public override void SetKey(byte[] key)
		{
			base.SetKey(key);
			SetOddParity(KeyValue, 0);
			SetOddParity(KeyValue, 8);
			// The third key part exists only for 24-byte keys.
			if (KeyValue.Length == 24)
			{
				SetOddParity(KeyValue, 16);
			}
		}
	}
	
	/// <summary>
	/// This class does the actual encryption. Do not use this class,
	/// rather use the above symmetric algorithm class to access it
	/// </summary>
	internal class Block64Encryptor : CipherEncryptorBase
	{
		private uint[] firstKey = new uint[32];
		private uint[] secondKey = new uint[32];
		private uint[] thirdKey = new uint[32];
		
		internal Block64Encryptor(byte[] key, byte[] iv, CipherMode  mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			Block64Rounds.ExpandKey(key, 0, firstKey);
			Block64Rounds.ExpandKey(key, 8, secondKey);
			// With a 16-byte key the third schedule is the first one, giving key order K1, K2, K1.
			if (key.Length == 24)
			{
				thirdKey = new uint[32];
				Block64Rounds.ExpandKey(key, 16, thirdKey);
			}
			else
				thirdKey = firstKey;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void EncryptBlock()
		{
			Block64Core.EncryptTriple(chainBlock, firstKey, secondKey, thirdKey);
		}
	}
	
	/// <summary>
	/// This class does the actual decryption. Do not use this class,
	/// rather use the above symmetric algorithm class to access it.
	/// </summary>
	internal class Block64Decryptor : CipherDecryptorBase
	{
		private uint[] firstKey = new uint[32];
		private uint[] secondKey = new uint[32];
		private uint[] thirdKey = new uint[32];
		
		internal Block64Decryptor(byte[] key, byte[] iv, CipherMode  mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
		{
			Block64Rounds.ExpandKey(key, 0, firstKey);
			Block64Rounds.ExpandKey(key, 8, secondKey);
			if (key.Length == 24)
			{
				thirdKey = new uint[32];
				Block64Rounds.ExpandKey(key, 16, thirdKey);
			}
			else
				thirdKey = firstKey;
			canReuseTransform = true; canTransformMultipleBlocks = true;
		}

		protected override void DecryptBlock()
		{
			// In CFB and OFB the keystream comes from the forward transform in both directions.
			if (mode == CipherMode.CFB || mode == CipherMode.OFB)
			{
				Block64Core.EncryptTriple(chainBlock, firstKey, secondKey, thirdKey);
			}
			else
			{
				Block64Core.DecryptTriple(chainBlock, firstKey, secondKey, thirdKey);
			}
		}
	}

	/// <summary>
	/// This class applies the single block rounds three times to a
	/// 64-bit block with the three key schedules.
	/// </summary>
	internal class Block64Core : Block64Algorithm
	{
		internal static void EncryptTriple(byte[] block, uint[] firstKey, uint[] secondKey, uint[] thirdKey)
		{
			uint[] words=new uint[2];
			int i, pos;
			// Setup the words with the incoming plaintext
			for (i = pos = 0; i < 2; i++)
			{
				// Little-endian words. C# evaluates operands left to right, so the pos++ reads
				// take bytes in order.
				words[i] = (uint)(block[pos++] & 0xFF | block[pos++] << 8 & 0xFF00 | block[pos++]<<16 & 0xFF0000)
					| (uint)block[pos++]<<24 & 0xFF000000;
			}
			// Encrypt with the first key
			Block64Rounds.EncryptBlock(words, firstKey);
			// Decrypt with the second key
			Block64Rounds.DecryptBlock(words, secondKey);
			// Encrypt with the third key
			Block64Rounds.EncryptBlock(words, thirdKey);
			// Copy ciphertext to output
			for (i = pos = 0; i < 2; i++)
			{
				block[pos++] = (byte)words[i];
				block[pos++] = (byte)(words[i] >> 8);
				block[pos++] = (byte)(words[i] >> 16);
				block[pos++] = (byte)(words[i] >> 24);
			}
		}

		/// <summary>
		/// Undoes EncryptTriple by applying its steps in reverse key order.
		/// </summary>
		internal static void DecryptTriple(byte[] block, uint[] firstKey, uint[] secondKey, uint[] thirdKey)
		{
			uint[] words=new uint[2];
			int i, pos;
			// Setup the words with the incoming ciphertext
			for (i = pos = 0; i < 2; i++)
			{
				words[i] = (uint)(block[pos++] & 0xFF | block[pos++] << 8 & 0xFF00 | block[pos++] << 16 & 0xFF0000)
					| (uint)block[pos++] << 24 & 0xFF000000;
			}
			// Decrypt with the third key
			Block64Rounds.DecryptBlock(words, thirdKey);
			// Encrypt with the second key
			Block64Rounds.EncryptBlock(words, secondKey);
			// Decrypt with the first key
			Block64Rounds.DecryptBlock(words, firstKey);
			// Copy plaintext to output
			for (i = pos = 0; i < 2; i++)
			{
				block[pos++] = (byte) words[i];
				block[pos++] = (byte) (words[i] >> 8);
				block[pos++] = (byte) (words[i] >> 16);
				block[pos++] = (byte) (words[i] >> 24);
			}
		}
	}
}
