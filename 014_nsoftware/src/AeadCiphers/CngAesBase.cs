/*
 * Wraps a Windows CNG AES provider for authenticated encryption: the algorithm object opens the
 * provider, turns each key set through SetKey into a native key handle, and hands itself to
 * CngEncryptor or CngDecryptor. Both adapters delegate to a private CngCryptoTransform. When
 * constructed, it captures the IV, associated data, expected tag and tag size from the algorithm
 * and keeps them in an authenticated-mode info structure across calls. Intermediate blocks are
 * chained through the provider with ChainCallsFlag set, and the final block clears that flag so
 * the provider finishes the tag. The encryptor's tag is then read back from that structure.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace AeadCiphers
{
	internal abstract partial class CngAesBase : AeadAlgorithmBase 
	{
		/// <summary>
		/// Bit flags for the mode info structure. ChainCallsFlag is set while more data is expected
		/// and cleared for the last call.
		/// </summary>
		internal static int NoFlags = 0;
		internal static int ChainCallsFlag = 1;
		internal static int InProgressFlag = 2;

		private bool disposed;
		public static string ProviderName = "Microsoft Primitive Provider";
		protected IntPtr providerHandle = IntPtr.Zero;
		private IntPtr keyHandle = IntPtr.Zero;
		private IntPtr keyObject = IntPtr.Zero;
		private string chainingMode = BCryptNative.ChainingModeGcm;

		public CngAesBase() 
		{
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
			LegalTagSizesValue = new KeySizes[] { new KeySizes(96, 128, 8) };
			BlockSizeValue = 128;
			KeySizeValue = 128;
			FeedbackSizeValue = 128;

			// A CryptographicException from setting the default 128-bit tag size is ignored, so
			// construction still goes on to open the provider.
			try 
			{
				SetTagSize(128);
			} 
			catch (CryptographicException) 
			{
			}

			if (BCryptNative.OpenAlgorithmProvider(out providerHandle, "AES", ProviderName, 0) != 0) 
			{
				throw new EngineException(1003, "Cannot open AES algorithm provider.");
			}
		}

		public bool IsAuthenticatedMode 
		{
			get 
			{
				return (chainingMode != BCryptNative.ChainingModeEcb);
			}
		}

		public override IAuthenticatedTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedData) 
		{
			// Null arguments keep the values already set on the algorithm. The transform reads the
			// IV, associated data and tag from the algorithm in its constructor, so these setters
			// must run before it is created.
			if (key != null) 
			{
				SetKey(key);
			}
			if (iv != null) 
			{
				SetIV(iv);
			}
			if (associatedData != null) 
			{
				SetAssociatedData(associatedData);
			}
			return new CngAesBase.CngEncryptor(this);
		}

		public override IAuthenticatedTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedData, byte[] tag) 
		{
			if (key != null) 
			{
				SetKey(key);
			}
			if (iv != null) 
			{
				SetIV(iv);
			}
			if (associatedData != null) 
			{
				SetAssociatedData(associatedData);
			}
			if (tag != null) 
			{
				SetExpectedTag(tag);
			}

			return new CngAesBase.CngDecryptor(this);
		}

		public override void GenerateKey() 
		{
			SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
		}

		public override void SetKey(byte[] key) 
		{
			base.SetKey(key);
			// The key is re-imported on every key change so that the native handle used by
			// transforms follows Key.
			ImportKey();
		}

		~CngAesBase() 
		{
			Dispose(false);
		}

		private void ImportKey() 
		{
			// The provider reports how large an unmanaged key object it needs. ReleaseKey runs
			// before a new buffer of that size is allocated.
			int objectLength = BitConverter.ToInt32(BCryptNative.GetProperty(providerHandle, BCryptNative.ObjectLengthProperty), 0);
			ReleaseKey();
			keyObject = Marshal.AllocHGlobal(objectLength);

			int versionLength = 4;
			int keyLengthSize = 4;
			// The blob is the magic, then a 4-byte version holding 1 in its low byte, a 4-byte key
			// length, and the key bytes. A 32-byte key therefore yields magic length + 4 + 4 + 32
			// bytes.
			byte[] blob = new byte[BCryptNative.KeyDataBlobMagic.Length + versionLength + keyLengthSize + Key.Length];
			int position = 0;

			ThreadWaiter.CopyBytes(BCryptNative.KeyDataBlobMagic, 0, blob, position, BCryptNative.KeyDataBlobMagic.Length);
			position += BCryptNative.KeyDataBlobMagic.Length;
			blob[position] = 1;
			position += versionLength;
			ThreadWaiter.CopyBytes(BitConverter.GetBytes(Key.Length), 0, blob, position, keyLengthSize);
			position += keyLengthSize;
			ThreadWaiter.CopyBytes(Key, 0, blob, position, Key.Length);

			uint status = BCryptNative.ImportKey(providerHandle, IntPtr.Zero, BCryptNative.KeyDataBlob, out keyHandle, keyObject, objectLength, blob, blob.Length, 0u);
			if (status != 0u) 
			{
				throw new EngineException(1004, string.Format("Cannot import key, status code:{0}", status));
			}
		}

		private class CngCryptoTransform : IAuthenticatedTransform, ICryptoTransform, IDisposable 
		{
			private CngAesBase owner;
			private BCryptNative.AuthenticatedCipherModeInfo modeInfo;
			private byte[] macContext;
			private bool encrypting;
			private bool finished;

			public CngCryptoTransform(CngAesBase algorithm, bool encrypt) 
			{
				owner = algorithm;
				encrypting = encrypt;
				if (encrypt) 
				{
					InitModeInfo(algorithm.IV, algorithm.GetAssociatedData(), EmptyBytes.Empty, algorithm.GetTagSize());
				} 
				else 
				{
					InitModeInfo(algorithm.IV, algorithm.GetAssociatedData(), algorithm.GetExpectedTag(), algorithm.GetTagSize());
				}
			}

			private void InitModeInfo(byte[] nonce, byte[] associatedData, byte[] tag, int tagSize) 
			{
				try 
				{
					byte[] tagLengths = BCryptNative.GetProperty(owner.providerHandle, BCryptNative.AuthTagLengthProperty);

					// Bytes 4 to 7 of the tag-lengths property are its second 32-bit field, which
					// is used as the maximum tag length to size macContext.
					int maxTagLength = BitConverter.ToInt32(new byte[] { tagLengths[4], tagLengths[5], tagLengths[6], tagLengths[7] }, 0);
					macContext = new byte[maxTagLength];
					// An encryptor passes an empty tag, so a zeroed buffer of tagSize / 8 bytes
					// (16 for 128 bits) is supplied for the provider to write the tag into.
					if (tag == null || tag.Length == 0) 
					{
						tag = new byte[tagSize / 8];
					}

					// The old structure is disposed before the new one is built, so repeated Reset
					// calls release the previous one first.
					modeInfo.Dispose();
					modeInfo = new BCryptNative.AuthenticatedCipherModeInfo(nonce, associatedData, tag, maxTagLength);
					if (owner.IsAuthenticatedMode) 
					{
						modeInfo.Flags |= ChainCallsFlag;
					}
				} 
				catch 
				{
					Dispose();
					throw;
				}
			}

			public byte[] GetTag() 
			{
				byte[] tag = new byte[modeInfo.TagSize];
				Marshal.Copy(modeInfo.TagPointer, tag, 0, modeInfo.TagSize);
				return tag;
			}

			public void SetTag(byte[] tag) 
			{
				modeInfo.SetTag(tag);
			}

			public bool CanReuseTransform 
			{
				get 
				{
					return false;
				}
			}

			public bool CanTransformMultipleBlocks 
			{
				get 
				{
					return true;
				}
			}

			public int InputBlockSize 
			{
				get 
				{
					return owner.BlockSize;
				}
			}

			public int OutputBlockSize 
			{
				get 
				{
					return owner.BlockSize;
				}
			}

			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) 
			{
				if (owner.IsAuthenticatedMode) 
				{
					// In authenticated mode each intermediate block goes through the provider with
					// chaining on. Otherwise nothing is written and 0 is returned.
					byte[] output = TransformCore(inputBuffer, inputOffset, inputCount);
					Array.Copy(output, 0, outputBuffer, outputOffset, output.Length);
					return output.Length;
				}
				return 0;
			}

			public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) 
			{ 
				if (finished) 
				{
					return EmptyBytes.Empty;
				}
				finished = true;

				if (encrypting == false && owner.chainingMode == BCryptNative.ChainingModeGcm) 
				{
					string message = "Failed to decrypt: invalid cipher/tag.";
					// For GCM decryption the expected tag must be exactly tagSize / 8 bytes. For
					// example, a 12-byte tag with a 128-bit tag size throws error 2001 before the
					// provider runs.
					if (owner.GetTagSize() / 8 != GetTag().Length) 
					{
						throw new EngineException(2001, message);
					}
				}

				// Clearing ChainCallsFlag marks this as the last call, so the provider completes
				// the tag, or checks it when decrypting.
				modeInfo.Flags &= ~ChainCallsFlag;
				return TransformCore(inputBuffer, inputOffset, inputCount); 
			}

			private byte[] TransformCore(byte[] input, int offset, int count) 
			{
				byte[] data = null;
				try 
				{
					// A slice is copied only when the range is not the whole array. That copy is
					// cleared in finally, while a caller's array passed whole is left untouched.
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
						return BCryptNative.Encrypt(owner.keyHandle, data, macContext, ref modeInfo);
					}
					return BCryptNative.Decrypt(owner.keyHandle, data, macContext, ref modeInfo);
				} 
				finally 
				{
					if (data != input) 
					{
						Array.Clear(data, 0, data.Length);
					}
				}
			}

			#region IDisposable Members

			~CngCryptoTransform() 
			{
				DisposeCore(false);
			}

			public void Dispose() 
			{
				DisposeCore(true);
				GC.SuppressFinalize(this);
			}

			private void DisposeCore(bool disposing) 
			{
				modeInfo.Dispose();
			}

			public void Reset(byte[] nonce, byte[] associatedData, byte[] tag, int tagSize) 
			{
				// Re-arms TransformFinalBlock and rebuilds the mode info for a new nonce,
				// associated data and tag, then records the new tag size on the algorithm.
				finished = false;
				InitModeInfo(nonce, associatedData, tag, tagSize);
				owner.SetTagSize(tagSize);
			}

			#endregion
		}

		internal class CngEncryptor : BlockModeTransform, IAuthenticatedTransform, ICryptoTransform, IDisposable 
		{
			private CngAesBase.CngCryptoTransform innerTransform;

			/// <summary>
			/// The base transform gets the IV and block sizes of BlockSize / 8 bytes with CBC and
			/// no padding, while the cipher work itself goes to innerTransform.
			/// </summary>
			public CngEncryptor(CngAesBase algorithm) : base(algorithm.IV, algorithm.BlockSize / 8, algorithm.BlockSize / 8, CipherMode.CBC, PaddingMode.None, algorithm.FeedbackSize) 
			{
				innerTransform = new CngAesBase.CngCryptoTransform(algorithm, true);
				processesDirectly = true;
			}

			public override void ProcessAdditionalData(byte[] nonce, byte[] associatedData, int tagSize) 
			{
				innerTransform.Reset(nonce, associatedData, EmptyBytes.Empty, tagSize);
			}

			protected override void ComputeKeystream() 
			{
				// Runs chainBlock through the inner transform in place, writing the result back
				// into the same buffer.
				innerTransform.TransformBlock(chainBlock, 0, chainBlock.Length, chainBlock, 0);
			}

			public override byte[] TransformFinalBlock(byte[] input, int offset, int count) 
			{
				return innerTransform.TransformFinalBlock(input, offset, count);
			}

			public byte[] GetTag() 
			{
				return innerTransform.GetTag();
			}

			public void SetTag(byte[] tag) 
			{
			}
		}

		internal class CngDecryptor : CngDecryptorBase, IAuthenticatedTransform, ICryptoTransform, IDisposable 
		{
			private CngAesBase.CngCryptoTransform innerTransform;

			public CngDecryptor(CngAesBase algorithm) : base(algorithm.IV, algorithm.BlockSize / 8, algorithm.BlockSize / 8, CipherMode.CBC, PaddingMode.None, algorithm.FeedbackSize) 
			{
				innerTransform = new CngAesBase.CngCryptoTransform(algorithm, false);
				processesDirectly = true;
			}

			public override void ProcessBlock(byte[] nonce, byte[] associatedData, byte[] tag, int tagSize) 
			{
				innerTransform.Reset(nonce, associatedData, tag, tagSize);
			}

			protected override void ProcessFinalBlock() 
			{
				innerTransform.TransformBlock(chainBlock, 0, chainBlock.Length, chainBlock, 0);
			}

			public override byte[] TransformFinalBlock(byte[] input, int offset, int count) 
			{
				return innerTransform.TransformFinalBlock(input, offset, count);
			}

			public byte[] GetTag() 
			{
				// A decryptor has no tag to return; its expected tag arrives through SetTag or
				// CreateDecryptor instead.
				throw new NotSupportedException();
			}

			public void SetTag(byte[] tag) 
			{
				innerTransform.SetTag(tag);
			}
		}
	}
}
