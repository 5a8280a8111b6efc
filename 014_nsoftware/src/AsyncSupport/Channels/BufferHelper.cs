namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of BufferHelper (StringHelper).</summary>
	static partial class BufferHelper
	{
		public static bool IsBlank(string s) { return IsNullOrEmpty(s); }
		public static string[] SplitPath(string s, string delimiter) { return Split(s, delimiter); }
		/// <summary>Text of the codec (8: hex) back to bytes, as the sync CryptoHelper's "sb" field and StringToPacket do.</summary>
		public static byte[] EncodeBytes(int codec, byte[] data) { return Decode(codec, data); }
		/// <summary>Bytes to the codec's text (8: hex), as the sync CryptoHelper.PacketToString does.</summary>
		public static byte[] DecodeBytes(int codec, byte[] data) { return Encode(codec, data); }
	}
}
