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

		/// <summary>Base64 of the whole source back to bytes; urlSafe also takes '-' and '_' and an unpadded end.</summary>
		private Task DecodeStreamAsync(LocalFileStream source, LocalFileStream destination, bool urlSafe)
		{
			return DecodeBase64Async(source, this, destination, urlSafe);
		}
	}
}
