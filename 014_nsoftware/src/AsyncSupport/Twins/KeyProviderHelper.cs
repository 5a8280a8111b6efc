using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AeadCiphers;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of KeyProviderHelper.</summary>
	static partial class KeyProviderHelper
	{
		public static void _8UD(string container, byte[] keyBlob, uint keyFlags, int keySpec, string provider, string algorithm, string password) { StoreKey(container, keyBlob, keyFlags, keySpec, provider, algorithm, password); }
		public static byte[] _Zwd(string container, string provider, string algorithm, string option) { return ExportKey(container, provider, algorithm, option); }
	}
}
