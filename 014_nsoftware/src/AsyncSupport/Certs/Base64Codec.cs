using AeadCiphers;

namespace FileTransfer
{
	/// <summary>
	/// Distinguished names between their text form and their DER encoding, as the async
	/// CertificateBuilder calls it: the sync half's Base64Codec2.
	/// </summary>
	internal static class Base64Codec
	{
		/// <summary>DER encoding of a distinguished name given as text ("CN=a, O=b").</summary>
		public static byte[] EncodeName(string text) { return Base64Codec2.EncodeName(text); }

		/// <summary>Text of a DER distinguished name: forward keeps encoding order, semicolons separates with ";".</summary>
		public static string DecodeName(byte[] name, bool forward, bool semicolons) { return Base64Codec2.DecodeName(name, forward, semicolons); }
	}
}
