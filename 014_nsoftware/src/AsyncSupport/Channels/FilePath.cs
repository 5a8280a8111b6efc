namespace CertificateModel
{
	/// <summary>The names the async channel classes use for members of FilePath.</summary>
	partial class FilePath
	{
		public static readonly char _Ilb = Separator;
		public bool _NHe() { return Exists(); }
		public bool _9Fd() { return IsDirectory(); }
		public long _B3c { get { return Length; } }
		public long _6Cf() { return LastModified(); }
		public long _Crf() { return GetLastAccessTime(); }
		public long _IrA() { return GetLastWriteTime(); }
		public void _scb(long ms) { SetLastModified(ms); }
		public string[] _AvD() { return List(); }
		public bool _N9() { return Delete(); }
		public void _fOA() { MakeDirectories(); }
		public FilePath _QHF() { return new FilePath(GetAbsolutePath()); }
	}
}
