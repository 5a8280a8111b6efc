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
		internal static byte[] EncodeBase64(byte[] data, bool pad)
		{
			string text = System.Convert.ToBase64String(data, 0, data.Length);
			return System.Text.Encoding.ASCII.GetBytes(pad ? text : text.TrimEnd((char)PadChar));
		}

		/// <summary>Base64 of the whole source back to bytes; urlSafe also takes '-' and '_' and an unpadded end.</summary>
		private Task DecodeStreamAsync(LocalFileStream source, LocalFileStream destination, bool urlSafe)
		{
			return DecodeBase64Async(source, this, destination, urlSafe);
		}
	}
}
