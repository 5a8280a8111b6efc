using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AeadCiphers;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of DateFormatter.</summary>
	partial class DateFormatter
	{
		public static DateTime _N7d(string text) { return Parse(text); }
		public static DateTime _Vbd(string text, string[] formats, bool utc) { return ParseExact(text, formats, utc); }
	}
}
