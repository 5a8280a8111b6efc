using System;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of FileEntry.</summary>
	partial class FileEntry
	{
		/// <summary>A keyboard-interactive prompt of the server: its text (the name) and whether the answer is echoed.</summary>
		public string GetTitle() { return GetName(); }
		public bool GetActive() { return GetIsDirectory(); }
	}
}
