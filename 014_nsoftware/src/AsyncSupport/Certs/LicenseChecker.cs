namespace FileTransfer
{
	/// <summary>
	/// The rest of LicenseChecker the async engine reads: byte and path constants and platform
	/// and FIPS settings, each the sync half's EmptyBytes member of the same role. Its licence
	/// questions answer as IsLicensed does: no licence lets a component skip its key check.
	/// </summary>
	internal partial class LicenseChecker
	{
		// ---------- licence (always refused) ----------

		/// <summary>Whether the build is licensed in advance, so a component may skip its key check: never here.</summary>
		public static bool IsPreLicensed() { return false; }

		/// <summary>Whether a component may skip its runtime-key check: never here.</summary>
		public static bool SkipLicenseCheck() { return false; }

		// ---------- bytes ----------

		public static byte[] EmptyData { get { return Empty; } }
		public static byte[] EmptyBuffer { get { return Value; } }
		public static byte[] EmptyValue { get { return Empty; } }
		public static byte[] EmptyHostKey { get { return Empty; } }
		public static byte[] DefaultValue { get { return Empty; } }
		public static byte[] ZeroIv { get { return Empty; } }
		public static byte[] InitialState { get { return DefaultBuffer; } }
		public static byte[] DefaultInputHeader { get { return DefaultEncoding; } }
		public static byte[] DefaultOutputHeader { get { return DefaultNewline; } }

		/// <summary>CR LF.</summary>
		public static byte[] CrLf { get { return DefaultServerEol; } }
		public static byte[] DefaultRemoteEncodedPath { get { return DefaultServerEol; } }
		public static byte[] _SUA { get { return DefaultServerEol; } }

		/// <summary>This machine's line end.</summary>
		public static byte[] DefaultLocalEncodedPath { get { return LocalEol; } }
		public static byte[] _coc { get { return LocalEol; } }

		/// <summary>LF.</summary>
		public static byte[] _RsB { get { return Newline; } }

		// ---------- paths ----------

		/// <summary>The remote root and path separator, "/".</summary>
		public static string PathRoot { get { return RemotePathSeparator; } }
		public static string PathSeparator { get { return RemotePathSeparator; } }
		public static string RootPath { get { return RemotePathSeparator; } }
		public static string Slash { get { return RemotePathSeparator; } }
		public static string _5hC { get { return RemotePathSeparator; } }

		// ---------- platform and FIPS settings ----------

		public static bool IsFipsMode { get { return FipsMode; } }
		public static bool IsLimited { get { return FipsMode; } }
		public static bool IsRestricted { get { return FipsMode; } }
		public static bool LimitDhKeySize { get { return LimitDhGroupSize; } }

		/// <summary>Whether GSSAPI (Kerberos) authentication is offered: on Windows.</summary>
		public static bool GssapiSupported { get { return GssapiWithMicAvailable; } }
		public static bool IsGssapiAvailable() { return IsWindows(); }

		/// <summary>Whether the platform security API, the TLS provider SSLProvider 1 selects, is available: on Windows.</summary>
		public static bool _46c { get { return GssapiWithMicAvailable; } }

		/// <summary>Whether this Windows version supports TLS 1.3 in the platform provider: -1 until checked, then 0 or 1.</summary>
		public static int _6jE = -1;
	}
}
