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
		public void _XuE(byte[] source) { Append(source); }
		public void _XuE(byte[] source, int offset, int length) { Append(source, offset, length); }
		public static int _0QE(byte[] data, byte[] pattern) { return AeadCiphers.ByteQueue2.IndexOf(data, pattern); }
		public static bool _BUb(byte[] a, int aOffset, byte[] b, int bOffset, int length) { return AeadCiphers.ByteQueue2.RegionEquals(a, aOffset, b, bOffset, length); }
	}
}
