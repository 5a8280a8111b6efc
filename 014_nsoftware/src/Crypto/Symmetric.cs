using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>
	/// Cryptographically strong random bytes (RandomNumberGenerator).
	/// </summary>
	internal static partial class RandomGenerator
	{
		public static byte[] GetBytes(int count)
		{
			byte[] result = new byte[count];
			RandomNumberGenerator.Fill(result);
			return result;
		}

		public static void FillRandom(byte[] buffer, int offset, int count)
		{
			if (count > 0) RandomNumberGenerator.Fill(new Span<byte>(buffer, offset, count));
		}

	}

	/// <summary>
	/// Base of the engine's own symmetric algorithms, on System.Security.Cryptography.SymmetricAlgorithm
	/// (its protected KeyValue, IVValue, ModeValue ... fields are the ones the subclasses set).
	/// Mode and padding are stored without the framework's checks, because the engine uses
	/// values of its own (counter mode 6, XTS 7).
	/// </summary>
	internal abstract class SymmetricAlgorithmBase : SymmetricAlgorithm
	{
		public override CipherMode Mode
		{
			get { return ModeValue; }
			set { ModeValue = value; }
		}

		public override PaddingMode Padding
		{
			get { return PaddingValue; }
			set { PaddingValue = value; }
		}

		public override byte[] Key
		{
			get
			{
				if (KeyValue == null) GenerateKey();
				return (byte[])KeyValue.Clone();
			}
			set { SetKey(value); }
		}

		public override byte[] IV
		{
			get
			{
				if (IVValue == null) GenerateIV();
				return (byte[])IVValue.Clone();
			}
			set { SetIV(value); }
		}

		public virtual void SetKey(byte[] key)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			KeyValue = (byte[])key.Clone();
			KeySizeValue = key.Length * 8;
		}

		public virtual void SetIV(byte[] iv)
		{
			if (iv == null) throw new ArgumentNullException(nameof(iv));
			if (!IsValidIVSize(iv.Length * 8)) throw new CryptographicException("Specified initialization vector (IV) does not match the block size for this algorithm.");
			IVValue = (byte[])iv.Clone();
		}

		public virtual byte[] GetIV()
		{
			return IVValue;
		}

		protected virtual bool IsValidIVSize(int bits)
		{
			return true;
		}

		public void SetKeyBytes(byte[] key) { SetKey(key); }
		public void SetIVBytes(byte[] iv) { SetIV(iv); }

		public int GetBlockSize() { return BlockSizeValue; }

		/// <summary>
		/// Sets odd parity on the eight DES key bytes at offset (the parity bits are not used by
		/// the cipher).
		/// </summary>
		protected void SetOddParity(byte[] key, int offset)
		{
			for (int i = offset; i < offset + 8 && i < key.Length; i++)
			{
				int b = key[i] & 0xFE;
				int ones = 0;
				for (int bit = 1; bit < 8; bit++) ones += (b >> bit) & 1;
				key[i] = (byte)(b | ((ones & 1) == 0 ? 1 : 0));
			}
		}

		public override void GenerateKey()
		{
			SetKey(RandomGenerator.GetBytes(KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			GenerateIVCore();
		}

		public virtual void GenerateIVCore()
		{
			IVValue = RandomGenerator.GetBytes(BlockSizeValue / 8);
		}

		/// <summary>The transform factories; an algorithm overrides these or CreateEncryptor/CreateDecryptor themselves.</summary>
		public virtual ICryptoTransform CreateEncryptorCore(byte[] rgbKey, byte[] rgbIV)
		{
			throw new NotSupportedException(GetType().Name + " does not create encryptors.");
		}

		public virtual ICryptoTransform CreateDecryptorCore(byte[] rgbKey, byte[] rgbIV)
		{
			throw new NotSupportedException(GetType().Name + " does not create decryptors.");
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateEncryptorCore(rgbKey, rgbIV);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateDecryptorCore(rgbKey, rgbIV);
		}
	}

	/// <summary>
	/// Authenticated (AEAD) algorithm: tag size, associated data and expected tag on top of the
	/// symmetric base.
	/// </summary>
	internal abstract class AeadAlgorithmBase : SymmetricAlgorithmBase
	{
		protected KeySizes[] LegalTagSizesValue;
		private int tagSizeBits = 128;
		private byte[] associatedData = new byte[0];
		private byte[] expectedTag = new byte[0];

		public KeySizes[] LegalTagSizes { get { return LegalTagSizesValue; } }

		public virtual void SetTagSize(int bits)
		{
			if (LegalTagSizesValue != null && !IsLegal(LegalTagSizesValue, bits))
			{
				throw new CryptographicException("Specified tag size is not valid for this algorithm.");
			}
			tagSizeBits = bits;
		}

		private static bool IsLegal(KeySizes[] sizes, int bits)
		{
			foreach (KeySizes s in sizes)
			{
				if (bits < s.MinSize || bits > s.MaxSize) continue;
				if (s.SkipSize == 0 ? bits == s.MinSize : (bits - s.MinSize) % s.SkipSize == 0) return true;
			}
			return false;
		}

		public virtual int GetTagSize() { return tagSizeBits; }
		public void SetTagLength(int bits) { SetTagSize(bits); }
		public int GetTagLength() { return GetTagSize(); }

		public virtual void SetAssociatedData(byte[] data) { associatedData = data == null ? new byte[0] : (byte[])data.Clone(); }
		public virtual byte[] GetAssociatedData() { return associatedData; }
		public virtual void SetExpectedTag(byte[] tag) { expectedTag = tag == null ? new byte[0] : (byte[])tag.Clone(); }
		public virtual byte[] GetExpectedTag() { return expectedTag; }

		public virtual IAuthenticatedTransform CreateEncryptor(byte[] key, byte[] iv, byte[] associatedDataValue)
		{
			return CreateAuthenticatedEncryptor(key, iv, associatedDataValue);
		}

		public virtual IAuthenticatedTransform CreateDecryptor(byte[] key, byte[] iv, byte[] associatedDataValue, byte[] tag)
		{
			return CreateAuthenticatedDecryptor(key, iv, associatedDataValue, tag);
		}

		public virtual IAuthenticatedTransform CreateAuthenticatedEncryptor(byte[] key, byte[] iv, byte[] additionalData)
		{
			throw new NotSupportedException();
		}

		public virtual IAuthenticatedTransform CreateAuthenticatedDecryptor(byte[] key, byte[] iv, byte[] additionalData, byte[] tag)
		{
			throw new NotSupportedException();
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateEncryptor(rgbKey, rgbIV, GetAssociatedData());
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateDecryptor(rgbKey, rgbIV, GetAssociatedData(), GetExpectedTag());
		}
	}

	/// <summary>
	/// Authenticated algorithm base used by the AES-GCM/CCM classes in AesCcmGcm.cs.
	/// </summary>
	internal abstract class CipherAlgorithmBase : AeadAlgorithmBase
	{
	}

	/// <summary>
	/// Base of the DES family.
	/// </summary>
	internal abstract partial class DesAlgorithmBase : SymmetricAlgorithmBase
	{
		protected DesAlgorithmBase()
		{
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.PKCS7;
		}
	}

	/// <summary>
	/// Base of the configurable cipher front ends: the algorithm, its transform and the direction.
	/// </summary>
	internal abstract class CngCipherBase
	{
		protected SymmetricAlgorithm algorithm;
		protected ICryptoTransform transform;
		protected bool decrypting;

		/// <summary>
		/// Sets up the algorithm and its transform. The sync front ends override Initialize, the
		/// async one (FileTransfer.PaddingHelper) InitializeCipher; each name leads to the other.
		/// </summary>
		public virtual void Initialize(string algorithmName, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string config)
		{
			InitializeCipher(algorithmName, key, iv, decrypt, mode, padding, config);
		}

		public virtual void InitializeCipher(string algorithmName, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string config)
		{
			Initialize(algorithmName, key, iv, decrypt, mode, padding, config);
		}

		public virtual byte[] Process(byte[] data, int offset, int count, bool final)
		{
			if (final) return transform.TransformFinalBlock(data, offset, count);
			byte[] output = new byte[count + 64];
			int written = transform.TransformBlock(data, offset, count, output, 0);
			byte[] result = new byte[written];
			Array.Copy(output, result, written);
			return result;
		}
	}

	/// <summary>
	/// Decryption side of the CipherModeTransform block-mode engine (BlockModeTransform is the
	/// encryption side). Subclasses supply the block primitive by overriding DecryptBlock,
	/// ProcessChainBlock or ProcessFinalBlock; it works on chainBlock in place.
	/// </summary>
	internal abstract class CngDecryptorBase : CipherModeTransform
	{
		protected CngDecryptorBase(byte[] iv, int inputSize, int outputSize, CipherMode cipherMode, PaddingMode paddingMode, int feedback)
			: base(iv, inputSize, outputSize, cipherMode, paddingMode, feedback)
		{
		}

		protected virtual void DecryptBlock() { ProcessChainBlock(); }
		protected virtual void ProcessChainBlock() { ProcessFinalBlock(); }
		protected virtual void ProcessFinalBlock() { }

		public virtual void ProcessBlock(byte[] nonce, byte[] associatedData, byte[] tag, int tagSize) { }
		public virtual void ProcessAdditionalData(byte[] input, byte[] inputPlus16, byte[] output, int align) { }

		protected override void ProcessEcb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				Array.Copy(input, inputOffset, chainBlock, 0, inputBlockSize);
				inputOffset += inputBlockSize;
				DecryptBlock();
				Array.Copy(chainBlock, 0, output, outputOffset, inputBlockSize);
				outputOffset += inputBlockSize;
				count -= inputBlockSize;
			}
		}

		protected override void ProcessCbc(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			byte[] previous = (byte[])initialVector.Clone();
			byte[] cipher = new byte[inputBlockSize];
			while (count > 0)
			{
				Array.Copy(input, inputOffset, cipher, 0, inputBlockSize);
				Array.Copy(cipher, 0, chainBlock, 0, inputBlockSize);
				inputOffset += inputBlockSize;
				DecryptBlock();
				for (int i = 0; i < inputBlockSize; i++)
				{
					output[outputOffset++] = (byte)(chainBlock[i] ^ previous[i]);
				}
				Array.Copy(cipher, 0, previous, 0, inputBlockSize);
				count -= inputBlockSize;
			}
			Array.Copy(previous, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessOfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
			while (count > 0)
			{
				DecryptBlock();
				int n = Math.Min(count, inputBlockSize);
				for (int i = 0; i < n; i++) output[outputOffset++] = (byte)(chainBlock[i] ^ input[inputOffset++]);
				count -= n;
			}
			Array.Copy(chainBlock, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessOfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			byte[] register = (byte[])initialVector.Clone();
			while (count-- > 0)
			{
				Array.Copy(register, 0, chainBlock, 0, inputBlockSize);
				DecryptBlock();
				output[outputOffset++] = (byte)(chainBlock[0] ^ input[inputOffset++]);
				Array.Copy(register, 1, register, 0, inputBlockSize - 1);
				register[inputBlockSize - 1] = chainBlock[0];
			}
			Array.Copy(register, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessCfb(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
			while (count > 0)
			{
				DecryptBlock();
				int n = Math.Min(count, inputBlockSize);
				for (int i = 0; i < n; i++)
				{
					byte c = input[inputOffset++];
					output[outputOffset++] = (byte)(chainBlock[i] ^ c);
					chainBlock[i] = c;
				}
				count -= n;
			}
			Array.Copy(chainBlock, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessCfb8(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			byte[] register = (byte[])initialVector.Clone();
			while (count-- > 0)
			{
				Array.Copy(register, 0, chainBlock, 0, inputBlockSize);
				DecryptBlock();
				byte c = input[inputOffset++];
				output[outputOffset++] = (byte)(chainBlock[0] ^ c);
				Array.Copy(register, 1, register, 0, inputBlockSize - 1);
				register[inputBlockSize - 1] = c;
			}
			Array.Copy(register, 0, initialVector, 0, inputBlockSize);
		}

		protected override void ProcessDirect(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			if (chainBlock == null || chainBlock.Length != count)
			{
				chainBlock = new byte[count];
			}
			Array.Copy(input, inputOffset, chainBlock, 0, count);
			DecryptBlock();
			Array.Copy(chainBlock, 0, output, outputOffset, count);
		}

		protected override byte[] ProcessCts(byte[] input, int inputOffset, int count)
		{
			byte[] output = new byte[count];
			ProcessCbc(input, inputOffset, count - count % inputBlockSize, output, 0);
			if (count % inputBlockSize != 0) throw new CryptographicException("CTS decryption of a partial block is not supported.");
			return output;
		}

		protected override void ProcessCtr(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			while (count > 0)
			{
				if (segmentPosition == 0)
				{
					Array.Copy(initialVector, 0, chainBlock, 0, inputBlockSize);
					DecryptBlock();
				}
				int start = segmentPosition;
				int n = Math.Min(inputBlockSize - start, count);
				for (int i = start; i < start + n; i++) output[outputOffset++] = (byte)(chainBlock[i] ^ input[inputOffset++]);
				segmentPosition += n;
				if (segmentPosition == inputBlockSize)
				{
					IncrementCounter(initialVector);
					segmentPosition = 0;
				}
				count -= n;
			}
		}

		public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
		{
			if (processesDirectly)
			{
				byte[] direct = new byte[inputCount];
				ProcessDirect(input, inputOffset, inputCount, direct, 0);
				return direct;
			}
			if (mode == CipherMode.CTS)
			{
				return ProcessCts(input, inputOffset, inputCount);
			}
			if (inputCount % inputBlockSize != 0 && mode != CipherMode.CFB && mode != CipherMode.OFB && mode != CounterMode)
			{
				throw new CryptographicException("Length of the data to decrypt is invalid.");
			}
			byte[] plain = new byte[inputCount];
			ProcessBlocks(input, inputOffset, inputCount, plain, 0);
			if (padding == PaddingMode.None || padding == PaddingMode.Zeros || mode == CipherMode.OFB || mode == CipherMode.CFB || mode == CounterMode || plain.Length == 0)
			{
				return plain;
			}
			int pad = plain[plain.Length - 1];
			if (pad <= 0 || pad > inputBlockSize || pad > plain.Length)
			{
				throw new CryptographicException("Padding is invalid and cannot be removed.");
			}
			if (padding == PaddingMode.PKCS7)
			{
				for (int i = plain.Length - pad; i < plain.Length; i++)
				{
					if (plain[i] != pad) throw new CryptographicException("Padding is invalid and cannot be removed.");
				}
			}
			byte[] result = new byte[plain.Length - pad];
			Array.Copy(plain, result, result.Length);
			return result;
		}
	}

	/// <summary>
	/// Common state of the buffered block-cipher transforms (TEA, the GCM/CCM classes).
	/// </summary>
	internal abstract class BlockCipherTransformBase : ICryptoTransform, IDisposable
	{
		protected byte[] IV;
		protected int InputSize;
		protected int OutputSize;
		protected int FeedbackSize;
		protected PaddingMode PaddingValue;
		protected byte[] Register;

		public CipherMode TransformMode;
		public byte[] BlockBuffer;
		public bool VariableBlockSize;
		public bool ProcessWholeBlock;
		public bool IsAeadTransform;
		public bool BufferFinalBlock;
		public bool CustomFinalBlock;
		public byte[] FinalBlock = new byte[0];

		protected BlockCipherTransformBase(byte[] iv, int inputSize, int outputSize, CipherMode mode, PaddingMode padding, int feedbackSize)
		{
			IV = iv == null ? new byte[inputSize] : (byte[])iv.Clone();
			InputSize = inputSize;
			OutputSize = outputSize;
			TransformMode = mode;
			PaddingValue = padding;
			FeedbackSize = feedbackSize;
			BlockBuffer = new byte[inputSize];
			Register = new byte[inputSize];
			Array.Copy(IV, Register, Math.Min(IV.Length, inputSize));
		}

		public int InputBlockSize { get { return InputSize; } }
		public int OutputBlockSize { get { return OutputSize; } }
		public bool CanTransformMultipleBlocks { get { return true; } }
		public virtual bool CanReuseTransform { get { return false; } }

		/// <summary>The block primitive: transforms BlockBuffer in place.</summary>
		protected abstract void Primitive();

		/// <summary>Forward (encrypt) or inverse use of the primitive in the chained modes.</summary>
		protected abstract bool Decrypting { get; }

		protected virtual void ProcessBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			for (int done = 0; done < count; done += InputSize)
			{
				int n = Math.Min(InputSize, count - done);
				switch (TransformMode)
				{
					case CipherMode.ECB:
						Array.Copy(input, inputOffset + done, BlockBuffer, 0, n);
						Primitive();
						Array.Copy(BlockBuffer, 0, output, outputOffset + done, n);
						break;
					case CipherMode.CFB:
					case CipherMode.OFB:
						Array.Copy(Register, BlockBuffer, InputSize);
						Primitive();
						for (int i = 0; i < n; i++)
						{
							byte inByte = input[inputOffset + done + i];
							byte outByte = (byte)(BlockBuffer[i] ^ inByte);
							output[outputOffset + done + i] = outByte;
							Register[i] = TransformMode == CipherMode.OFB ? BlockBuffer[i] : (Decrypting ? inByte : outByte);
						}
						break;
					default:
						if (Decrypting)
						{
							byte[] cipher = new byte[InputSize];
							Array.Copy(input, inputOffset + done, cipher, 0, n);
							Array.Copy(cipher, BlockBuffer, InputSize);
							Primitive();
							for (int i = 0; i < n; i++) output[outputOffset + done + i] = (byte)(BlockBuffer[i] ^ Register[i]);
							Array.Copy(cipher, Register, InputSize);
						}
						else
						{
							for (int i = 0; i < InputSize; i++) BlockBuffer[i] = (byte)((i < n ? input[inputOffset + done + i] : 0) ^ Register[i]);
							Primitive();
							Array.Copy(BlockBuffer, 0, output, outputOffset + done, n);
							Array.Copy(BlockBuffer, Register, InputSize);
						}
						break;
				}
			}
		}

		public virtual int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			int count = TransformMode == CipherMode.CFB || TransformMode == CipherMode.OFB || IsAeadTransform ? inputCount : inputCount / InputSize * InputSize;
			ProcessBlock(inputBuffer, inputOffset, count, outputBuffer, outputOffset);
			return count;
		}

		public virtual byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			byte[] data = new byte[inputCount];
			Array.Copy(inputBuffer, inputOffset, data, 0, inputCount);
			bool streaming = TransformMode == CipherMode.CFB || TransformMode == CipherMode.OFB;
			if (!Decrypting && !streaming && PaddingValue != PaddingMode.None)
			{
				int pad = InputSize - inputCount % InputSize;
				byte[] padded = new byte[inputCount + pad];
				Array.Copy(data, padded, inputCount);
				PaddingHelper.PadBlock(padded, inputCount, pad, PaddingValue);
				data = padded;
			}
			byte[] output = new byte[data.Length];
			ProcessBlock(data, 0, data.Length, output, 0);
			if (Decrypting && !streaming && PaddingValue != PaddingMode.None && PaddingValue != PaddingMode.Zeros && output.Length > 0)
			{
				int pad = output[output.Length - 1];
				if (pad <= 0 || pad > output.Length) throw new CryptographicException("Padding is invalid and cannot be removed.");
				byte[] result = new byte[output.Length - pad];
				Array.Copy(output, result, result.Length);
				return result;
			}
			return output;
		}

		public virtual void Dispose()
		{
		}
	}

	/// <summary>Encrypting buffered transform; EncryptBuffer is the block primitive.</summary>
	internal abstract class BlockCipherEncryptorBase : BlockCipherTransformBase
	{
		protected BlockCipherEncryptorBase(byte[] iv, int inputSize, int outputSize, CipherMode mode, PaddingMode padding, int feedbackSize)
			: base(iv, inputSize, outputSize, mode, padding, feedbackSize)
		{
		}

		protected override bool Decrypting { get { return false; } }
		protected override void Primitive() { EncryptBuffer(); }
		protected virtual void EncryptBuffer() { }
		protected virtual void FlushEncryptor() { }
		public virtual void Reinitialize(byte[] iv, byte[] associatedData, int tagSize) { }
	}

	/// <summary>Decrypting buffered transform; TransformBuffer is the block primitive.</summary>
	internal abstract class BlockCipherDecryptorBase : BlockCipherTransformBase
	{
		protected BlockCipherDecryptorBase(byte[] iv, int inputSize, int outputSize, CipherMode mode, PaddingMode padding, int feedbackSize)
			: base(iv, inputSize, outputSize, mode, padding, feedbackSize)
		{
		}

		protected override bool Decrypting { get { return true; } }
		protected override void Primitive() { TransformBuffer(); }
		protected virtual void TransformBuffer() { }
		protected virtual void FlushDecryptor() { }
		public virtual void Reinitialize(byte[] iv, byte[] associatedData, byte[] tag, int tagSize) { }
	}

	/// <summary>
	/// Block engines kept beside a caller's key-schedule array (the engine API passes only that
	/// array to the block functions).
	/// </summary>
	internal static class KeyedEngines
	{
		internal sealed class Pair
		{
			public IBlockCipher Encrypt;
			public IBlockCipher Decrypt;
		}

		private static readonly ConditionalWeakTable<object, Pair> table = new ConditionalWeakTable<object, Pair>();

		public static void Set(object schedule, Func<IBlockCipher> factory, byte[] key)
		{
			Pair pair = new Pair { Encrypt = factory(), Decrypt = factory() };
			pair.Encrypt.Init(true, new KeyParameter(key));
			pair.Decrypt.Init(false, new KeyParameter(key));
			table.AddOrUpdate(schedule, pair);
		}

		public static void Process(object schedule, bool encrypt, byte[] block, int offset)
		{
			Pair pair;
			if (!table.TryGetValue(schedule, out pair)) throw new CryptographicException("Key schedule is not initialized.");
			IBlockCipher cipher = encrypt ? pair.Encrypt : pair.Decrypt;
			cipher.ProcessBlock(block, offset, block, offset);
		}
	}

	/// <summary>AES block functions and a small AES algorithm (ECB, CBC and counter mode).</summary>
	internal partial class AesEngine : SymmetricAlgorithmBase
	{
		private const CipherMode CounterModeValue = (CipherMode)6;

		public AesEngine()
		{
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			KeySizeValue = 256;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		/// <summary>Prepares the key in roundKeys; returns the round count.</summary>
		public static int ExpandKey(byte[] key, int offset, int length, uint[] roundKeys, uint[] scratch)
		{
			byte[] k = DerTlv.Slice(key, offset, length);
			KeyedEngines.Set(roundKeys, () => new Org.BouncyCastle.Crypto.Engines.AesEngine(), k);
			GcmEngine.RememberKey(roundKeys, k);
			return length == 16 ? 10 : length == 24 ? 12 : 14;
		}

		public static void EncryptBlock(byte[] block, uint[] roundKeys, int rounds)
		{
			KeyedEngines.Process(roundKeys, true, block, 0);
		}

		public static void DecryptBlock(byte[] block, uint[] roundKeys, int rounds)
		{
			KeyedEngines.Process(roundKeys, false, block, 0);
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return Create(rgbKey, rgbIV, true);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return Create(rgbKey, rgbIV, false);
		}

		private ICryptoTransform Create(byte[] key, byte[] iv, bool encrypt)
		{
			if (ModeValue == CounterModeValue)
			{
				return new CounterModeTransform(key, iv);
			}
			Aes aes = Aes.Create();
			aes.Mode = ModeValue;
			aes.Padding = PaddingValue;
			aes.Key = key;
			if (ModeValue != CipherMode.ECB) aes.IV = iv;
			return encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
		}
	}

	/// <summary>AES counter mode (big-endian counter over the whole block); both directions alike.</summary>
	internal sealed class CounterModeTransform : ICryptoTransform
	{
		private readonly ICryptoTransform ecb;
		private readonly byte[] counter;
		private readonly byte[] keyStream = new byte[16];
		private int used = 16;

		public CounterModeTransform(byte[] key, byte[] iv)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = key;
			ecb = aes.CreateEncryptor();
			counter = new byte[16];
			Array.Copy(iv, counter, Math.Min(16, iv.Length));
		}

		public int InputBlockSize { get { return 16; } }
		public int OutputBlockSize { get { return 16; } }
		public bool CanTransformMultipleBlocks { get { return true; } }
		public bool CanReuseTransform { get { return false; } }

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			for (int i = 0; i < inputCount; i++)
			{
				if (used == 16)
				{
					ecb.TransformBlock(counter, 0, 16, keyStream, 0);
					for (int j = 15; j >= 0 && ++counter[j] == 0; j--) { }
					used = 0;
				}
				outputBuffer[outputOffset + i] = (byte)(inputBuffer[inputOffset + i] ^ keyStream[used++]);
			}
			return inputCount;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			byte[] output = new byte[inputCount];
			TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
			return output;
		}

		public void Dispose()
		{
			ecb.Dispose();
		}
	}

	/// <summary>CBC-MAC over an engine algorithm with byte-wise input.</summary>
	internal partial class CbcMac : CbcMacHash
	{
		public CbcMac(SymmetricAlgorithmBase algorithm, byte[] key)
			: base(algorithm, key)
		{
		}

		public void Update(byte value) { AddByte(value); }
		public void Update(int value) { AddByte((byte)value); }
	}

	/// <summary>Streaming AES-GCM (NIST SP 800-38D) with byte-exact output.</summary>
	internal sealed class GcmStream
	{
		private readonly ICryptoTransform ecb;
		private readonly ulong hHi, hLo;
		private ulong xHi, xLo;
		private readonly byte[] j0 = new byte[16];
		private readonly byte[] counter = new byte[16];
		private readonly byte[] keyStream = new byte[16];
		private int used = 16;
		private readonly byte[] ghashBlock = new byte[16];
		private int ghashFill;
		private long aadLength, dataLength;

		public GcmStream(byte[] key)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = key;
			ecb = aes.CreateEncryptor();
			byte[] h = new byte[16];
			ecb.TransformBlock(new byte[16], 0, 16, h, 0);
			hHi = ReadUInt64(h, 0);
			hLo = ReadUInt64(h, 8);
		}

		private static ulong ReadUInt64(byte[] b, int o)
		{
			ulong v = 0;
			for (int i = 0; i < 8; i++) v = (v << 8) | b[o + i];
			return v;
		}

		private static void WriteUInt64(ulong v, byte[] b, int o)
		{
			for (int i = 7; i >= 0; i--) { b[o + i] = (byte)v; v >>= 8; }
		}

		private void MultiplyH()
		{
			ulong zHi = 0, zLo = 0, vHi = hHi, vLo = hLo;
			for (int i = 0; i < 128; i++)
			{
				ulong bit = i < 64 ? (xHi >> (63 - i)) & 1 : (xLo >> (127 - i)) & 1;
				if (bit != 0) { zHi ^= vHi; zLo ^= vLo; }
				bool lsb = (vLo & 1) != 0;
				vLo = (vLo >> 1) | (vHi << 63);
				vHi >>= 1;
				if (lsb) vHi ^= 0xE100000000000000UL;
			}
			xHi = zHi; xLo = zLo;
		}

		private void GhashByte(byte b)
		{
			ghashBlock[ghashFill++] = b;
			if (ghashFill == 16) FlushGhash();
		}

		private void FlushGhash()
		{
			if (ghashFill == 0) return;
			for (int i = ghashFill; i < 16; i++) ghashBlock[i] = 0;
			xHi ^= ReadUInt64(ghashBlock, 0);
			xLo ^= ReadUInt64(ghashBlock, 8);
			MultiplyH();
			ghashFill = 0;
		}

		public void Start(byte[] iv, byte[] aad)
		{
			xHi = xLo = 0;
			ghashFill = 0;
			aadLength = dataLength = 0;
			if (iv.Length == 12)
			{
				Array.Clear(j0, 0, 16);
				Array.Copy(iv, j0, 12);
				j0[15] = 1;
			}
			else
			{
				foreach (byte b in iv) GhashByte(b);
				FlushGhash();
				byte[] lengths = new byte[16];
				WriteUInt64((ulong)iv.Length * 8, lengths, 8);
				foreach (byte b in lengths) GhashByte(b);
				WriteUInt64(xHi, j0, 0);
				WriteUInt64(xLo, j0, 8);
				xHi = xLo = 0;
			}
			Array.Copy(j0, counter, 16);
			used = 16;
			if (aad != null)
			{
				foreach (byte b in aad) GhashByte(b);
				aadLength = aad.Length;
			}
			FlushGhash();
		}

		public void Process(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool encrypt)
		{
			for (int i = 0; i < count; i++)
			{
				if (used == 16)
				{
					for (int j = 15; j >= 12 && ++counter[j] == 0; j--) { }
					ecb.TransformBlock(counter, 0, 16, keyStream, 0);
					used = 0;
				}
				byte inByte = input[inputOffset + i];
				byte outByte = (byte)(inByte ^ keyStream[used++]);
				GhashByte(encrypt ? outByte : inByte);
				output[outputOffset + i] = outByte;
			}
			dataLength += count;
		}

		public byte[] Finish()
		{
			FlushGhash();
			byte[] lengths = new byte[16];
			WriteUInt64((ulong)aadLength * 8, lengths, 0);
			WriteUInt64((ulong)dataLength * 8, lengths, 8);
			foreach (byte b in lengths) GhashByte(b);
			byte[] s = new byte[16];
			WriteUInt64(xHi, s, 0);
			WriteUInt64(xLo, s, 8);
			byte[] ej0 = new byte[16];
			ecb.TransformBlock(j0, 0, 16, ej0, 0);
			for (int i = 0; i < 16; i++) s[i] ^= ej0[i];
			return s;
		}
	}

	/// <summary>State of one GcmEngine message.</summary>
	internal partial class GcmEngineState
	{
		public uint[] RoundKeys;
		public int Rounds;
		/// <summary>0 reset, 1 nonce and data set, 2 data processed.</summary>
		public int Stage;
		public byte[] Tag;
		internal GcmStream Stream;
		internal byte[] Nonce;
	}

	/// <summary>AES-GCM over a GcmEngineState whose key was prepared by AesEngine.ExpandKey.</summary>
	internal static partial class GcmEngine
	{
		private static readonly ConditionalWeakTable<uint[], byte[]> keys = new ConditionalWeakTable<uint[], byte[]>();

		internal static void RememberKey(uint[] roundKeys, byte[] key)
		{
			keys.AddOrUpdate(roundKeys, (byte[])key.Clone());
		}

		public static void Reset(GcmEngineState state)
		{
			state.Stage = 0;
			state.Stream = null;
		}

		public static void SetIV(GcmEngineState state, byte[] nonce)
		{
			state.Nonce = (byte[])nonce.Clone();
		}

		public static void ProcessAad(GcmEngineState state, byte[] aad)
		{
			byte[] key;
			if (!keys.TryGetValue(state.RoundKeys, out key)) throw new CryptographicException("Key schedule is not initialized.");
			state.Stream = new GcmStream(key);
			state.Stream.Start(state.Nonce ?? new byte[12], aad);
			state.Stage = 1;
		}

		/// <summary>Encrypts plain into cipher, or decrypts cipher into plain.</summary>
		public static void Process(GcmEngineState state, byte[] plain, byte[] cipher, bool encrypt)
		{
			if (encrypt) state.Stream.Process(plain, 0, plain.Length, cipher, 0, true);
			else state.Stream.Process(cipher, 0, cipher.Length, plain, 0, false);
			state.Stage = 2;
		}

		public static void ComputeTag(GcmEngineState state, byte[] tag)
		{
			byte[] full = state.Stream.Finish();
			Array.Copy(full, tag, Math.Min(tag.Length, full.Length));
			state.Stage = 3;
		}
	}

	/// <summary>AES-GCM over the GcmContext of AesGcmManaged.</summary>
	internal static partial class GcmManagedCore
	{
		private sealed class Holder
		{
			public GcmStream Stream;
			public bool Encrypt;
		}

		private static readonly ConditionalWeakTable<object, Holder> streams = new ConditionalWeakTable<object, Holder>();

		public static void Initialize(AesGcmManaged.GcmContext context, bool encrypt, byte[] key, byte[] iv, byte[] aad, int tagSize)
		{
			GcmStream stream = new GcmStream(key);
			stream.Start(iv, aad);
			context.TagLength = tagSize / 8;
			context.Nonce = iv;
			context.isInitialized = true;
			streams.AddOrUpdate(context, new Holder { Stream = stream, Encrypt = encrypt });
		}

		public static void ProcessBytes(AesGcmManaged.GcmContext context, byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			Holder holder;
			if (!streams.TryGetValue(context, out holder)) throw new CryptographicException("GCM is not initialized.");
			holder.Stream.Process(input, inputOffset, count, output, outputOffset, holder.Encrypt);
		}

		/// <summary>Transforms data in place as the last part and writes the tag.</summary>
		public static void DoFinal(AesGcmManaged.GcmContext context, byte[] data, byte[] tag)
		{
			Holder holder;
			if (!streams.TryGetValue(context, out holder)) throw new CryptographicException("GCM is not initialized.");
			holder.Stream.Process(data, 0, data.Length, data, 0, holder.Encrypt);
			byte[] full = holder.Stream.Finish();
			Array.Copy(full, tag, Math.Min(tag.Length, full.Length));
		}
	}

	/// <summary>AES-GCM core of AesGcmAlgorithm's transforms.</summary>
	internal class GcmCore
	{
		private GcmStream stream;
		private bool encrypting;
		private bool legacyLayout;
		private int tagBits = 128;
		private byte[] tag = new byte[0];
		private byte[] expectedTag;

		public void Initialize(byte[] key, byte[] iv, byte[] aad, byte[] expected, int mode, long macLength, bool encrypt)
		{
			stream = new GcmStream(key);
			stream.Start(iv, aad);
			encrypting = encrypt;
			expectedTag = expected;
			if (macLength > 0) tagBits = (int)macLength;
		}

		public void SetLegacyLayout(bool value) { legacyLayout = value; }
		public void SetTagBits(int bits) { if (bits > 0) tagBits = bits; }
		public byte[] GetTag() { return tag; }
		public void SetTag(byte[] value) { expectedTag = value; }

		/// <summary>Additional authenticated data given after creation restarts nothing; it is ignored once data has been processed.</summary>
		public void TransformBlocks(byte[] input, byte[] output, byte[] extra, int align)
		{
		}

		public byte[] EncryptBlock(byte[] block)
		{
			byte[] output = new byte[block.Length];
			stream.Process(block, 0, block.Length, output, 0, true);
			return output;
		}

		public byte[] DecryptBlock(byte[] block)
		{
			byte[] output = new byte[block.Length];
			stream.Process(block, 0, block.Length, output, 0, false);
			return output;
		}

		public byte[] TransformFinal(byte[] input, int offset, int count)
		{
			byte[] output = new byte[count];
			stream.Process(input, offset, count, output, 0, encrypting);
			byte[] full = stream.Finish();
			tag = new byte[Math.Min(16, tagBits / 8)];
			Array.Copy(full, tag, tag.Length);
			if (!encrypting && expectedTag != null && expectedTag.Length > 0)
			{
				if (expectedTag.Length != tag.Length || !CryptographicOperations.FixedTimeEquals(expectedTag, tag))
				{
					throw new EngineException(2001, "Failed to decrypt: invalid cipher/tag.");
				}
			}
			return output;
		}
	}

	/// <summary>DES block functions for the triple-DES classes (BouncyCastle DES engine).</summary>
	internal static partial class DesCore
	{
		/// <summary>Prepares the schedule for the eight key bytes at offset.</summary>
		public static void ExpandKey(byte[] key, int offset, uint[] schedule)
		{
			KeyedEngines.Set(schedule, () => new DesEngine(), DerTlv.Slice(key, offset, 8));
		}

		private static void Run(uint[] halves, uint[] schedule, bool encrypt)
		{
			byte[] block = new byte[8];
			for (int h = 0; h < 2; h++)
			{
				block[4 * h] = (byte)halves[h];
				block[4 * h + 1] = (byte)(halves[h] >> 8);
				block[4 * h + 2] = (byte)(halves[h] >> 16);
				block[4 * h + 3] = (byte)(halves[h] >> 24);
			}
			KeyedEngines.Process(schedule, encrypt, block, 0);
			for (int h = 0; h < 2; h++)
			{
				halves[h] = (uint)(block[4 * h] | block[4 * h + 1] << 8 | block[4 * h + 2] << 16 | block[4 * h + 3] << 24);
			}
		}

		/// <summary>Encrypts the two 32-bit halves of one block.</summary>
		public static void EncryptBlock(uint[] halves, uint[] schedule) { Run(halves, schedule, true); }

		/// <summary>Decrypts the two 32-bit halves of one block.</summary>
		public static void DecryptBlock(uint[] halves, uint[] schedule) { Run(halves, schedule, false); }
	}

	/// <summary>Twofish block functions (BouncyCastle Twofish engine).</summary>
	internal static partial class BlockCipher128Core
	{
		public static void ExpandKey(byte[] key, uint[] subkeys, uint[] sBoxes)
		{
			KeyedEngines.Set(subkeys, () => new TwofishEngine(), key);
		}

		public static void EncryptBlock(byte[] block, uint[] subkeys, uint[] sBoxes) { KeyedEngines.Process(subkeys, true, block, 0); }
		public static void DecryptBlock(byte[] block, uint[] subkeys, uint[] sBoxes) { KeyedEngines.Process(subkeys, false, block, 0); }
	}

	/// <summary>CAST-128 block functions (BouncyCastle CAST5 engine).</summary>
	internal static partial class CipherCore
	{
		public static int ExpandKey(byte[] key, uint[] maskingKeys, byte[] rotationKeys)
		{
			KeyedEngines.Set(maskingKeys, () => new Cast5Engine(), key);
			return key.Length <= 10 ? 12 : 16;
		}

		public static void EncryptBlock(byte[] block, uint[] maskingKeys, byte[] rotationKeys, int rounds) { KeyedEngines.Process(maskingKeys, true, block, 0); }
		public static void DecryptBlock(byte[] block, uint[] maskingKeys, byte[] rotationKeys, int rounds) { KeyedEngines.Process(maskingKeys, false, block, 0); }
	}

	/// <summary>
	/// 512-bit block cipher of WideBlockAlgorithm: Threefish-512 (BouncyCastle) with the 256-bit key
	/// zero-extended and the tweak taken from the IV and the message counter.
	/// </summary>
	internal class WideBlockCore
	{
		private ThreefishEngine encryptor;
		private ThreefishEngine decryptor;

		public void Initialize(byte[] key, byte[] iv, long messageCounter, int flag)
		{
			byte[] fullKey = new byte[64];
			Array.Copy(key, fullKey, Math.Min(64, key.Length));
			byte[] tweak = new byte[16];
			if (iv != null) Array.Copy(iv, tweak, Math.Min(16, iv.Length));
			for (int i = 0; i < 8; i++) tweak[i] ^= (byte)(messageCounter >> (8 * i));
			encryptor = new ThreefishEngine(ThreefishEngine.BLOCKSIZE_512);
			encryptor.Init(true, new TweakableBlockCipherParameters(new KeyParameter(fullKey), tweak));
			decryptor = new ThreefishEngine(ThreefishEngine.BLOCKSIZE_512);
			decryptor.Init(false, new TweakableBlockCipherParameters(new KeyParameter(fullKey), tweak));
		}

		public void EncryptBlock(byte[] data) { Run(encryptor, data); }
		public void DecryptBlock(byte[] data) { Run(decryptor, data); }

		private static void Run(ThreefishEngine engine, byte[] data)
		{
			for (int offset = 0; offset + 64 <= data.Length; offset += 64)
			{
				engine.ProcessBlock(data, offset, data, offset);
			}
		}
	}

	/// <summary>Base of the static block-function holders.</summary>
	internal abstract class CoreBase
	{
	}

	/// <summary>
	/// Keccak sponge on HashAlgorithm: RateBytes is the rate in bytes, PendingInput/PendingLength the pending input,
	/// Lanes the 5x5 lane state and AbsorbBlock absorbs one block and permutes.
	/// </summary>
	internal abstract class SpongeAlgorithm : HashAlgorithm
	{
		protected int RateBytes = 136;
		protected byte[] PendingInput = new byte[200];
		protected int PendingLength;
		protected ulong[][] Lanes = NewState();

		private static ulong[][] NewState()
		{
			ulong[][] state = new ulong[5][];
			for (int i = 0; i < 5; i++) state[i] = new ulong[5];
			return state;
		}

		public override void Initialize()
		{
			Lanes = NewState();
			PendingInput = new byte[RateBytes];
			PendingLength = 0;
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			if (PendingInput.Length != RateBytes)
			{
				byte[] resized = new byte[RateBytes];
				Array.Copy(PendingInput, resized, Math.Min(PendingLength, RateBytes));
				PendingInput = resized;
			}
			for (int i = 0; i < cbSize; i++)
			{
				PendingInput[PendingLength++] = array[ibStart + i];
				if (PendingLength == RateBytes)
				{
					AbsorbBlock(PendingInput, RateBytes);
					PendingLength = 0;
				}
			}
		}

		protected void AbsorbBlock(byte[] block, int length)
		{
			for (int lane = 0; lane < length / 8; lane++)
			{
				ulong v = 0;
				for (int b = 7; b >= 0; b--) v = (v << 8) | block[lane * 8 + b];
				Lanes[lane % 5][lane / 5] ^= v;
			}
			KeccakF(Lanes);
		}

		private static readonly ulong[] RoundConstants =
		{
			0x0000000000000001UL, 0x0000000000008082UL, 0x800000000000808aUL, 0x8000000080008000UL,
			0x000000000000808bUL, 0x0000000080000001UL, 0x8000000080008081UL, 0x8000000000008009UL,
			0x000000000000008aUL, 0x0000000000000088UL, 0x0000000080008009UL, 0x000000008000000aUL,
			0x000000008000808bUL, 0x800000000000008bUL, 0x8000000000008089UL, 0x8000000000008003UL,
			0x8000000000008002UL, 0x8000000000000080UL, 0x000000000000800aUL, 0x800000008000000aUL,
			0x8000000080008081UL, 0x8000000000008080UL, 0x0000000080000001UL, 0x8000000080008008UL
		};

		private static readonly int[,] Rotations =
		{
			{ 0, 36, 3, 41, 18 }, { 1, 44, 10, 45, 2 }, { 62, 6, 43, 15, 61 }, { 28, 55, 25, 21, 56 }, { 27, 20, 39, 8, 14 }
		};

		private static ulong Rotl(ulong v, int n) { return n == 0 ? v : (v << n) | (v >> (64 - n)); }

		private static void KeccakF(ulong[][] a)
		{
			ulong[] c = new ulong[5];
			ulong[] d = new ulong[5];
			ulong[,] b = new ulong[5, 5];
			for (int round = 0; round < 24; round++)
			{
				for (int x = 0; x < 5; x++) c[x] = a[x][0] ^ a[x][1] ^ a[x][2] ^ a[x][3] ^ a[x][4];
				for (int x = 0; x < 5; x++) d[x] = c[(x + 4) % 5] ^ Rotl(c[(x + 1) % 5], 1);
				for (int x = 0; x < 5; x++) for (int y = 0; y < 5; y++) a[x][y] ^= d[x];
				for (int x = 0; x < 5; x++) for (int y = 0; y < 5; y++) b[y, (2 * x + 3 * y) % 5] = Rotl(a[x][y], Rotations[x, y]);
				for (int x = 0; x < 5; x++) for (int y = 0; y < 5; y++) a[x][y] = b[x, y] ^ (~b[(x + 1) % 5, y] & b[(x + 2) % 5, y]);
				a[0][0] ^= RoundConstants[round];
			}
		}
	}

	/// <summary>
	/// Removes ANSI/VT100 escape sequences (CSI, OSC and two-byte ESC sequences) from terminal
	/// output; a sequence split across calls is completed on the next call.
	/// </summary>
	internal partial class TransformFilter
	{
		private int state;

		public byte[] Apply(byte[] data)
		{
			if (data == null) return null;
			System.IO.MemoryStream output = new System.IO.MemoryStream(data.Length);
			foreach (byte b in data)
			{
				switch (state)
				{
					case 0:
						if (b == 0x1B) state = 1;
						else if (b == 0x9B) state = 2;
						else output.WriteByte(b);
						break;
					case 1:
						state = b == (byte)'[' ? 2 : b == (byte)']' ? 3 : (b >= 0x20 && b <= 0x2F ? 4 : 0);
						break;
					case 2:
						if (b >= 0x40 && b <= 0x7E) state = 0;
						break;
					case 3:
						if (b == 0x07) state = 0;
						else if (b == 0x1B) state = 5;
						break;
					case 4:
						if (b >= 0x30 && b <= 0x7E) state = 0;
						break;
					case 5:
						state = b == (byte)'\\' ? 0 : 3;
						break;
				}
			}
			return output.ToArray();
		}

	}
}
