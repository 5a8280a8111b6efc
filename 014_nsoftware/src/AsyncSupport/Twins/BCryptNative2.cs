using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of BCryptNative2.</summary>
	static partial class BCryptNative2
	{
		public static int AllowPlaintextExport { get { return AllowPlaintextExportFlag; } }
	}
}
