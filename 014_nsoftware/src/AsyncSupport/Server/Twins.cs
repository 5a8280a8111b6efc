namespace AeadCiphers
{
	// The names the SFTP server session (CacheService) uses for members of the sync half's classes.
	partial class DataEventArgs
	{
		public int BytesRemaining() { return GetRemaining(); }
		public byte ReadUInt8() { return ReadByte(); }
		/// <summary>The 64-bit field of a write request (its offset).</summary>
		public long ReadBlock() { return ReadInt64(); }
		/// <summary>The 32-bit value at the index, the read position unchanged.</summary>
		public void SetRange(int index, int value) { PutInt32At(index, value); }
	}

	partial class ByteQueue2
	{
		public string ToHex() { return ToHexString(); }
		public void Assign(byte[] source) { Replace(source); }
	}

	partial class DateFormatter
	{
	}

	static partial class FileTimeConverter
	{
	}
}

namespace CertificateModel
{
	partial class FilePath
	{
	}
}

namespace FileTransfer
{
	partial class Packet
	{
		/// <summary>The string field of a channel data message: the data itself.</summary>
		public byte[] ToBytes() { return ReadBytes(); }
	}
}
