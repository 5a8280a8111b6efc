using System;
using AeadCiphers;
using ScpIO;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of LicenseChecker.</summary>
	partial class LicenseChecker
	{
		public static byte[] EmptyHostKey { get { return Empty; } }
		public static byte[] InitialState { get { return DefaultBuffer; } }
		public static bool IsFipsMode { get { return FipsMode; } set { FipsMode = value; } }
		public static bool IsLimited { get { return FipsMode; } set { FipsMode = value; } }
		public static bool IsRestricted { get { return FipsMode; } set { FipsMode = value; } }
		public static bool LimitDhKeySize { get { return LimitDhGroupSize; } set { LimitDhGroupSize = value; } }
		public static byte[] ZeroIv { get { return Empty; } }
			public static byte[] CrLf { get { return DefaultNewline; } }
		public static byte[] EmptyData { get { return Empty; } }
		/// <summary>Whether the internal TLS implementation is used (SSLProvider 1 needs the system one).</summary>
		public static bool _46c = true;
		/// <summary>The process-wide answer of the TLS 1.3 platform check: -1 until it is computed.</summary>
		public static int _6jE = -1;
		public static bool GssapiSupported { get { return _5rC; } }
		public static bool IsGssapiAvailable() { return _pNE(); }
}
}
