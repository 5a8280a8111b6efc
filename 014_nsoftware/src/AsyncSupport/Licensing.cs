using System;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>
	/// The async components' runtime-licence calls. They are the sync half's RuntimeLicenseHelper
	/// under the names the async components use, so they refuse alike: every key check throws the
	/// licence error (code 9000), no installed development licence is found, and FIPS mode, a
	/// licensed setting, is refused. Only the informational calls answer.
	/// </summary>
	internal static partial class LicenseHelper
	{
		/// <summary>
		/// Checks a runtime key: every key, and no key, is refused with the licence error of the
		/// sync half (code 9000, the same message), thrown as the async components' exception type
		/// so their callers catch the one exception type the component documents.
		/// </summary>
		public static void ValidateRuntimeKey(int productId, Type type, string rtk) { throw LicenseError(productId, type); }
		public static void CheckRuntimeKey(int productId, Type type, string rtk) { throw LicenseError(productId, type); }
		public static void CheckRuntimeLicense(int productId, Type type, string rtk) { throw LicenseError(productId, type); }

		private static nsoftware.async.RaldaRix.RaldaRixException LicenseError(int productId, Type type)
		{
			nsoftware.RaldaRix.RaldaRixException refusal = RuntimeLicenseHelper.LicenseError(productId, type);
			return new nsoftware.async.RaldaRix.RaldaRixException(refusal.Code, refusal.Message, refusal.Source);
		}

		public static string GetRuntimeKey(int productId, Type type, ref int status) { return RuntimeLicenseHelper.GetRuntimeLicense(productId, type, ref status); }
		public static string GetRuntimeLicense(int productId, Type type, ref int status) { return RuntimeLicenseHelper.GetRuntimeLicense(productId, type, ref status); }
		public static string GetLicenseKey(int productId, Type type, ref int status) { return RuntimeLicenseHelper.GetRuntimeLicense(productId, type, ref status); }
		public static string ReadLicenseKey(int productId, Type type, ref int status) { return RuntimeLicenseHelper.GetRuntimeLicense(productId, type, ref status); }
		/// <summary>The key of the installed development licence the licence providers save: none is installed.</summary>
		public static string RequestLicenseKey(int productId, Type type, ref int status) { return RuntimeLicenseHelper.GetRuntimeLicense(productId, type, ref status); }
		public static string GetProductKey(int productId, Type type, ref int status) { return RuntimeLicenseHelper.GetRuntimeLicense(productId, type, ref status); }

		public static string GetLicenseInfo(int productId, Type type, string rtk, string extra) { return RuntimeLicenseHelper.GetLicenseInfo(productId, type, rtk, extra); }

		public static void ApplyFipsSetting(string rtk) { RuntimeLicenseHelper.ApplyFipsSetting(rtk); }
		public static void EnableFips(string rtk) { RuntimeLicenseHelper.ApplyFipsSetting(rtk); }
		public static void CheckFipsLicense(string rtk) { RuntimeLicenseHelper.ApplyFipsSetting(rtk); }
	}

	/// <summary>
	/// Platform constants of the async engine and the base of its certificate providers: the
	/// sync half's EmptyBytes. Its licence questions answer that no machine-wide licence is
	/// present, so the components go on to the runtime-key check, which refuses.
	/// </summary>
	internal partial class LicenseChecker : EmptyBytes
	{
		public LicenseChecker() { }
		public LicenseChecker(object syncRoot) : base(syncRoot) { }

		/// <summary>Whether a machine-wide licence lets the component skip its key check: never here.</summary>
		public static bool IsLicensed() { return false; }
		public static bool IsRuntimeLicensed() { return false; }
	}

	/// <summary>The licence object the async components' providers hand to LicenseManager.</summary>
	internal class LicenseData : ByteLicense
	{
		public LicenseData(byte[] key) : base(key) { }
	}

	/// <summary>The machine's node id: the sync half's MachineIdentity.</summary>
	internal static class NodeIdProvider
	{
		public static string GetNodeId() { return MachineIdentity.GetNodeId(); }
	}

	/// <summary>The runtime licence context of the async components: the sync half's.</summary>
	internal class RuntimeLicenseContext : AeadCiphers.RuntimeLicenseContext
	{
	}
}
