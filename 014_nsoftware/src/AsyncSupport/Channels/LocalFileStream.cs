using System.IO;
using System.Threading.Tasks;

namespace CertificateModel
{
	/// <summary>The names the async channel classes use for members of LocalFileStream.</summary>
	partial class LocalFileStream
	{
		public static LocalFileStream _Y6E(Stream stream) { return Wrap(stream); }
		public static LocalFileStream Create(Stream relay) { return new LocalFileStream(relay); }
		public Task<int> _HkD(byte[] buffer, int offset, int count) { return ReadAsync(buffer, offset, count); }
		public Task _2yE(byte[] buffer, int offset, int count) { return WriteAsync(buffer, offset, count); }
		public void _xQC(byte[] buffer) { Write(buffer); }
		public Task _4qb() { return FlushAsync(); }
		public void _CUc(long offset) { Seek(offset); }
		public long _TfF() { return GetLength(); }
		public void _l2D() { _ZwE(); }
	}
}
