using System;
using System.ComponentModel;
using AeadCiphers;

namespace nsoftware.RaldaRix
{
	// Declare embedded license for extra class in RaldaRix.SSHPlex.
	class SSHPlexExtraValues : LicenseProvider {
		/// <summary>
		/// Returns null only when there is no context; otherwise it always returns a license, and
		/// at run time that license is built from the saved key.
		/// </summary>
		public override License GetLicense(LicenseContext context, Type type, Object instance, bool allowExceptions) {
			License license = null;

			if (context == null) {
				return null;
			}

			// At run time the key saved into the host at design time is the source of the license.
			if (context.UsageMode == LicenseUsageMode.Runtime) {
				// Check for saved license key.
				string key = null;
				try {
					// A failed lookup is swallowed and treated the same as no saved key.
					key = context.GetSavedLicenseKey(type, null);
				}
				catch (Exception) {}
				if (key != null) {
					// The key is passed on as bytes with a trailing null terminator appended.
					license = new ByteLicense(System.Text.Encoding.Default.GetBytes(key + "\0"));
					((SSHPlex)instance).RuntimeLicense = key;
				}
				if (license != null) {
					return license;
				}
			}
			// Save license key in case instance is serialized and deserialized in designer.
			if (license == null) {
				// This runs at design time, and at run time when no saved key was found.
				string key = null;
				int len = 0;
				try {
					key = RuntimeLicenseHelper.ReadLicense(20, type, ref len);
				}
				catch (Exception) {}
				if (key != null) {
					// The key is stored only when one was read; a read failure leaves the context
					// unchanged.
					context.SetSavedLicenseKey(type, key);
				}
			}

			License ret = new ByteLicense(null);
			return ret;
		}
	}
}
