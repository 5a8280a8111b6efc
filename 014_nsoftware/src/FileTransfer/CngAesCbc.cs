using System.Security.Cryptography;

namespace FileTransfer
{
		internal class CngAesCbc : ICipherCore
		{
				//default constructors
				public
						CngAesCbc()
				{
						//legal key sizes
						LegalKeySizesValue = new KeySizes[]
							{
									new KeySizes( /*minSize*/128, /*maxSize*/256, /*skip*/64)
							};

						LegalBlockSizesValue = new KeySizes[]
							{
									new KeySizes( /*minSize*/128, /*maxSize*/128, /*skip*/0)
							};

						BlockSizeValue = 128;
						FeedbackSizeValue = 128;
						// The default key is 256 bits, while the AES-GCM base defaults to 128.
						KeySizeValue = 256;
						ModeValue = CipherMode.CBC;
						PaddingValue = PaddingMode.None;
				}

				//other methods
				public override ICryptoTransform CreateDecryptorCore(byte[] key, byte[] iv)
				{
						return new CngBlockTransform(key, iv, false, ModeValue, PaddingValue, FeedbackSize);
				}

				public override ICryptoTransform CreateEncryptorCore(byte[] key, byte[] iv)
				{
						return new CngBlockTransform(key, iv, true, ModeValue, PaddingValue, FeedbackSize);
				}

				/// <summary>
				/// Generates a random initialization vector (IV) to use for the algorithm.
				/// </summary>
				public override void GenerateIv()
				{
						SetIV(RandomBytes.Generate(BlockSizeValue / 8));
				}

				/// <summary>
				/// Generates a random key of the bit length specified by KeySize.
				/// </summary>
				public override void GenerateKey()
				{
						SetKey(RandomBytes.Generate(KeySizeValue / 8));
				}
		}
}
