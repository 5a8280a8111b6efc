/*
 * Builds a CNG-backed cipher transform from an algorithm name, key, IV, mode, padding and a
 * comma-separated option string, and also holds static block-padding helpers. InitializeCipher
 * picks the algorithm class and applies size options before setting the key and IV. It sets mode
 * and padding only when they are nonzero, creates the transform for one direction, and then passes
 * XTS settings to a CngBlockTransform. AddPadding and RemovePadding work on a byte range within a
 * buffer and use none of that state.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer
{
		internal partial class PaddingHelper : CipherInitializerBase
		{
				//XTS mode, which has no named CipherMode member
				private const CipherMode XtsMode = (CipherMode)7;

				public override void InitializeCipher(string algorithmName, byte[] key, byte[] iv, bool decrypt,
					CipherMode mode, PaddingMode padding, string options)
				{
						// Rejects other platforms before any native provider is opened.
						if (!LicenseChecker.IsWindows())
						{
								throw new CryptographicException(
									"CNG implementation is only applicable on Windows.");
						}

						algorithm = null;
						// Matching ignores case; for example, "AES-GCM" selects CngAesGcm.
						string name = algorithmName.ToLower();
						if (name.Equals("aes"))
						{
								algorithm = new CngAesCbc();
						}
						else if (name.Equals("aes-gcm"))
						{
								algorithm = new CngAesGcm();
						}
						else if (name.Equals("3des") || name.Equals("tripledes"))
						{
								algorithm = new NativeSymmetricAlgorithm();
						}
						else
						{
								throw new CryptographicException(
										"Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
						}

						long initialTweak = 0;
						int dataUnitLength = 0;
						bool useCngXts = false;
						// Options look like "BlockSize=128,FeedbackSize=8". An entry that does not
						// split into exactly two parts on '=', or that has an unknown name, is
						// skipped.
						if (options.Length > 0)
						{
								//parameters are expected in "name=value" format
								string[] pairs = StringHelper.Split(options, ",");
								foreach (string pair in pairs)
								{
										string[] parts = StringHelper.Split(pair, "=");
										if (parts.Length == 2)
										{
												PlatformKeyContainer optionName = new PlatformKeyContainer();
												PlatformKeyContainer optionValue = new PlatformKeyContainer();
												optionName.Set(parts[0]);
												optionValue.Set(parts[1]);

												if (optionName.EqualsIgnoreCase("AESXTSInitialTweak"))
												{
														initialTweak = optionValue.ToInt64();
												}
												else if (optionName.EqualsIgnoreCase("AESXTSDataUnitLength"))
												{
														dataUnitLength = optionValue.ToInt32();
												}
												else if (optionName.EqualsIgnoreCase("UseCNGXTS") || optionName.EqualsIgnoreCase("AESXTSWinImpl"))
												{
														useCngXts = optionValue.ToInt32() != 0;
												}
												else if (optionName.EqualsIgnoreCase("BlockSize"))
												{
														// Size options are applied before the key and IV are
														// set and before the transform is created.
														algorithm.BlockSize = optionValue.ToInt32();
												}
												else if (optionName.EqualsIgnoreCase("FeedbackSize"))
												{
														algorithm.FeedbackSize = optionValue.ToInt32();
												}
										}
								}
						}

						//set key and IV values
						((ICipherCore)algorithm).SetKey(key);
						// An empty IV leaves the algorithm's current IV in place.
						if (iv.Length != 0)
						{
								((ICipherCore)algorithm).SetIV(iv);
						}

						// Zero is not a named mode or padding value, so it keeps the algorithm's
						// default; for CngAesCbc that is CBC with no padding.
						if (mode > 0)
						{
								algorithm.Mode = mode;
						}

						if (padding > 0)
						{
								algorithm.Padding = padding;
						}

						decrypting = decrypt;
						if (decrypt)
						{
								// The transform is created only after the key, IV, mode and
								// padding have been set above.
								transform = algorithm.CreateDecryptor();
						}
						else
						{
								transform = algorithm.CreateEncryptor();
						}

						//set XTS mode parameters
						if (transform is CngBlockTransform && mode == XtsMode)
						{
								((CngBlockTransform)transform).SetCngXtsMode(useCngXts);
								// A zero tweak or data-unit length is treated as unset and is not
								// forwarded.
								if (initialTweak > 0)
								{
										((CngBlockTransform)transform).SetInitialTweak(initialTweak);
								}
								if (dataUnitLength > 0)
								{
										((CngBlockTransform)transform).SetDataUnitLength(dataUnitLength);
								}
						}
				}

				/// <summary>
				/// Adds padding to the output buffer.
				/// </summary>
				/// <param name="buffer"></param>
				/// <param name="offset"></param>
				/// <param name="count"></param>
				/// <param name="padding"></param>
				public static void AddPadding(byte[] buffer, int offset, int count, PaddingMode padding)
				{
						// Writes count pad bytes starting at offset. For example, with count 3,
						// PKCS7 writes 03 03 03 and ANSIX923 writes 00 00 03. A count of 0 writes
						// nothing.
						if (count > 0)
						{
								switch (padding)
								{
									case PaddingMode.ANSIX923:
													for (int i = 0; i < count - 1; i++)
													{
															buffer[offset + i] = 0;
													}
													buffer[offset + count - 1] = (byte)(count & 0xff);
										break;
									case PaddingMode.ISO10126:
													//random bytes followed by a single byte containing the
													//number of padding bytes
					RandomBytes.Fill(buffer, offset, count - 1);
												buffer[offset + count - 1] = (byte)(count & 0xff);
										break;
									case PaddingMode.None:
										break;
									case PaddingMode.PKCS7:
													for (int i = 0; i < count; i++)
													{
															buffer[offset + i] = (byte)(count & 0xff);
													}
										break;
									case PaddingMode.Zeros:
													for (int i = 0; i < count; i++)
													{
															buffer[offset + i] = 0;
													}
										break;
									default:
										break;
								}
						}
				}

				/// <summary>
				/// Removes padding from the output buffer.
				/// </summary>
				/// <param name="buffer"></param>
				/// <param name="offset"></param>
				/// <param name="count"></param>
				/// <param name="padding"></param>
				/// <returns></returns>
				public static byte[] RemovePadding(byte[] buffer, int offset, int count, PaddingMode padding)
				{
						// For length-tagged schemes the last byte gives the pad length. For
						// example, 16 bytes ending in 04 under PKCS7 return the first 12 bytes.
						int padLength = 0;
						if (count > 0)
						{
								switch (padding)
								{
									case PaddingMode.ANSIX923:
											padLength = buffer[offset + count - 1];
										break;
									case PaddingMode.ISO10126:
											padLength = buffer[offset + count - 1];
										break;
									case PaddingMode.None:
										break;
									case PaddingMode.PKCS7:
											padLength = buffer[offset + count - 1];
										break;
									case PaddingMode.Zeros:
										// Counts trailing zero bytes up to count, so an all-zero
										// range returns an empty array.
										while ((count > padLength) && buffer[offset + count - padLength - 1] == 0)
										{
												padLength++;
										}

										break;
								}

								// A last byte larger than the range means the range is not padded
								// this way; for example, a value of 200 in a 16-byte range.
								if (padLength > count)
								{
										throw new SshException(1002,
												"Invalid padding. This may be an indication that the key is incorrect.");
								}
						}

						// With count 0 or PaddingMode.None, padLength stays 0, so the result is a
						// plain copy of the range.
						byte[] result = new byte[count - padLength];
						Array.Copy(buffer, offset, result, 0, result.Length);
						return result;
				}
		}
}
