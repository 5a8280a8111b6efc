/*
 * Holds a byte array together with an offset and a length; the constructor sets only Data.
 */
using System.Runtime.CompilerServices;

namespace FileTransfer
{
	internal class PacketBuffer
	{
		public byte[] Data;
		public long Offset;
		public int Length;

		internal PacketBuffer(byte[] data)
		{
			Data = data;
		}
	}
}
