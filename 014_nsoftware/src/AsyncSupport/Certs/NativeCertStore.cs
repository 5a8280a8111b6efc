using System;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>System certificate stores by name, as WindowsCertificate opens them: the sync half's StoreNative.</summary>
	internal static class NativeCertStore
	{
		/// <summary>Opens a system store (flags 65536 current user, 131072 local machine, 32768 read-only).</summary>
		public static IntPtr OpenSystemStore(int flags, string storeName) { return StoreNative.OpenSystemStore(flags, storeName); }
	}
}
