namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of ProtocolConstants (RuntimeInfo).</summary>
	partial class ProtocolConstants
	{
		public static byte[] _HJA { get { return _X2E; } }
		public static byte[] _CeC { get { return NewlineBytes; } }
		public static string _z2E { get { return Newline; } }
		public static int _aDc() { return GetOsMajorVersion(); }
		/// <summary>The name of the operating system, for messages about what it lacks.</summary>
		public static string GetOsDescription() { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; }
	}
}
