namespace CertificateModel
{
	/// <summary>The names the async channel classes use for members of FilePath.</summary>
	partial class FilePath
	{
		public static readonly char _Ilb = Separator;
		public FilePath _QHF() { return new FilePath(GetAbsolutePath()); }
	}
}
