using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>
	/// The Block128Algorithm class implements a 128-bit block cipher with
	/// 128 to 256 bit keys.
	/// </summary>
	internal class Block128Algorithm : ICipherCore
	{
		public Block128Algorithm() : base()
		{
			LegalKeySizesValue = new KeySizes[1];
			LegalBlockSizesValue = new KeySizes[1];
			// Keys of 16 to 32 bytes, in 1-byte steps.
			LegalKeySizesValue[0] = new KeySizes(128, 256, 8);
			LegalBlockSizesValue[0] = new KeySizes(128, 128, 0);
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			KeySizeValue = 256;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}
		
		/// <summary>
		/// Get a Block128Encryptor transform given a Key and an IV
		/// </summary>
		/// <param name="key">The key to be used</param>
		/// <param name="iv">The IV to be used for CBC, CFB, or OFB modes</param>
		/// <returns></returns>
		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
		{
			return new Block128Encryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		
		/// <summary>
		/// Get a Block128Decryptor transform given a Key and an IV
		/// </summary>
		/// <param name="key">The key to be used</param>
		/// <param name="iv">The IV to be used for CBC, CFB, or OFB modes</param>
		/// <returns></returns>
		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
		{
			return new Block128Decryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}
		
		/// <summary>
		/// Generate a random Key for use in encryption
		/// </summary>
		public override void GenerateKey()
		{
			SetKey(RandomBytes.GetBytes(KeySizeValue/8));
		}
		
		/// <summary>
		/// Generate a random IV for use in initialization of the Feedback register
		/// </summary>
		public override void GenerateIV()
		{
			// One 16-byte block.
			SetIV(RandomBytes.GetBytes(BlockSizeValue/8));
		}
		
		public override void SetKey(byte[] key)
		{
			base.SetKey(key);
		}
	}
	
	/// <summary>
	/// This class does the encryption. Use the above symmetric
	/// class to access it.
	/// </summary>
	internal class Block128Encryptor : CipherEncryptorBase
	{
		private uint[] subkeys = new uint[40];
		/// <summary>
		/// Both arrays are sized here and filled in place by Block128Core.ExpandKey from the key.
		/// </summary>
		private uint[] sboxes = new uint[1024];
		
		internal Block128Encryptor(byte[] key, byte[] iv, CipherMode  mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
		{
			Block128Core.ExpandKey(key, subkeys, sboxes);
			canReuseTransform = true; canTransformMultipleBlocks = true;
		}

		protected override void EncryptBlock()
		{
			Block128Core.EncryptBlock(chainBlock, subkeys, sboxes);
		}
	}

	/// <summary>
	/// This class does the decryption. Use the above symmetric
	/// class to access it.
	/// </summary>
	internal class Block128Decryptor : CipherDecryptorBase
	{
		private uint[] subkeys = new uint[40];
		private uint[] sboxes = new uint[1024];
		
		internal Block128Decryptor(byte[] key, byte[] iv, CipherMode  mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
		{
			Block128Core.ExpandKey(key, subkeys, sboxes);
			canReuseTransform = true; canTransformMultipleBlocks = true;
		}

		protected override void DecryptBlock()
		{
			// In CFB and OFB the keystream comes from the forward transform in both directions.
			if (mode == CipherMode.CFB || mode == CipherMode.OFB)
				Block128Core.EncryptBlock(chainBlock, subkeys, sboxes);
			else
				Block128Core.DecryptBlock(chainBlock, subkeys, sboxes);
		}
	}
}
