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
	/// <summary>The names the async half uses for members of ThreadWaiter.</summary>
	static partial class ThreadWaiter
	{
		public static void _QmE(Array source, int sourceIndex, Array target, int targetIndex, int length) { BlockCopy(source, sourceIndex, target, targetIndex, length); }
	}
}
