using AeadCiphers;
using ScpIO;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of Packet.</summary>
	partial class Packet
	{
		/// <summary>
		/// Thin renames over Packet's readers and writers, which share the read position exposed by
		/// GetOffset and SetOffset.
		/// </summary>
		public byte[] GetBytes(int offset, int count) { return GetRange(offset, count); }
		public int GetOffset() { return GetPosition(); }
		public byte ParseHeader() { return ReadByte(); }
		public int Remaining() { return ReadByteValue(); }
		public void WriteEncodedString(string value, string charset) { WriteString(value, charset); }
		public void WriteMpint(byte[] value) { WriteBlob(value); }
		public void WriteRange(byte[] value, int offset, int count) { WriteBytesRange(value, offset, count); }
			public long ReadNumber(int count) { return ReadUnsigned(count); }
		public void SetOffset(int value) { SetPosition(value); }
}
}
