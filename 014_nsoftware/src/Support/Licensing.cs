using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using nsoftware.RaldaRix;

namespace AeadCiphers
{
	/// <summary>
	/// The runtime-licence checks of the components. The vendor's key format and check algorithm
	/// are not part of this source, and no key may be made up, so no key passes: every check
	/// refuses with the component's licence error, and the key look-ups find no installed
	/// development licence. Calls that need a licence (the runtime check, FIPS mode) therefore
	/// fail; the informational calls (licence info, node id) still answer. The aliases (_rte,
	/// _lIB, _xwD, _qIb, _kG, ...) are the names some components use for the same calls.
	/// </summary>
	internal static class RuntimeLicenseHelper
	{
		/// <summary>The RaldaRixException code of a refused licence.</summary>
		public const int LicenseErrorCode = 9000;

		/// <summary>Set by RaldaRix.CheckLicense when the caller is the NuGet core package.</summary>
		public static bool NuGetCore;

		/// <summary>The product code sent with the licensing page address.</summary>
		public static string ProductCode = "RXN";

		private static string editionAndPlatform = "";

		private static string Name(Type type) { return type == null ? "RaldaRix" : type.Name; }

		/// <summary>
		/// The error every refused check throws: the licence error code and a message naming the
		/// component and its product id.
		/// </summary>
		public static RaldaRixException LicenseError(int productId, Type type)
		{
			string message = Name(type) + ": no valid runtime license. A runtime license key is required, and none is accepted by this build (product " + productId + ").";
			return new RaldaRixException(LicenseErrorCode, message, Name(type));
		}

		#region runtime key check (always refuses)
		/// <summary>
		/// Checks a runtime key. No key format is known here, so every key, including an empty
		/// one, is refused.
		/// </summary>
		public static void CheckRuntimeLicense(int productId, Type type, string rtk)
		{
			throw LicenseError(productId, type);
		}

		public static void CheckRuntimeKey(int productId, Type type, string rtk) { CheckRuntimeLicense(productId, type, rtk); }
		public static void ValidateRuntimeLicense(int productId, Type type, string rtk) { CheckRuntimeLicense(productId, type, rtk); }
		public static void _lIB(int productId, Type type, string rtk) { CheckRuntimeLicense(productId, type, rtk); }

		/// <summary>
		/// Validates the installed development licence. None is installed, so the code stays 0
		/// and the call throws; RaldaRix.CheckLicense turns that into its licence prompt.
		/// </summary>
		public static void ValidateLicense(int productId, Type type, ref int code, ref string nodeId, bool quiet)
		{
			code = 0;
			throw LicenseError(productId, type);
		}
		#endregion

		#region key look-ups (no development licence is installed)
		/// <summary>
		/// Derives a runtime key from the development licence installed on this machine. No
		/// licence store exists here, so nothing is found: the status is set to 1 and null is
		/// returned.
		/// </summary>
		public static string GetRuntimeLicense(int productId, Type type, ref int status)
		{
			status = 1;
			return null;
		}

		public static string GetRuntimeKey(int productId, Type type, ref int status) { return GetRuntimeLicense(productId, type, ref status); }
		public static string GetRuntimeLicenseKey(int productId, Type type, ref int status) { return GetRuntimeLicense(productId, type, ref status); }
		public static string ReferenceLicense(int productId, Type type, ref int status) { return GetRuntimeLicense(productId, type, ref status); }
		public static string GetLicenseKey(int productId, Type type, ref int status) { return GetRuntimeLicense(productId, type, ref status); }
		public static string ReadLicense(int productId, Type type, ref int status) { return GetRuntimeLicense(productId, type, ref status); }
		public static string _rte(int productId, Type type, ref int status) { return GetRuntimeLicense(productId, type, ref status); }
		#endregion

		#region information
		/// <summary>
		/// Describes the licence state for Config("LicenseInfo"); it answers without a valid key.
		/// </summary>
		public static string GetLicenseInfo(int productId, Type type, string rtk, string extra)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("Product: ").Append(Name(type)).Append(" (id ").Append(productId).Append(")\r\n");
			sb.Append("Development license: none installed\r\n");
			sb.Append("Runtime key: ").Append(string.IsNullOrEmpty(rtk) ? "not set" : "set, not accepted (no runtime key passes in this build)").Append("\r\n");
			sb.Append("Node ID: ").Append(MachineIdentity.GetNodeId());
			if (editionAndPlatform.Length > 0) sb.Append("\r\nEdition/platform: ").Append(editionAndPlatform);
			if (!string.IsNullOrEmpty(extra)) sb.Append("\r\n").Append(extra);
			return sb.ToString();
		}

		public static string _xwD(int productId, Type type, string rtk, string extra) { return GetLicenseInfo(productId, type, rtk, extra); }

		/// <summary>Records the edition/platform tag reported in the licence information.</summary>
		public static void SetEditionAndPlatform(string value) { editionAndPlatform = value ?? ""; }
		public static void _qIb(string value) { SetEditionAndPlatform(value); }

		/// <summary>
		/// Reports a licence message. The engine has no user interface, so the message is written
		/// to the trace output and the answer is Cancel.
		/// </summary>
		public static int ShowMessage(string text, string caption, MessageButtons buttons)
		{
			System.Diagnostics.Trace.WriteLine(caption + ": " + text);
			return (int)DialogAnswer.Cancel;
		}
		#endregion

		#region FIPS mode (a licensed setting)
		/// <summary>
		/// FIPS-compliant mode is a licensed setting: the runtime key is checked first, and since
		/// no key passes the setting is refused with the licence error.
		/// </summary>
		public static void ApplyFipsSetting(string rtk)
		{
			throw LicenseError(0, null);
		}

		public static void ApplyFipsMode(string rtk) { ApplyFipsSetting(rtk); }
		public static void EnableFips(string rtk) { ApplyFipsSetting(rtk); }
		public static void EnableFipsMode(string rtk) { ApplyFipsSetting(rtk); }
		public static void CheckFipsLicense(string rtk) { ApplyFipsSetting(rtk); }
		public static void _kG(string rtk) { ApplyFipsSetting(rtk); }
		#endregion
	}

	/// <summary>
	/// The machine's node id, reported by Config("NodeID") and in the licence information: a
	/// hash of the machine name and the hardware addresses of its network interfaces.
	/// </summary>
	internal static class MachineIdentity
	{
		private static string nodeId;

		public static string GetNodeId()
		{
			if (nodeId != null) return nodeId;
			StringBuilder source = new StringBuilder(Environment.MachineName);
			try
			{
				IEnumerable<string> macs = NetworkInterface.GetAllNetworkInterfaces()
					.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.Select(n => n.GetPhysicalAddress().ToString())
					.Where(a => a.Length > 0)
					.OrderBy(a => a, StringComparer.Ordinal);
				foreach (string mac in macs) source.Append('|').Append(mac);
			}
			catch (NetworkInformationException) { }
			catch (PlatformNotSupportedException) { }
			byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source.ToString()));
			nodeId = Convert.ToHexString(hash, 0, 8);
			return nodeId;
		}

		public static string _xoA() { return GetNodeId(); }
	}

	/// <summary>
	/// The licence object the components' LicenseProviders hand to LicenseManager. It only
	/// carries the saved key bytes; the check itself is RuntimeLicenseHelper's.
	/// </summary>
	internal class ByteLicense : License
	{
		private byte[] key;

		public ByteLicense(byte[] key)
		{
			this.key = key;
		}

		public override string LicenseKey
		{
			get { return key == null ? "" : Encoding.Default.GetString(key).TrimEnd('\0'); }
		}

		public override void Dispose()
		{
			key = null;
		}
	}

	/// <summary>
	/// A runtime licence context used while a component validates under a web-style host: saved
	/// keys are kept per type for the life of the context.
	/// </summary>
	internal class RuntimeLicenseContext : LicenseContext
	{
		private readonly Dictionary<Type, string> savedKeys = new Dictionary<Type, string>();

		public override LicenseUsageMode UsageMode { get { return LicenseUsageMode.Runtime; } }

		public override string GetSavedLicenseKey(Type type, System.Reflection.Assembly resourceAssembly)
		{
			lock (savedKeys) return savedKeys.TryGetValue(type, out string key) ? key : null;
		}

		public override void SetSavedLicenseKey(Type type, string key)
		{
			lock (savedKeys) savedKeys[type] = key;
		}
	}

	/// <summary>Marks a component that exposes the standard component API (SFTPClient).</summary>
	public interface IComponentApi { }

	/// <summary>Marks the SSHServer component's control surface.</summary>
	public interface ISSHServerControl { }

	/// <summary>The CertMgr component: it receives the certificate-manager events.</summary>
	public interface ICertMgrCore : ICertManagerEvents { }
}
