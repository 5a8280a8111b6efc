using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ScpIO
{
	/// <summary>The names the async half uses for members of HexDumpBuilder.</summary>
	partial class HexDumpBuilder
	{
		public HexDumpBuilder _quA(string text) { return _ruc(text); }
	}
}
