using System;
using System.IO.Hashing;

namespace FileTransfer
{
	/// <summary>A running CRC-32 (the one yEnc, zip and Ethernet use), fed one byte at a time.</summary>
	internal class Crc32Hash
	{
		private readonly Crc32 crc = new Crc32();

		/// <summary>Adds the low 8 bits of value.</summary>
		public void Update(int value)
		{
			ReadOnlySpan<byte> data = stackalloc byte[] { (byte)value };
			crc.Append(data);
		}

		public uint GetValue()
		{
			return crc.GetCurrentHashAsUInt32();
		}
	}
}
