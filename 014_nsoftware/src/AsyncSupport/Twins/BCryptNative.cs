using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of BCryptNative.</summary>
	static partial class BCryptNative
	{
		public static string FullPrivateBlobType { get { return FullPrivateBlob; } }
		public static byte[] FullPrivateMagic { get { return RsaFullPrivateMagic; } }
		public static string PrivateBlobType { get { return PrivateBlob; } }
		public static byte[] PrivateMagic { get { return RsaPrivateMagic; } }
		public static string PublicBlobType { get { return PublicBlob; } }
		public static byte[] PublicMagic { get { return RsaPublicMagic; } }
		public static int SetAlgorithmProperty(IntPtr handle, string property, byte[] value, int flags) { return SetPropertyValue(handle, property, value, flags); }
		public static string _98d { get { return ChainModeCfb; } }
		public static int _JfE(out IntPtr algorithm, string name, string provider, int flags) { return OpenAlgorithmProvider(out algorithm, name, provider, flags); }
		public static int _NHB(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags) { return BCryptEncrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out written, flags); }
		public static string _OKB { get { return ChainModeCbc; } }
		public static int _OUc(IntPtr handle, string property, byte[] value, int flags) { return SetPropertyValue(handle, property, value, flags); }
		public static string _Zpc { get { return KeyDataBlobType; } }
		public static byte[] _gB { get { return KeyDataBlobHeader; } }
		public static string _odF { get { return ChainingModeProperty; } }
		public static int _pqE(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int written, int flags) { return BCryptDecrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out written, flags); }
		public static string _q4D { get { return ChainModeEcb; } }
		public static byte[] _rqe(IntPtr handle, string property) { return GetProperty(handle, property); }
		public static void _tvF(IntPtr handle, string property, byte[] value) { SetProperty(handle, property, value); }
		public static string _vzE { get { return MessageBlockLengthProperty; } }
		public static string _wzC { get { return ObjectLengthProperty; } }
		public static uint _z0d(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, IntPtr keyObject, int objectLength, byte[] blob, int blobLength, uint flags) { return ImportKey(algorithm, importKey, blobType, out key, keyObject, objectLength, blob, blobLength, flags); }
		public static int _JfE(out IntPtr algorithm, string name, char[] provider, int flags) { return OpenAlgorithmProvider(out algorithm, name, provider == null ? null : new string(provider), flags); }
	}
}
