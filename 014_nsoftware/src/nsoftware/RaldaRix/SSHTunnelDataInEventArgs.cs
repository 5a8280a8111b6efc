/*
 * Delivers one chunk of tunnel data for a connection as raw bytes in TextB, with EOL as a flag.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelDataInEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _ConnectionId;
		public string ConnectionId {
			get { return _ConnectionId; }
		}

		internal byte[] _TextB;
		public byte[] TextB {
			get { return _TextB; }
		}
		/// <summary>
		/// Decodes TextB with Charset on every read and caches nothing, so Charset must be set
		/// before handlers read Text.
		/// </summary>
		public string Text {
			get { return ByteTextConverter.Decode(TextB, Charset); }
		}

		internal bool _EOL;
		public bool EOL {
			get { return _EOL; }
		}
	}
}
