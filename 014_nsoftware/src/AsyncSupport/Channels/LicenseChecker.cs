namespace FileTransfer
{
	/// <summary>The names the async SFTP channel uses for the default text encoding and newline.</summary>
	partial class LicenseChecker
	{
		public static byte[] DefaultInputHeader { get { return DefaultEncoding; } }
		public static byte[] DefaultOutputHeader { get { return DefaultNewline; } }
	}
}
