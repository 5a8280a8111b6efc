/*
 * Base for AES ciphers driven through CNG. The constructor opens the provider handle and sets the
 * AES size limits. SetKey imports the key bytes into a native key handle. CreateEncryptorWithAad
 * and CreateDecryptorWithTag store the IV, AAD and tag on the cipher before building a transform.
 * CngEncryptor and CngDecryptor wrap the nested CngAuthenticatedTransform, which builds a native
 * mode-info struct from those values and runs encrypt or decrypt calls against the owner's key
 * handle. The continue flag stays set while chunks pass through, and it is cleared for the final
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FileTransfer
{
		/// <summary>
		/// Base class implementation of a symmetric algorithm.
		/// </summary>
		internal abstract partial class CngKeyedCipher : AeadCipherBase
		{
				/// <summary>
				/// Flag bits for the mode-info struct; FlagContinue marks a call whose state chains
				/// into the next call.
				/// </summary>
				internal static int FlagNone = 0;
				internal static int FlagContinue = 1;
				internal static int FlagComplete = 2;

				private bool disposed;
				/// <summary>
				/// Opened in the constructor. Subclasses such as CngAesGcm set properties on it,
				/// and ImportKeyBlob imports keys through it.
				/// </summary>
				protected IntPtr providerHandle = IntPtr.Zero;
				/// <summary>
				/// Set by ImportKeyBlob and used by every Crypt call in the nested transform.
				/// </summary>
				private IntPtr keyHandle = IntPtr.Zero;
				/// <summary>
				/// Unmanaged buffer of the provider-reported object length; it backs keyHandle and
				/// is allocated again on each import.
				/// </summary>
				private IntPtr keyObject = IntPtr.Zero;
				public static String ProviderName = "Microsoft Primitive Provider";
				/// <summary>
				/// Starts as GCM. IsAuthenticatedMode and the GCM tag-length check in
				/// TransformFinalBlock compare against it.
				/// </summary>
				private string chainingMode = ChecksumTypes.ChainingModeGcm;

				public
						CngKeyedCipher()
				{
						//default values
						LegalBlockSizesValue = new KeySizes[]
							{
									new KeySizes(128, 128, 0)
							};

						LegalKeySizesValue = new KeySizes[]
							{
									new KeySizes(128, 256, 64)
							};

						LegalTagSizesValue = new KeySizes[]
							{
									new KeySizes(96, 128, 8)
							};

						BlockSizeValue = 128;
						KeySizeValue = 128;
						FeedbackSizeValue = 128;

						// A CryptographicException from SetTagLength is ignored, so construction
						// still reaches the provider open below.
						try
						{
								SetTagLength(128); //128 bit default tag length
						}
						catch (CryptographicException)
						{
						}

						// A nonzero status is treated as failure, and the constructor throws
						// instead of returning an instance without a provider.
						if (ChecksumTypes.OpenAlgorithmProvider(out providerHandle, "AES", ProviderName, 0) != 0)
						{
								throw new SshException(1003, "Cannot open AES algorithm provider.");
						}
				}

				//calculate properties
				public bool IsAuthenticatedMode
				{
						// True for every chaining mode except ECB, so GCM counts as authenticated.
						// It decides whether the continue flag is set and whether TransformBlock
						// does any work.
						get { return (chainingMode != ChecksumTypes.ChainingModeEcb); }
				}

				/// <summary>
				/// A null argument keeps the value already stored on the cipher. A non-null key
				/// also re-imports the native key through SetKey.
				/// </summary>
				public override IEncryptionTransform CreateEncryptorWithAad(byte[] key, byte[] iv, byte[] aad)
				{
						if (key != null)
						{
								SetKey(key);
						}

						if (iv != null)
						{
								SetIV(iv);
						}

						if (aad != null)
						{
								SetAad(aad);
						}

						// The transform reads the IV, AAD and tag length from this cipher when it
						// is constructed, so the setters above must run first.
						return new CngEncryptor(this);
				}

				/// <summary>
				/// Same as the encryptor path, plus the expected tag, which reaches the native
				/// decrypt through the mode-info struct.
				/// </summary>
				public override IEncryptionTransform CreateDecryptorWithTag(byte[] key, byte[] iv, byte[] aad, byte[] tag)
				{
						if (key != null)
						{
								SetKey(key);
						}

						if (iv != null)
						{
								SetIV(iv);
						}

						if (aad != null)
						{
								SetAad(aad);
						}

						if (tag != null)
						{
								SetTag(tag);
						}

						return new CngDecryptor(this);
				}

				/// <summary>
				/// Generates a random key of the bit length specified by KeySize.
				/// </summary>
				public override void GenerateKey()
				{
						SetKey(RandomBytes.Generate(KeySizeValue / 8));
				}

				/// <summary>
				/// Sets the symmetric key.
				/// </summary>
				/// <param name="key"></param>
				public override void SetKey(byte[] key)
				{
						// The base stores the bytes first, because ImportKeyBlob reads Key back to
						// build the blob.
						base.SetKey(key);
						ImportKeyBlob();
				}

				/// <summary>
				/// Releases all resources before the instance is reclaimed by <see cref="GC"/>.
				/// </summary>
				~CngKeyedCipher()
				{
						Dispose(false);
				}

				private void ImportKeyBlob()
				{
						// The provider reports how many bytes the native key object needs; the
						// value is read as a 32-bit int.
						byte[] lengthBytes = ChecksumTypes.GetProperty(providerHandle, ChecksumTypes.ObjectLengthProperty);
						int objectLength = BitConverter.ToInt32(lengthBytes, 0);
						ReleaseKey();
						keyObject = Marshal.AllocHGlobal(objectLength);
						int versionSize = 4;
						int lengthSize = 4;
						int offset = 0;
						// Blob layout: magic, a 4-byte version field, a 4-byte key length, then
						// the key. For a 16-byte key that is the magic length plus 24 bytes.
						byte[] blob = new byte[ChecksumTypes.KeyDataBlobMagic.Length + versionSize + lengthSize + Key.Length];
						CollectionHelper.CopyBytes(ChecksumTypes.KeyDataBlobMagic, 0, blob, offset, ChecksumTypes.KeyDataBlobMagic.Length);
						offset += ChecksumTypes.KeyDataBlobMagic.Length;
						// Version 1 goes in the first byte of the version field; the other three
						// bytes stay zero from array creation.
						blob[offset] = 1;
						offset += versionSize;
						CollectionHelper.CopyBytes(BitConverter.GetBytes(Key.Length), 0, blob, offset, lengthSize);
						offset += lengthSize;
						CollectionHelper.CopyBytes(Key, 0, blob, offset, Key.Length);
						// The import fills keyObject and returns the new handle in keyHandle; a
						// nonzero status is thrown with its code.
						uint status = ChecksumTypes.ImportKey(providerHandle, IntPtr.Zero, ChecksumTypes.KeyDataBlob, out keyHandle, keyObject,
							objectLength, blob, blob.Length,
							0);
						if (status != 0)
						{
								throw
									new SshException(1004,
											String.Format("Cannot import key, status code:{0}", status));
						}
				}

				/// <summary>
				/// State for one authenticated run. modeState carries the IV, AAD, tag and chaining
				/// flags across calls, and macContext is a buffer sized to the provider's largest
				/// tag.
				/// </summary>
				private class CngAuthenticatedTransform : IEncryptionTransform, ICryptoTransform, IDisposable
				{
						private CngKeyedCipher owner;
						private ChecksumTypes.AuthenticatedCipherModeInfo modeState;
						private byte[] macContext;
						private bool encrypting;
						private bool finalized;

						//constructors
						public CngAuthenticatedTransform(CngKeyedCipher cipher, bool encrypt)
						{
								owner = cipher;
								encrypting = encrypt;
								if (encrypt)
								{
										// Encryption passes an empty tag, which Initialize
										// replaces with a zeroed buffer of tagLength/8 bytes.
										Initialize(cipher.IV, cipher.GetAad(), LicenseChecker.EmptyBytes, cipher.GetTagLength());
								}
								else
								{
										Initialize(cipher.IV, cipher.GetAad(), cipher.GetTag(), cipher.GetTagLength());
								}
						}

						private void Initialize(byte[] iv, byte[] aad, byte[] tag, int tagLength)
						{
								try
								{
										// The tag-length property is read as 32-bit fields; bytes
										// 4 to 7 give the maximum tag length, which sizes
										// macContext.
										byte[] tagLengths = ChecksumTypes.GetProperty(owner.providerHandle, ChecksumTypes.AuthTagLengthProperty);
										int maxTagLength = BitConverter.ToInt32(new byte[] { tagLengths[4], tagLengths[5], tagLengths[6], tagLengths[7]
										}, 0);

										macContext = new byte[maxTagLength];
										// A null or empty tag becomes zeros; for example, a
										// 128-bit tag length gives a 16-byte buffer.
										if (tag == null || tag.Length == 0)
										{
												//default to an empty tag of the tag size
												tag = new byte[tagLength / 8];
										}

										//dispose of previous state
										modeState.Dispose();
										// Builds fresh mode-info from the current IV, AAD and tag.
										modeState = new ChecksumTypes.AuthenticatedCipherModeInfo(iv, aad, tag, maxTagLength);

										if (owner.IsAuthenticatedMode)
										{
												// The continue flag makes each Crypt call chain into
												// the next until TransformFinalBlock clears it.
												modeState.Flags |= FlagContinue;
										}
								}
								catch
								{
										//handle dispose
										Dispose();
										// Native mode state is released before rethrowing, so a
										// half-built transform does not keep it.
										throw;
								}
						}

						//reads the authentication tag after encryption.
						public byte[] GetOutputBlock()
						{
								// Copies TagSize bytes out of unmanaged memory into a new array on
								// each call.
								byte[] tag = new byte[modeState.TagSize];
								Marshal.Copy(modeState.TagPointer, tag, 0, modeState.TagSize);
								return tag;
						}

						//writes the authentication tag to the decryptor info struct.
						public void SetInputBlock(byte[] tag)
						{
								modeState.SetTag(tag);
						}

						public bool CanReuseTransform
						{
								//BCrypt* doesn't support transform reuse, must create a new instance.
								get { return false; }
						}

						public bool CanTransformMultipleBlocks
						{
								get { return true; }
						}

						public int InputBlockSize
						{
								// BlockSize is in bits here (128), unlike the byte sizes reported
								// by CngBlockTransform.
								get { return owner.BlockSize; }
						}

						public int OutputBlockSize
						{
								get { return owner.BlockSize; }
						}

						public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
							byte[] outputBuffer, int outputOffset)
						{

								// In ECB mode nothing is processed and 0 is returned, so all
								// output comes from the final call.
								if (owner.IsAuthenticatedMode)
								{
										//Update just performs one crypt operation (not 'Final'), so returned buffer is
										//still part of the ciphertext.
										byte[] result = Crypt(inputBuffer, inputOffset, inputCount);

										Array.Copy(result, 0, outputBuffer, outputOffset, result.Length);
										return result.Length;
								}

								return 0;
						}

						public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset,
							int inputCount)
						{
								if (finalized)
								{
										//second call to this function not allowed
										return LicenseChecker.EmptyBytes;
								}

								// Set before the work, so even a throw below blocks a second final
								// call until Reinitialize clears it.
								finalized = true;
								if (!encrypting && owner.chainingMode == ChecksumTypes.ChainingModeGcm)
								{
										//verify authentication tag length matches
										string message = "Failed to decrypt: invalid cipher/tag.";
										// Compares the configured tag length in bytes with the tag
										// size held in modeState; for example, 128 bits must match
										// 16 bytes.
										if (owner.GetTagLength() / 8 != GetOutputBlock().Length)
										{
												throw new SshException(2001, message);
										}
								}

								modeState.Flags &= ~FlagContinue; //release flags if previously set
								return Crypt(inputBuffer, inputOffset, inputCount);
						}

						/// <summary>
						/// Native calls take a whole array, so a slice is copied out first. For
						/// example, offset 4 and count 10 of a 32-byte buffer gives a 10-byte copy.
						/// </summary>
						private byte[] Crypt(byte[] input, int offset, int count)
						{
								byte[] data = null;
								try
								{
										//copy buffer if not already at 0
										if (offset > 0 || count != input.Length)
										{
												data = new byte[count];
												Array.Copy(input, offset, data, 0, data.Length);
										}
										else
										{
												data = input;
										}

										if (encrypting)
										{
												return
														ChecksumTypes.Encrypt(owner.keyHandle, data, macContext, /*ref*/ref modeState);
										}

										return ChecksumTypes.Decrypt(owner.keyHandle, data, macContext, /*ref*/ref modeState);
								}
								finally
								{
										//zero out copied buffer
										if (data != input)
										{
												Array.Clear(data, 0, data.Length);
										}
								}
						}

						/// <summary>
						/// Releases all resources before the instance is reclaimed by <see cref="GC"/>.
						/// </summary>
						~CngAuthenticatedTransform()
						{
								Release( /*disposing:*/false);
						}

						public void Dispose()
						{
								Release( /*disposing:*/true);
								GC.SuppressFinalize(this);
						}

						private void Release(bool disposing)
						{
								// disposing is not consulted; Dispose and the finalizer release
								// modeState the same way.
								modeState.Dispose();
						}

						//Reset the state using the initial parameters specified.
						public void Reinitialize(byte[] iv, byte[] aad, byte[] tag, int tagLength)
						{
								// Clearing finalized allows another final call. The owner's tag
								// length is updated after Initialize, so a default tag is sized
								// from the argument.
								finalized = false;
								Initialize(iv, aad, tag, tagLength);
								owner.SetTagLength(tagLength);
						}
				}

				/// <summary>
				/// Passes the owner's IV and 16-byte block sizes (128/8) to the base; the cipher
				/// work goes to the nested authenticated transform.
				/// </summary>
				internal class CngEncryptor : CipherEncryptorBase, IEncryptionTransform, ICryptoTransform, IDisposable
				{
						private CngKeyedCipher.CngAuthenticatedTransform authenticatedTransform;

						public CngEncryptor(CngKeyedCipher cipher) : base(cipher.IV, cipher.BlockSize / 8, cipher.BlockSize / 8, CipherMode.CBC,
							PaddingMode.None, cipher.FeedbackSize)
						{
								authenticatedTransform = new CngKeyedCipher.CngAuthenticatedTransform(cipher, true);
								customFinal = true;
						}

						/// <summary>
						/// Starts a new chunk with a fresh IV and AAD and an empty tag, so the next
						/// final call produces a new tag.
						/// </summary>
						public override void ProcessChunk(byte[] iv, byte[] aad, int tagLength)
						{
								authenticatedTransform.Reinitialize(iv, aad, LicenseChecker.EmptyBytes, tagLength);
						}

						protected override void FinalizeBlock()
						{
								// Runs the buffered block through the authenticated transform in
								// place; input and output are the same array.
								authenticatedTransform.TransformBlock(blockBuffer, 0, blockBuffer.Length, blockBuffer, 0);
						}

						public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
						{
								return authenticatedTransform.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
						}

						public byte[] GetOutputBlock()
						{
								return authenticatedTransform.GetOutputBlock();
						}

						/// <summary>
						/// Encryption computes its own tag, so a supplied tag is ignored.
						/// </summary>
						public void SetInputBlock(byte[] tag)
						{
						}
				}

				/// <summary>
				/// The expected tag comes from the cipher at construction, or later from
				/// SetInputBlock or ProcessChunk.
				/// </summary>
				internal class CngDecryptor : CipherDecryptorBase, IEncryptionTransform, ICryptoTransform, IDisposable
				{
						private CngKeyedCipher.CngAuthenticatedTransform authenticatedTransform;

						public CngDecryptor(CngKeyedCipher cipher) : base(cipher.IV, cipher.BlockSize / 8, cipher.BlockSize / 8, CipherMode.CBC,
							PaddingMode.None, cipher.FeedbackSize)
						{
								authenticatedTransform = new CngKeyedCipher.CngAuthenticatedTransform(cipher, false);
								customFinal = true;
						}

						public override void ProcessChunk(byte[] iv, byte[] aad, byte[] tag, int tagLength)
						{
								authenticatedTransform.Reinitialize(iv, aad, tag, tagLength);
						}

						protected override void FinalizeBlock()
						{
								authenticatedTransform.TransformBlock(blockBuffer, 0, blockBuffer.Length, blockBuffer, 0);
						}

						public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
						{
								return authenticatedTransform.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
						}

						public byte[] GetOutputBlock()
						{
								//cannot get tag in decryption mode
								throw new NotSupportedException("The authentication tag is not available when decrypting.");
						}

						public void SetInputBlock(byte[] tag)
						{
								authenticatedTransform.SetInputBlock(tag);
						}
				}
		}
}
