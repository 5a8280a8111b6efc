namespace CertificateModel
{
	/// <summary>The names the async channel classes use for members of FilePath.</summary>
	partial class FilePath
	{
		public FilePath GetAbsoluteFilePath() { return new FilePath(GetAbsolutePath()); }
	}
}
