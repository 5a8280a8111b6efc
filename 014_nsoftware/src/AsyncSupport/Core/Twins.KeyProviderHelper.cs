using System;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of KeyProviderHelper.</summary>
	static partial class KeyProviderHelper
	{
		/// <summary>Whether the operating system is a server edition (Windows Server).</summary>
		public static bool IsWindowsServer() { return OperatingSystem.IsWindows() && System.Runtime.InteropServices.RuntimeInformation.OSDescription.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0; }
		/// <summary>The operating system version: major, minor, build.</summary>
		public static int[] GetOSVersion() { Version v = Environment.OSVersion.Version; return new int[] { v.Major, v.Minor, v.Build }; }
	}
}
