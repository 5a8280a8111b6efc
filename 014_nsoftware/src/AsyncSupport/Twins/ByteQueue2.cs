using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of ByteQueue2.</summary>
	partial class ByteQueue2
	{
		public static bool AreEqual(byte[] a, int aOffset, byte[] b, int bOffset, int length) { return RangeEquals(a, aOffset, b, bOffset, length); }
	}
}
