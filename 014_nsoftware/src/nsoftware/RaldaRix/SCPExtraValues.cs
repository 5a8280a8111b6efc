/*
 * Supplies component licenses: at run time a saved key is wrapped as bytes and handed to the
 * instance; otherwise a key from the helper is saved into the context and an empty license is
 * returned.
 */
using System;
using System.ComponentModel;
using AeadCiphers;

namespace nsoftware.RaldaRix {
	internal class SCPExtraValues : LicenseProvider {
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
			ByteLicense license = null;
			if (context == null)
				return null;
			if (context.UsageMode == LicenseUsageMode.Runtime) {
				string key = null;
				try {
					key = context.GetSavedLicenseKey(type, null);
				}
				catch (Exception) {}
				if (key != null) {
					// A trailing null character is appended before encoding, so the license bytes
					// end in a zero byte.
					license = new ByteLicense(System.Text.Encoding.Default.GetBytes(key+"\0"));
					((SCP)instance).RuntimeLicense = key;
				}
				if (license != null)
					return license;
			}
			if (license == null) {
				string runtimeKey = null;
				int platform = 0;
				try {
					runtimeKey = RuntimeLicenseHelper.GetRuntimeKey(18, type, ref platform);
				}
				catch (Exception) {}
				// If the lookup threw or gave null, the context is left unchanged.
				if (runtimeKey != null)
					context.SetSavedLicenseKey(type, runtimeKey);
			}
			return new ByteLicense(null);
		}
	}
}
