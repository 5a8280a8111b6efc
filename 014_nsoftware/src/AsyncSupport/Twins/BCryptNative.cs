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
		/// <summary>
		/// A null provider is passed on as null; otherwise the char array is turned into a string
		/// first.
		/// </summary>
		public static int _JfE(out IntPtr algorithm, string name, char[] provider, int flags) { return OpenAlgorithmProvider(out algorithm, name, provider == null ? null : new string(provider), flags); }
	}
}
