using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>Handle release of the CNG-style cipher (keys and key objects of BCryptNative).</summary>
	internal partial class NativeCipher
	{
		/// <summary>Drops the current key and key object before a new key is imported.</summary>
		private void PrepareCipher()
		{
			if (_key != IntPtr.Zero) { BCryptNative.DestroyKey(_key); _key = IntPtr.Zero; }
			if (_keyObject != IntPtr.Zero) { Marshal.FreeHGlobal(_keyObject); _keyObject = IntPtr.Zero; }
		}

		private void Release(bool disposing)
		{
			PrepareCipher();
			if (_tweakKey != IntPtr.Zero) { BCryptNative.DestroyKey(_tweakKey); _tweakKey = IntPtr.Zero; }
			if (_tweakKeyObject != IntPtr.Zero) { Marshal.FreeHGlobal(_tweakKeyObject); _tweakKeyObject = IntPtr.Zero; }
			if (_algorithm != IntPtr.Zero) { BCryptNative.CloseAlgorithmProvider(_algorithm, 0); _algorithm = IntPtr.Zero; }
		}
	}

	/// <summary>Entry points and handle release of the 3DES transform core.</summary>
	internal partial class TransformCore
	{
		public int Encrypt(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
		{
			return EncryptBlocks(input, inputOffset, inputCount, output, outputOffset, final);
		}

		public int Decrypt(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
		{
			return DecryptBlocks(input, inputOffset, inputCount, output, outputOffset, final);
		}

		/// <summary>Bytes per cipher call: the CFB segment size, otherwise the 8-byte block.</summary>
		public int GetBlockSize()
		{
			return cipherMode == CipherMode.CFB ? Math.Max(1, feedbackSize / 8) : BlockSize;
		}

		private void ReleaseKey()
		{
			if (keyHandle != IntPtr.Zero) { BCryptNative.DestroyKey(keyHandle); keyHandle = IntPtr.Zero; }
			if (keyObject != IntPtr.Zero) { Marshal.FreeHGlobal(keyObject); keyObject = IntPtr.Zero; }
		}

		public void ReleaseResources()
		{
			Dispose();
		}

		private void Dispose(bool disposing)
		{
			ReleaseKey();
			if (algorithmHandle != IntPtr.Zero) { BCryptNative.CloseAlgorithmProvider(algorithmHandle, 0); algorithmHandle = IntPtr.Zero; }
		}
	}

	/// <summary>Key release of the CNG AES base.</summary>
	internal abstract partial class CngAesBase
	{
		private void ReleaseKey()
		{
			if (keyHandle != IntPtr.Zero) { BCryptNative.DestroyKey(keyHandle); keyHandle = IntPtr.Zero; }
			if (keyObject != IntPtr.Zero) { Marshal.FreeHGlobal(keyObject); keyObject = IntPtr.Zero; }
		}

		protected override void Dispose(bool disposing)
		{
			ReleaseKey();
			if (providerHandle != IntPtr.Zero) { BCryptNative.CloseAlgorithmProvider(providerHandle, 0); providerHandle = IntPtr.Zero; }
			base.Dispose(disposing);
		}
	}

	/// <summary>Padding entry points used by NativeCipher.</summary>
	internal partial class PaddingHelper
	{
		public static void Pad(byte[] buffer, int offset, int count, PaddingMode padding)
		{
			PadBlock(buffer, offset, count, padding);
		}

		public static byte[] Unpad(byte[] buffer, int offset, int count, PaddingMode padding)
		{
			return UnpadBlock(buffer, offset, count, padding);
		}
	}
}
