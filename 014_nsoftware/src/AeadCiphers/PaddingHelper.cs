/*
 * Selects and configures a symmetric algorithm from a name, an option string, key, IV, mode and
 * padding, then creates its encrypting or decrypting transform; Initialize runs only on Windows.
 * The file also supplies static helpers to add and strip block padding. Options are applied before
 * the key, IV, mode and padding, and XTS-specific options reach the transform only after it is
 * created.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers 
{
	internal partial class PaddingHelper : CngCipherBase 
	{
		private const CipherMode XtsMode = (CipherMode) 7;

		public override void Initialize(string algorithmName, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string config) 
		{
			if (!EmptyBytes.IsWindows()) 
			{
				throw new CryptographicException("CNG implementation is only applicable on Windows.");
			}

			algorithm = null;

			// Names are matched case-insensitively, and anything other than aes, aes-gcm, 3des or
			// tripledes throws.
			string name = algorithmName.ToLower();
			if (name.Equals("aes")) 
			{
				algorithm = new CngAesAlgorithm();
			} 
			else if (name.Equals("aes-gcm")) 
			{
				algorithm = new CngGcmAlgorithm();
			} 
			else if (name.Equals("3des") || name.Equals("tripledes")) 
			{
				algorithm = new TripleDesAlgorithm();
			} 
			else 
			{
				throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
			}

			long initialTweak = 0L;
			int dataUnitLength = 0;
			bool useCngXts = false;
			if (config.Length > 0) 
			{
				// config is a comma-separated list of name=value entries with case-insensitive
				// names. Entries that do not split into two parts, or that have unknown names, are
				// ignored. For example, "AESXTSInitialTweak=5,UseCNGXTS=1" sets the tweak to 5 and
				// turns on CNG XTS.
				string[] settings = BufferHelper.Split(config, ",");
				foreach (string setting in settings) 
				{
					string[] pair = BufferHelper.Split(setting, "=");
					if (pair.Length == 2) 
					{
						DnReader settingName = new DnReader();
						DnReader settingValue = new DnReader();
						settingName.SetValue(pair[0]);
						settingValue.SetValue(pair[1]);
						if (settingName.EqualsIgnoreCase("AESXTSInitialTweak")) 
						{
							initialTweak = settingValue.ToLong();
						} 
						else if (settingName.EqualsIgnoreCase("AESXTSDataUnitLength")) 
						{
							dataUnitLength = settingValue.ToInt();
						} 
						else if (settingName.EqualsIgnoreCase("UseCNGXTS") || settingName.EqualsIgnoreCase("AESXTSWinImpl")) 
						{
							useCngXts = (settingValue.ToInt() != 0);
						} 
						else if (settingName.EqualsIgnoreCase("BlockSize")) 
						{
							algorithm.BlockSize = settingValue.ToInt();
						} 
						else if (settingName.EqualsIgnoreCase("FeedbackSize")) 
						{
							algorithm.FeedbackSize = settingValue.ToInt();
						}
					}
				}
			}

			((SymmetricAlgorithmBase) algorithm).SetKey(key);
			if (iv.Length > 0) 
			{
				((SymmetricAlgorithmBase) algorithm).SetIV(iv);
			}

			// A zero enum value leaves the algorithm's own default mode or padding in place.
			if ((int) mode > 0) 
			{
				algorithm.Mode = mode;
			}
			if ((int) padding > 0) 
			{
				algorithm.Padding = padding;
			}
			decrypting = decrypt;

			if (decrypt) 
			{
				transform = algorithm.CreateDecryptor();
			} 
			else 
			{
				transform = algorithm.CreateEncryptor();
			}

			// XTS options apply only to a CngBlockCipherTransform in XtsMode, and the tweak and
			// data-unit length are sent only when positive.
			if (transform is CngBlockCipherTransform && mode == XtsMode) 
			{
				((CngBlockCipherTransform) transform).SetCngXtsMode(useCngXts);
				if (initialTweak > 0L) 
				{
					((CngBlockCipherTransform) transform).SetInitialTweak(initialTweak);
				}
				if (dataUnitLength > 0) 
				{
					((CngBlockCipherTransform) transform).SetDataUnitLength(dataUnitLength);
				}
			}
		}

		public static void PadBlock(byte[] buffer, int offset, int count, PaddingMode padding) 
		{
			// count is the number of pad bytes to write. With count 5, PKCS7 writes five bytes of
			// 5, ANSIX923 writes four zeros then 5, and modes not listed write nothing.
			if (count <= 0) 
			{
				return;
			}
			switch (padding) 
			{
				case PaddingMode.ISO10126:
				{
					RandomGenerator.FillRandom(buffer, offset, count - 1);
					buffer[offset + count - 1] = (byte) (count & 255);
					break;
				}
				case PaddingMode.ANSIX923:
				{
					for (int i = 0; i < count - 1; i++) 
					{
						buffer[offset + i] = 0;
					}
					buffer[offset + count - 1] = (byte) (count & 255);
					break;
				}
				case PaddingMode.Zeros:
				{
					for (int i = 0; i < count; i++) 
					{
						buffer[offset + i] = 0;
					}
					break;
				}
				case PaddingMode.PKCS7:
				{
					for (int i = 0; i < count; i++) 
					{
						buffer[offset + i] = (byte) (count & 255);
					}
					break;
				}
			}
		}

		public static byte[] UnpadBlock(byte[] buffer, int offset, int count, PaddingMode padding) 
		{
			int padLength = 0;

			if (count > 0) 
			{
				switch (padding) 
				{
					case PaddingMode.ISO10126:
					{
						padLength = buffer[offset + count - 1];
						break;
					}
					case PaddingMode.ANSIX923:
					{
						padLength = buffer[offset + count - 1];
						break;
					}
					case PaddingMode.Zeros:
					{
						// Zeros padding is measured by counting trailing zero bytes, stopping at
						// the start of the range, so an all-zero range unpads to nothing.
						while (count > padLength && buffer[offset + count - padLength - 1] == 0) 
						{
							padLength++;
						}
						break;
					}
					case PaddingMode.PKCS7:
					{
						padLength = buffer[offset + count - 1];
						break;
					}
				}

				// ISO10126, ANSIX923 and PKCS7 take the pad length from the last byte, so 4 in a
				// 16-byte range leaves 12 bytes. A length past the range throws error 1002, and
				// count 0 returns an empty array.
				if (padLength > count) 
				{
					throw new EngineException(1002, "Invalid padding. This may be an indication that the key is incorrect.");
				}
			}

			byte[] result = new byte[count - padLength];
			Array.Copy(buffer, offset, result, 0, result.Length);
			return result;
		}
	}
}
