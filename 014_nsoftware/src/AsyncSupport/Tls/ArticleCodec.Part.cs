using System.IO;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>What ArticleCodec's own parts call and do not declare.</summary>
	internal partial class ArticleCodec
	{
		static ArticleCodec()
		{
			InitializeTables();
		}

		/// <summary>Base64 of data as ASCII bytes; pad fills the last group up to four characters with '='.</summary>
		internal static byte[] _zLe(byte[] data, bool pad)
		{
			MemoryStream output = new MemoryStream();
			for (int i = 0; i < data.Length; i += 3)
			{
				int count = System.Math.Min(3, data.Length - i);
				int b0 = data[i];
				int b1 = count > 1 ? data[i + 1] : 0;
				int b2 = count > 2 ? data[i + 2] : 0;
				int[] values = new int[] { b0 >> 2, ((b0 & 3) << 4) | (b1 >> 4), ((b1 & 15) << 2) | (b2 >> 6), b2 & 63 };
				for (int j = 0; j < 4; j++)
				{
					if (j <= count)
					{
						output.WriteByte((byte)_OXd[values[j]]);
					}
					else if (pad)
					{
						output.WriteByte((byte)PadChar);
					}
				}
			}
			return output.ToArray();
		}

		/// <summary>Base64 of the whole source back to bytes; urlSafe also takes '-' and '_' and an unpadded end.</summary>
		private Task DecodeStreamAsync(LocalFileStream source, LocalFileStream destination, bool urlSafe)
		{
			return DecodeBase64Async(source, this, destination, urlSafe);
		}
	}
}
