namespace AeadCiphers
{
	/// <summary>The TLS handshake's names for members of CryptoEngine and BufferHelper.</summary>
	partial class CryptoEngine
	{
	}

	static partial class BufferHelper
	{
		/// <summary>A host name's bytes as the server_name extension carries them (ASCII).</summary>
		public static byte[] GetServerNameBytes(string hostName) { return System.Text.Encoding.ASCII.GetBytes(hostName ?? ""); }

		public static string[] Split(string s, string delimiter, bool trim, bool skipEmpty) { return SplitList(s, delimiter, trim, skipEmpty); }
	}
}
