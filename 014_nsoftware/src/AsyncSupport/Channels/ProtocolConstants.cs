namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of ProtocolConstants (RuntimeInfo).</summary>
	partial class ProtocolConstants
	{
		/// <summary>The name of the operating system, for messages about what it lacks.</summary>
		public static string GetOsDescription() { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; }
	}
}
