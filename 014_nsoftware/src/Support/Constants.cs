using System;
using System.Text;

namespace AeadCiphers
{
	/// <summary>
	/// Shared constant buffers, platform tests and process-wide switches. It is also the base
	/// class of the certificate providers, which take their error codes and the dispose pattern
	/// from here.
	/// </summary>
	internal class EmptyBytes : IDisposable
	{
		public static readonly byte[] Empty = new byte[0];
		public static readonly byte[] Value = Empty;
		public static readonly byte[] DefaultBuffer = Empty;
		/// <summary>No text-encoding conversion is applied unless one is configured.</summary>
		public static readonly byte[] DefaultEncoding = Empty;
		public static readonly byte[] DefaultNewline = Encoding.ASCII.GetBytes("\r\n");
		/// <summary>The server end-of-line assumed for text transfers until the server names one.</summary>
		public static readonly byte[] DefaultServerEol = Encoding.ASCII.GetBytes("\r\n");
		/// <summary>The end-of-line of the local platform.</summary>
		public static readonly byte[] LocalEol = Encoding.ASCII.GetBytes(Environment.NewLine);
		/// <summary>SCP control lines end with a line feed.</summary>
		public static readonly byte[] Newline = Encoding.ASCII.GetBytes("\n");
		/// <summary>The remote path separator.</summary>
		public static readonly string RemotePathSeparator = "/";

		/// <summary>FIPS-compliant mode; off unless enabled through the licensed setting.</summary>
		public static bool FipsMode;
		public static bool AllowDeprecatedPadding;
		public static bool LegacyKeySizes;
		public static bool LimitDhGroupSize;
		public static bool SkipMac;
		/// <summary>GSSAPI with MIC is offered only where the platform has it.</summary>
		public static readonly bool GssapiWithMicAvailable = OperatingSystem.IsWindows();

		public static bool IsWindows() { return OperatingSystem.IsWindows(); }
		public static bool IsMacOS() { return OperatingSystem.IsMacOS(); }

		/// <summary>The lock object of a certificate provider.</summary>
		protected internal object SyncRoot;

		public EmptyBytes() { }

		public EmptyBytes(object syncRoot)
		{
			SyncRoot = syncRoot;
		}

		// Error codes of the certificate providers.
		public const int ErrorStoreType = 270;
		public const int ErrorNotPfx = 273;
		public const int ErrorOpenFile = 274;
		public const int ErrorReadFile = 275;
		public const int FipsError = 276;
		public const int UnsupportedError = 277;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public virtual void Dispose(bool disposing) { }
	}

	/// <summary>
	/// Protocol text constants; the base of CryptoHelper.
	/// </summary>
	internal partial class ProtocolConstants
	{
		public static readonly byte[] EmptyData = AeadCiphers.EmptyBytes.Empty;
		/// <summary>SCP control lines end with a line feed.</summary>
		public const string Newline = "\n";
		public static readonly byte[] NewlineBytes = Encoding.ASCII.GetBytes(Newline);
		/// <summary>The line ending sent after terminal input.</summary>
		public const string TerminalLineEnding = "\r\n";

		/// <summary>The major version of the operating system.</summary>
		public static int GetOsMajorVersion() { return Environment.OSVersion.Version.Major; }
	}
}
