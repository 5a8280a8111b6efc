using System;
using System.Runtime.InteropServices;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>Key release of the async CNG AES base, as in the sync half's CngAesBase.</summary>
	internal abstract partial class CngKeyedCipher
	{
		private void ReleaseKey()
		{
			if (keyHandle != IntPtr.Zero) { BCryptNative.DestroyKey(keyHandle); keyHandle = IntPtr.Zero; }
			if (keyObject != IntPtr.Zero) { Marshal.FreeHGlobal(keyObject); keyObject = IntPtr.Zero; }
		}
	}

	/// <summary>Handle release of the async CNG-style cipher, as in the sync half's NativeCipher.</summary>
	internal partial class NativeCipher
	{
		/// <summary>Drops the current key and key object before a new key is imported.</summary>
		private void PrepareProvider()
		{
			if (keyHandle != IntPtr.Zero) { BCryptNative.DestroyKey(keyHandle); keyHandle = IntPtr.Zero; }
			if (keyObject != IntPtr.Zero) { Marshal.FreeHGlobal(keyObject); keyObject = IntPtr.Zero; }
		}

		private void ReleaseResources(bool disposing)
		{
			PrepareProvider();
			if (tweakKeyHandle != IntPtr.Zero) { BCryptNative.DestroyKey(tweakKeyHandle); tweakKeyHandle = IntPtr.Zero; }
			if (tweakKeyObject != IntPtr.Zero) { Marshal.FreeHGlobal(tweakKeyObject); tweakKeyObject = IntPtr.Zero; }
			if (algorithmHandle != IntPtr.Zero) { BCryptNative.CloseAlgorithmProvider(algorithmHandle, 0); algorithmHandle = IntPtr.Zero; }
		}
	}

	internal abstract partial class AeadCipherBase
	{
		public void SetAad(byte[] aad) { SetAssociatedData(aad); }
		public void SetTag(byte[] tag) { SetExpectedTag(tag); }
	}

	internal abstract partial class CipherEncryptorBase
	{
		protected byte[] blockBuffer { get { return chainBlock; } set { chainBlock = value; } }
		protected bool customFinal { get { return processesDirectly; } set { processesDirectly = value; } }
	}

	internal abstract partial class CipherDecryptorBase
	{
		protected byte[] blockBuffer { get { return chainBlock; } set { chainBlock = value; } }
		protected bool customFinal { get { return processesDirectly; } set { processesDirectly = value; } }
	}
}

namespace AeadCiphers
{
	internal static partial class BCryptNative
	{
		internal partial struct PssPaddingInfo
		{
			public int SaltLength { get { return SaltSize; } set { SaltSize = value; } }
		}
	}

	internal static partial class RandomGenerator
	{
		public static void Fill(byte[] buffer, int offset, int count) { FillRandom(buffer, offset, count); }
	}

	internal abstract partial class DesAlgorithmBase
	{
	}
}

namespace FileTransfer
{
	/// <summary>Key and handle release of the async 3DES cipher, as in the sync half's TransformCore.</summary>
	internal partial class TripleDesCipher
	{
		/// <summary>Drops the current key and key object before a new key is imported.</summary>
		private void ReleaseKey()
		{
			if (_keyHandle != IntPtr.Zero) { BCryptNative.DestroyKey(_keyHandle); _keyHandle = IntPtr.Zero; }
			if (_keyObject != IntPtr.Zero) { Marshal.FreeHGlobal(_keyObject); _keyObject = IntPtr.Zero; }
		}

		/// <summary>Releases the key and the algorithm provider.</summary>
		private void Dispose(bool disposing)
		{
			ReleaseKey();
			if (_algorithmHandle != IntPtr.Zero) { BCryptNative.CloseAlgorithmProvider(_algorithmHandle, 0); _algorithmHandle = IntPtr.Zero; }
		}
	}
}
