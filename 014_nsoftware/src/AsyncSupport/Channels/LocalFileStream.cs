using System.IO;
using System.Threading.Tasks;

namespace CertificateModel
{
	/// <summary>The names the async channel classes use for members of LocalFileStream.</summary>
	partial class LocalFileStream
	{
		public static LocalFileStream Create(Stream relay) { return new LocalFileStream(relay); }
	}
}
