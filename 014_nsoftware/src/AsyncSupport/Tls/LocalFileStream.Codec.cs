using System.Threading.Tasks;

namespace CertificateModel
{
	/// <summary>The byte-wise calls of the codecs (CodecBase, ArticleCodec).</summary>
	internal partial class LocalFileStream
	{
		/// <summary>Writes the low 8 bits of value.</summary>
		public void PutByte(int value)
		{
			WriteByte((byte)value);
		}

		public void PutBytes(byte[] data)
		{
			Write(data, 0, data.Length);
		}

		/// <summary>Writes a character of the 8-bit range as one byte.</summary>
		public void PutChar(char value)
		{
			WriteByte((byte)value);
		}

		/// <summary>The next byte, or -1 at the end of the stream.</summary>
		public int GetByte()
		{
			return ReadByte();
		}

		/// <summary>Fills buffer as far as the stream goes: the count read, or -1 when the stream had already ended.</summary>
		public async Task<int> ReadChunkAsync(byte[] buffer)
		{
			int total = 0;
			while (total < buffer.Length)
			{
				int read = await ReadAsync(buffer, total, buffer.Length - total).ConfigureAwait(false);
				if (read <= 0)
				{
					break;
				}
				total += read;
			}
			return total == 0 ? -1 : total;
		}
	}
}
