/*
 * Performs 3DES encryption and decryption over algorithm and key handles reached through
 * ChecksumTypes. Initialize must run first. It stores mode and padding, widens a 16-byte key,
 * opens the provider, sets the chaining mode and CFB feedback size, and imports the key as a blob.
 * EncryptBlocks and DecryptBlocks then pass whole blocks through the stored key handle and IV.
 * They add or strip padding only on the isFinal call. Failures surface as SshException with
 * numeric codes.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FileTransfer
{
	internal partial class TripleDesCipher
	{
		#region "Variables"

		/// <summary>
		/// Padding blocks are always built at this size, even when CFB lowers _blockSize.
		/// </summary>
		public const int DefaultBlockSize = 8;

		private nint _algorithmHandle = IntPtr.Zero;
		private nint _keyHandle = IntPtr.Zero;

		/// <summary>
		/// Bytes per cipher unit: 8 except in CFB, where it is feedbackSize / 8.
		/// </summary>
		private int _blockSize = 8;
		private CipherMode _cipherMode;
		private PaddingMode _paddingMode;
		private byte[] _iv;
		/// <summary>
		/// Zero in ECB, where _iv is null for every encrypt and decrypt call.
		/// </summary>
		private int _ivLength;
		/// <summary>
		/// Unmanaged buffer, sized by the provider's object length property, handed to the key
		/// import.
		/// </summary>
		private nint _keyObject = IntPtr.Zero;

		#endregion

		#region "Destructors"

		~TripleDesCipher()
		{
			Dispose(false);
		}

		#endregion

		#region "Internal Methods"

		public void Initialize(byte[] key, byte[] iv, bool forEncryption, CipherMode mode, PaddingMode padding, int feedbackSize)
		{
			int status = 0;

			_paddingMode = padding;
			_cipherMode = mode;

			// A 16-byte key becomes 24 bytes as K1|K2|K1: bytes 0–15 are copied, then bytes 0–7
			// again into positions 16–23.
			if (key.Length == 16)
			{
				byte[] expandedKey = new byte[24];
				Array.Copy(key, 0, expandedKey, 0, 16);
				Array.Copy(key, 0, expandedKey, 16, 8);
				key = expandedKey;
			}

			if (mode == CipherMode.ECB)
			{
				_iv = null;
				_ivLength = 0;
			}
			else
			{
				_iv = new byte[8];
				_ivLength = 8;
				// Copies iv.Length bytes, so the IV may be at most 8 bytes; a shorter one leaves
				// trailing zeros.
				CollectionHelper.BlockCopy(iv, 0, _iv, 0, iv.Length);
			}

			status = ChecksumTypes._JfE(out _algorithmHandle, "3DES", (char[])null, 0);

			if (status != 0)
			{
				throw new SshException(1003, "Cannot open 3DES algorithm provider.");
			}

			byte[] chainingMode;

			if (mode == CipherMode.CBC)
			{
				chainingMode = Encoding.Unicode.GetBytes(ChecksumTypes.ChainModeCbc);
			}
			else if (mode == CipherMode.ECB)
			{
				chainingMode = Encoding.Unicode.GetBytes(ChecksumTypes.ChainModeEcb);
			}
			else if (mode == CipherMode.CFB)
			{
				chainingMode = Encoding.Unicode.GetBytes(ChecksumTypes.ChainModeCfb);
			}
			else if (mode == (CipherMode)6)
			{
				chainingMode = Encoding.Unicode.GetBytes(ChecksumTypes.ChainModeEcb);
			}
			else
			{
				throw new SshException(1001, "Invalid cipher mode.");
			}

			ChecksumTypes.SetProperty(_algorithmHandle, ChecksumTypes.ChainingModeProperty, chainingMode);

			if (mode == CipherMode.CFB)
			{
				// Feedback size is in bits, e.g. 8 gives a 1-byte block and 64 gives 8 bytes.
				_blockSize = feedbackSize / 8;
				byte[] blockLengthBytes = BitConverter.GetBytes(_blockSize);

				status = ChecksumTypes.SetPropertyValue(_algorithmHandle, ChecksumTypes.MessageBlockLengthProperty, blockLengthBytes, 0);
				// For this status only an 8-byte feedback size raises an error; other sizes
				// continue.
				if (status == -1073741637)
				{
					if (_blockSize == DefaultBlockSize)
					{
						throw new SshException(1001, "CFB 128 cipher mode is not supported.");
					}
				}
				else if (status != 0)
				{
					throw new SshException(1001, "Failed to set cipher mode. Error code: " + status.ToString());
				}
			}
			else
			{
				_blockSize = DefaultBlockSize;
			}
			ReleaseKey();

			int keyObjectLength = BitConverter.ToInt32(ChecksumTypes.GetProperty(_algorithmHandle, ChecksumTypes.ObjectLengthProperty), 0);
			_keyObject = Marshal.AllocHGlobal(keyObjectLength);

			// Blob layout: header, a 4-byte field whose first byte is 1, the key length as 4
			// bytes, then the key; a 24-byte key needs header length + 32 bytes.
			byte[] keyBlob = new byte[ChecksumTypes.KeyDataBlobHeader.Length + 4 + 4 + key.Length];

			int offset = 0;
			CollectionHelper.BlockCopy(ChecksumTypes.KeyDataBlobHeader, 0, keyBlob, offset, ChecksumTypes.KeyDataBlobHeader.Length);
			offset += ChecksumTypes.KeyDataBlobHeader.Length;
			keyBlob[offset] = 1;
			offset += 4;
			CollectionHelper.BlockCopy(BitConverter.GetBytes((int)key.Length), 0, keyBlob, offset, 4);
			offset += 4;
			CollectionHelper.BlockCopy(key, 0, keyBlob, offset, key.Length);

			status = (int)ChecksumTypes.ImportKey(_algorithmHandle, IntPtr.Zero, ChecksumTypes.KeyDataBlobType, out _keyHandle, _keyObject, keyObjectLength, keyBlob, keyBlob.Length, 0);
			if (status != 0)
			{
				throw new SshException(1004, "Cannot import key. Error code: " + status.ToString());
			}
		}

		public CipherMode GetCipherMode()
		{
			return _cipherMode;
		}

		public PaddingMode GetPaddingMode()
		{
			return _paddingMode;
		}

		public int GetBlockSize()
		{
			return _blockSize;
		}

		public int EncryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool isFinal)
		{
			int status = 0;
			int remainder;

			// Unpadded CFB with 1-byte blocks acts as a stream, so any length is accepted.
			if ((_paddingMode == PaddingMode.None) && (_blockSize == 1))
			{
				remainder = 0;
			}
			else
			{
				// E.g. inputCount 20 gives remainder 4: 16 bytes go through the loop and 4 are
				// padded into one final block.
				remainder = inputCount % 8;
			}

			if (isFinal)
			{
				if ((remainder > 0) && (_paddingMode == PaddingMode.None))
				{
					throw new SshException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
				}

				// The output must hold the input rounded up to a whole block, e.g. 20 + 8 - 4 = 24
				// bytes.
				if ((_paddingMode != PaddingMode.None) && ((output.Length - outputOffset) < (inputCount + _blockSize - remainder)))
				{
					throw new SshException(1005, "The output buffer is too small.");
				}
			}
			else if (remainder > 0)
			{
				// Non-final calls must stay block-aligned because only the final call pads.
				throw new SshException(1005, "Length must be a multiple of InputBlockSize.");
			}

			int totalWritten = 0;
			int written = 0;

			int chunkLength = (inputCount - remainder);
			byte[] inputChunk = input;
			byte[] outputChunk = output;

			while (chunkLength > totalWritten)
			{
				chunkLength = inputCount - remainder - totalWritten;

				// The encrypt call takes no offsets, so a nonzero offset forces a copy into a
				// temporary array.
				if (inputOffset > 0)
				{
					inputChunk = new byte[chunkLength];
					Array.Copy(input, inputOffset, inputChunk, 0, inputChunk.Length);
				}

				if (outputOffset > 0)
				{
					outputChunk = new byte[chunkLength];
				}

				status = ChecksumTypes.BCryptEncrypt(_keyHandle, inputChunk, chunkLength, IntPtr.Zero, _iv, _ivLength, outputChunk, outputChunk.Length, out written, 0);
				if (status != 0)
				{
					throw new SshException(1005, "Encrypt Error: " + status.ToString());
				}

				if (outputOffset > 0)
				{
					Array.Copy(outputChunk, 0, output, outputOffset, written);
				}

				totalWritten += written;
				// Advancing both offsets lets the padded final block read after the bulk input and
				// write after the bulk output.
				inputOffset += written;
				outputOffset += written;
			}

			if ((isFinal) && (_paddingMode != PaddingMode.None))
			{
				// The final block holds the remainder bytes followed by 8 - remainder padding
				// bytes and is encrypted in place.
				inputChunk = new byte[DefaultBlockSize];
				Array.Copy(input, inputOffset, inputChunk, 0, remainder);
				PaddingHelper.PadBlock(inputChunk, remainder, DefaultBlockSize - remainder, _paddingMode);

				status = ChecksumTypes.BCryptEncrypt(_keyHandle, inputChunk, inputChunk.Length, IntPtr.Zero, _iv, _ivLength, inputChunk, inputChunk.Length, out written, 0);
				if (status != 0)
				{
					throw new SshException(1005, "Encrypt Error: " + status.ToString());
				}

				Array.Copy(inputChunk, 0, output, outputOffset, written);
				totalWritten += written;
			}

			return totalWritten;
		}

		public int DecryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool isFinal)
		{
			// Empty input returns 0 before any size check, even on a final call.
			if (inputCount == 0)
			{
				return 0;
			}

			int status = 0;

			if (isFinal && ((output.Length - outputOffset) < _blockSize))
			{
				throw new SshException(1005, "The output buffer is too small.");
			}

			// Ciphertext must be whole _blockSize units; with 1-byte CFB units any length passes.
			if ((inputCount % _blockSize) > 0)
			{
				throw new SshException(1005, "Length must be a multiple of InputBlockSize.");
			}

			var totalWritten = 0;
			int written = 0;
			int chunkLength = inputCount;
			byte[] inputChunk = input;
			byte[] outputChunk = output;

			while (chunkLength > totalWritten)
			{
				chunkLength = inputCount - totalWritten;

				if (inputOffset > 0)
				{
					inputChunk = new byte[chunkLength];
					Array.Copy(input, inputOffset, inputChunk, 0, inputChunk.Length);
				}

				if (outputOffset > 0)
				{
					outputChunk = new byte[chunkLength];
				}

				status = ChecksumTypes.BCryptDecrypt(_keyHandle, inputChunk, chunkLength, IntPtr.Zero, _iv, _ivLength, outputChunk, outputChunk.Length, out written, 0);
				if (status != 0)
				{
					throw new SshException(1005, "Decrypt Error: " + status.ToString());
				}

				if (outputOffset > 0)
				{
					// Each result lands at outputOffset plus the bytes already produced.
					Array.Copy(outputChunk, 0, output, outputOffset + totalWritten, written);
				}

				totalWritten += written;
				inputOffset += written;
			}

			if ((isFinal) && (_paddingMode != PaddingMode.None))
			{
				// Unpadding scans all decrypted bytes from outputOffset; the shorter plaintext is
				// copied back there, and its length becomes the result.
				outputChunk = PaddingHelper.UnpadBlock(output, outputOffset, totalWritten, _paddingMode);
				Array.Copy(outputChunk, 0, output, outputOffset, outputChunk.Length);
				totalWritten = outputChunk.Length;
			}

			return totalWritten;
		}

		/// <summary>
		/// Runs Dispose(true) and suppresses the finalizer, which would otherwise run
		/// Dispose(false).
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
