/*
 * Carries stdout output as raw bytes, and Text decodes them with Charset on each read.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellStdoutEventArgs : EventArgs { 
    internal string Charset;
		internal byte[] _TextB;
		public byte[] TextB { get { return _TextB; } }

		public string Text { get { return ScpIO.ByteTextConverter.DecodeBytes(TextB, Charset); } }

	}

	
}
