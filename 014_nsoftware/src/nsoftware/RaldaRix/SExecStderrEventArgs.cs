using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecStderr event.</summary>
	public class SExecStderrEventArgs : EventArgs {
		/// <summary>
		/// Charset decides how TextB is decoded into Text.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// TextB holds the raw bytes of one chunk. A single message may arrive split over several
		/// events.
		/// </summary>
		internal byte[] _TextB;
		/// <summary>
		///  The data received from the remote host.
		/// </summary>
		/// <remarks>
		///  This is a string containing the data that was received from the remote host. The user can print the string to a console, or parse it in code. Note that because the class returns every data received, the data in text may vary. For example, Text may contain the complete request, or the request may be sent by several Text events.
		/// </remarks>
		public byte[] TextB {
			get {return _TextB;}
		}

		/// <summary>
		///  The data received from the remote host.
		/// </summary>
		/// <remarks>
		///  This is a string containing the data that was received from the remote host. The user can print the string to a console, or parse it in code. Note that because the class returns every data received, the data in text may vary. For example, Text may contain the complete request, or the request may be sent by several Text events.
		/// </remarks>
		public string Text {
		// Text is decoded again on every read. Decoding a chunk on its own can split a multi-byte
		// character at the boundary.
		get {return ByteTextConverter.ToText(TextB, Charset);}
		}

	}

}
