namespace FileTransfer
{
	/// <summary>The runtime-key look-up the async CertMgr's licence provider calls.</summary>
	internal static partial class LicenseHelper
	{
		/// <summary>A runtime key from the installed development licence: none is installed, so null.</summary>
		public static string _NyD(int productId, System.Type type, ref int status) { return AeadCiphers.RuntimeLicenseHelper.GetRuntimeKey(productId, type, ref status); }
	}
}
