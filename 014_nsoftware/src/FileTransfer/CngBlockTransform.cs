/*
 * Adapts a NativeCipher to ICryptoTransform with a fixed 16-byte block. The constructor configures
 * the cipher once, for one direction. TransformBlock passes chunks through as non-final.
 * TransformFinalBlock makes the last-block call and sizes and trims the output array itself. The
 * XTS setters forward to the same cipher after construction; PaddingHelper calls them right after
 * it creates the transform, before any data flows.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer
{
		/// <summary>
		/// Primitive symmetric cipher implementation for performing basic
		/// encrypt/decrypt.
		/// </summary>
		internal class CngBlockTransform : ICryptoTransform, IDisposable
		{
				//AES blocksize is always 16, so just return this value
				public int InputBlockSize
				{
						// Sizes are reported in bytes, as ICryptoTransform expects.
						get { return 16; }
				}

				public int OutputBlockSize
				{
						get { return 16; }
				}

				public bool CanTransformMultipleBlocks
				{
						get { return true; }
				}

				public bool CanReuseTransform
				{
						get { return true; }
				}

				/// <summary>
				/// Fixed at construction; it selects EncryptBlocks or DecryptBlocks in both
				/// transform methods.
				/// </summary>
				private bool encrypting; //encryptor
				private NativeCipher cipher = new NativeCipher();

				public
						CngBlockTransform(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding,
							int feedbackSize)
				{
						encrypting = encrypt;
						cipher.Configure(key, iv, encrypt, mode, padding, feedbackSize);
				}

				/// <summary>
				/// Non-final chunk; the return value is the number of bytes the cipher wrote into
				/// outputBuffer at outputOffset.
				/// </summary>
				public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
					byte[] outputBuffer, int outputOffset)
				{
						if (encrypting)
						{
								return cipher.EncryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer,
										outputOffset, /*lastBlock:*/false);
						}

						return cipher.DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer,
								outputOffset, /*lastBlock:*/false);
				}

				/// <summary>
				/// The final call tells the cipher this is the last block; unpadded CFB with a
				/// partial tail takes a separate path first.
				/// </summary>
				public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
				{
						int written = 0;
						byte[] output, result;

						//CFB without padding: process whole blocks and truncate to the input length
						if (cipher.GetCipherMode() == CipherMode.CFB && cipher.GetPaddingMode() == PaddingMode.None)
						{
								int blockSize = cipher.GetBlockSize();
								// Only a partial tail takes this path. For example, inputCount 20
								// with a 16-byte block is zero-extended to 32 bytes and processed,
								// and the first 20 output bytes are returned. A whole-block count
								// falls through to the general path.
								if (inputCount % blockSize != 0)
								{
										byte[] padded = new byte[(inputCount / blockSize + 1) * blockSize];
										Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
										output = new byte[padded.Length];

										if (encrypting)
										{
												written = cipher.EncryptBlocks(padded, 0, padded.Length, output, 0,
															/*lastBlock:*/true);
										}
										else
										{
												written =
														cipher.DecryptBlocks(padded, 0, padded.Length, output, 0,
																/*lastBlock:*/true);
										}

										result = new byte[inputCount];
										Array.Copy(output, 0, result, 0, inputCount);
										return result;
								}
						}

						//padding may add up to 16 bytes
						if (encrypting)
						{
								output = new byte[inputCount + 16];
								written = cipher.EncryptBlocks(inputBuffer, inputOffset, inputCount, output, 0,
										/*lastBlock:*/true);
						}
						else
						{
								// Decrypted output is never sized beyond the input here, so
								// inputCount is enough; both directions are trimmed to written
								// below.
								output = new byte[inputCount];
								written = cipher.DecryptBlocks(inputBuffer, inputOffset, inputCount, output, 0,
										/*lastBlock:*/true);
						}

						// Copies only the bytes the cipher reports as written, dropping the unused
						// tail of the over-allocated buffer.
						result = new byte[written];
						Array.Copy(output, 0, result, 0, written);
						return result;
				}

				public void SetDataUnitLength(int length)
				{
						cipher.SetMessageBlockLength(length);
				}

				public void SetInitialTweak(long tweak)
				{
						cipher.SetStreamOffset(tweak);
				}

				/// <summary>
				/// Forwards the flag to the cipher's SetDirection; PaddingHelper calls this only
				/// when the requested mode is XTS.
				/// </summary>
				public void SetCngXtsMode(bool useCng)
				{
						cipher.SetDirection(useCng);
				}

				/// <summary>
				/// Releases the native cipher that was configured in the constructor.
				/// </summary>
				public void Dispose()
				{
						cipher.Dispose();
						GC.SuppressFinalize(this);
				}
		}
}
