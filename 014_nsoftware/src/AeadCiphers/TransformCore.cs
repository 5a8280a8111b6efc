/*
 * Performs Triple-DES encryption and decryption through the Windows CNG (BCrypt) API. Initialize
 * must run first: it records mode and padding, opens the "3DES" provider, sets the chaining mode
 * and, for CFB, the feedback length, then imports the key into native memory. EncryptBlocks and
 * DecryptBlocks then use keyHandle and ivBuffer, passing whole blocks to BCrypt, which updates the
 * IV buffer in place so chaining carries across calls. They apply and remove padding themselves on
 * the final call, and Dispose and the finalizer both lead to Dispose(bool).
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AeadCiphers {
internal partial class TransformCore {
	/// <summary>
	/// Block length in bytes; the methods below use the literal 8 for the same value.
	/// </summary>
	public const int BlockSize = 8;

	/// <summary>
	/// 6 is not a named CipherMode member; Initialize maps it to ECB chaining in BCrypt.
	/// </summary>
	private const CipherMode CounterMode = (CipherMode)6;

	#region Fields (8) 

	private CipherMode cipherMode;
	/// <summary>
	/// Feedback length in bytes: 8, except in CFB where it is feedbackBits / 8; DecryptBlocks also
	/// uses it as its length unit.
	/// </summary>
	private int feedbackSize = 8;
	private IntPtr algorithmHandle = IntPtr.Zero;
	private IntPtr keyHandle = IntPtr.Zero;
	private PaddingMode paddingMode;
	/// <summary>
	/// Native memory sized by the provider's object length, handed to BCryptImportKey as key
	/// storage.
	/// </summary>
	private IntPtr keyObject = IntPtr.Zero;
	private byte[] ivBuffer;

	private int ivLength;

	#endregion Fields 

	#region Methods (8) 


	// Finalizer (1) 

	~TransformCore()
	{
		this.Dispose(false);
	}


	// Public Methods (7) 

	public void Initialize(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackBits)
	{
		int status = 0;
		this.paddingMode = padding;
		this.cipherMode = mode;
		// A 16-byte key is widened to 24 bytes by appending its first 8 bytes, so K1 K2 becomes K1
		// K2 K1.
		if (key.Length == 16)
		{
			byte[] expandedKey = new byte[24];
			Array.Copy(key, 0, expandedKey, 0, 16);
			Array.Copy(key, 0, expandedKey, 16, 8);
			key = expandedKey;
		}
		// ECB passes no IV to BCrypt (null, length 0); every other mode passes the 8-byte
		// ivBuffer.
		if (mode == CipherMode.ECB)
		{
			this.ivBuffer = null;
			this.ivLength = 0;
		}
		else
		{
			this.ivBuffer = new byte[8];
			this.ivLength = 8;
			ThreadWaiter.CopyArray(iv, 0, this.ivBuffer, 0, iv.Length);
		}
		// A nonzero status from BCrypt means failure.
		if ((status = BCryptNative.BCryptOpenAlgorithmProvider(out this.algorithmHandle, "3DES", null, 0)) != 0)
		{
			throw new EngineException(1003, "Cannot open 3DES algorithm provider.");
		}
		byte[] chainingMode;
		if (mode == CipherMode.CBC)
		{
			chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeCbc);
		}
		else if (mode == CipherMode.ECB)
		{
			chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeEcb);
		}
		else if (mode == CipherMode.CFB)
		{
			chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeCfb);
		}
		else if (mode == CounterMode)
		{
			chainingMode = Encoding.Unicode.GetBytes(BCryptNative.ChainingModeEcb);
		}
		else
		{
			throw new EngineException(1001, "Invalid cipher mode.");
		}
		BCryptNative.SetProperty(this.algorithmHandle, BCryptNative.ChainingModeProperty, chainingMode);
		if (mode == CipherMode.CFB)
		{
			// Feedback bits are turned into bytes, e.g. 8 gives 1 and 64 gives 8.
			this.feedbackSize = feedbackBits / 8;
			byte[] blockLength = BitConverter.GetBytes(this.feedbackSize);
			// When BCrypt returns this specific status, setup goes on unless the feedback length
			// is 8 bytes; any other nonzero status fails.
			if ((status = BCryptNative.BCryptSetProperty(this.algorithmHandle, BCryptNative.MessageBlockLengthProperty, blockLength, 0)) == -1073741637)
			{
				if (this.feedbackSize == 8)
				{
					throw new EngineException(1001, "CFB 128 cipher mode is not supported.");
				}
			}
			else if (status != 0)
			{
				throw new EngineException(1001, "Failed to set cipher mode. Error code: " + status);
			}
		}
		else
		{
			this.feedbackSize = 8;
		}
		// ReleaseKey runs before keyObject is reassigned.
		this.ReleaseKey();
		// The provider reports how many bytes its key object needs, and that much native memory is
		// allocated.
		int objectLength = BitConverter.ToInt32(BCryptNative.GetProperty(this.algorithmHandle, BCryptNative.ObjectLengthProperty), 0);
		this.keyObject = Marshal.AllocHGlobal(objectLength);
		// Blob layout: magic header, a 4-byte field holding 1, a 4-byte key length, then the key
		// bytes; a 24-byte key gives the magic length plus 32 bytes.
		byte[] blob = new byte[(((BCryptNative.KeyDataBlobMagic.Length + 4) + 4) + key.Length)];
		int offset = 0;
		ThreadWaiter.CopyArray(BCryptNative.KeyDataBlobMagic, 0, blob, offset, BCryptNative.KeyDataBlobMagic.Length);
		offset += BCryptNative.KeyDataBlobMagic.Length;
		blob[offset] = 1;
		offset += 4;
		ThreadWaiter.CopyArray(BitConverter.GetBytes(key.Length), 0, blob, offset, 4);
		offset += 4;
		ThreadWaiter.CopyArray(key, 0, blob, offset, key.Length);
		if ((status = (int)BCryptNative.BCryptImportKey(this.algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlob, out this.keyHandle, this.keyObject, objectLength, blob, blob.Length, 0)) != 0)
		{
			throw new EngineException(1004, "Cannot import key. Error code: " + status);
		}
	}

	public CipherMode GetCipherMode()
	{
		return this.cipherMode;
	}

	public PaddingMode GetPaddingMode()
	{
		return this.paddingMode;
	}

	public int GetFeedbackSize()
	{
		return this.feedbackSize;
	}

	public int EncryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
	{
		int status = 0;
		int remainder;
		// With no padding and 1-byte CFB feedback any length is allowed, so no remainder is split
		// off; otherwise remainder is the bytes past the last full block, e.g. 21 gives 5.
		if ((this.paddingMode == PaddingMode.None) && (this.feedbackSize == 1))
		{
			remainder = 0;
		}
		else
		{
			remainder = inputCount % 8;
		}
		if (final)
		{
			// A partial block on the final call needs padding; on other calls only whole blocks
			// are accepted.
			if ((remainder > 0) && (this.paddingMode == PaddingMode.None))
			{
				throw new EngineException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
			}
			// Padded output needs room for the whole blocks plus one feedback-sized block, e.g. 21
			// input bytes need 21 + 8 - 5 = 24.
			if (((this.paddingMode != PaddingMode.None) && ((output.Length - outputOffset) < (inputCount + this.feedbackSize) - remainder)))
			{
				throw new EngineException(1005, "The output buffer is too small.");
			}
		}
		else if (remainder > 0)
		{
			throw new EngineException(1005, "Length must be a multiple of InputBlockSize.");
		}
		int total = 0;
		int written = 0;
		int chunk = inputCount - remainder;
		byte[] source = input;
		byte[] target = output;
		// Normally one pass: BCrypt handles all whole blocks at once and written equals chunk,
		// which ends the loop; with no whole blocks the loop is skipped.
		while (chunk > total)
		{
			chunk = (inputCount - remainder) - total;
			// BCryptEncrypt receives arrays without an offset, so input at a nonzero offset is
			// first copied into a zero-based array.
			if (inputOffset > 0)
			{
				source = new byte[chunk];
				Array.Copy(input, inputOffset, source, 0, source.Length);
			}
			// Likewise, output for a nonzero offset goes to a temporary array and is copied into
			// place afterwards.
			if (outputOffset > 0)
			{
				target = new byte[chunk];
			}
			if ((status = BCryptNative.BCryptEncrypt(this.keyHandle, source, chunk, IntPtr.Zero, this.ivBuffer, this.ivLength, target, target.Length, out written, 0)) != 0)
			{
				throw new EngineException(1005, "Encrypt Error: " + status);
			}
			if (outputOffset > 0)
			{
				Array.Copy(target, 0, output, outputOffset, written);
			}
			total += written;
			// After the loop inputOffset points at the leftover partial block used for padding.
			inputOffset += written;
			outputOffset += written;
		}
		if (final && (this.paddingMode != PaddingMode.None))
		{
			// The remainder bytes go into an 8-byte block, PaddingHelper fills the other 8 -
			// remainder bytes and the block is encrypted in place; with remainder 0 PadBlock is
			// asked to fill all 8 bytes.
			source = new byte[8];
			Array.Copy(input, inputOffset, source, 0, remainder);
			PaddingHelper.PadBlock(source, remainder, 8 - remainder, this.paddingMode);
			if ((status = BCryptNative.BCryptEncrypt(this.keyHandle, source, source.Length, IntPtr.Zero, this.ivBuffer, this.ivLength, source, source.Length, out written, 0)) != 0)
			{
				throw new EngineException(1005, "Encrypt Error: " + status);
			}
			Array.Copy(source, 0, output, outputOffset, written);
			total += written;
		}
		return total;
	}

	public int DecryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
	{
		// Empty input returns 0 at once, even on a final call, so no padding is removed.
		if (inputCount == 0)
		{
			return 0;
		}
		int status = 0;
		// A final call needs room for at least one feedback-sized block.
		if (final && ((output.Length - outputOffset) < this.feedbackSize))
		{
			throw new EngineException(1005, "The output buffer is too small.");
		}
		// Input must be a whole number of feedback units, e.g. 8-byte blocks, or single bytes in
		// 8-bit CFB.
		if ((inputCount % this.feedbackSize) > 0)
		{
			throw new EngineException(1005, "Length must be a multiple of InputBlockSize.");
		}
		int total = 0;
		int written = 0;
		int chunk = inputCount;
		byte[] source = input;
		byte[] target = output;
		while (chunk > total)
		{
			chunk = inputCount - total;
			if (inputOffset > 0)
			{
				source = new byte[chunk];
				Array.Copy(input, inputOffset, source, 0, source.Length);
			}
			if (outputOffset > 0)
			{
				target = new byte[chunk];
			}
			if ((status = BCryptNative.BCryptDecrypt(this.keyHandle, source, chunk, IntPtr.Zero, this.ivBuffer, this.ivLength, target, target.Length, out written, 0)) != 0)
			{
				throw new EngineException(1005, "Decrypt Error: " + status);
			}
			if (outputOffset > 0)
			{
				// Unlike EncryptBlocks, outputOffset is not advanced; the copy position adds total
				// instead.
				Array.Copy(target, 0, output, outputOffset + total, written);
			}
			total += written;
			inputOffset += written;
		}
		if (final && (this.paddingMode != PaddingMode.None))
		{
			// On the final call all decrypted bytes go to UnpadBlock, and the array it returns is
			// copied back to outputOffset with its length becoming the result.
			target = PaddingHelper.UnpadBlock(output, outputOffset, total, this.paddingMode);
			Array.Copy(target, 0, output, outputOffset, target.Length);
			total = target.Length;
		}
		return total;
	}

	public void Dispose()
	{
		this.Dispose(true);
		// After explicit disposal the finalizer's Dispose(false) is no longer run.
		GC.SuppressFinalize(this);
	}

	#endregion Methods 
}
}
