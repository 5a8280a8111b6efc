/*
 * Implements the .NET LicenseProvider hook for SSHServer. At runtime, a key already saved in the
 * license context is returned as the license; otherwise a key from RuntimeLicenseHelper is stored
 * into the context for later runs.
 */
using System.ComponentModel;
using AeadCiphers;

namespace nsoftware.RaldaRix{
	internal class SSHServerExtraValues : LicenseProvider{
		public override License GetLicense(LicenseContext context, System.Type type, object instance, bool allowExceptions){
			ByteLicense licenseProvider = null;
			if(context == null) return null;
			if(context.UsageMode == LicenseUsageMode.Runtime){
				string rtkey = null;
				try
				{
					rtkey = context.GetSavedLicenseKey(type, null);
				}
				catch(System.Exception){}

				if(rtkey != null)
				{
					// The key is null-terminated and then encoded with the default code page;
					// instance must be an SSHServer, or the cast throws.
					licenseProvider = new ByteLicense(System.Text.Encoding.Default.GetBytes(rtkey + '\0'));
					((SSHServer)instance).RuntimeLicense = rtkey;
				}
				if(licenseProvider != null) return licenseProvider;
			}
			if(licenseProvider == null)
			{
				string rtkeysig = null;
				int rtkeysiglen = 0;
				try
				{
					rtkeysig = RuntimeLicenseHelper.GetLicenseKey(1, type, ref rtkeysiglen);
				}
				catch(System.Exception){}

				if(rtkeysig != null)
					context.SetSavedLicenseKey(type, rtkeysig);
			}
			return new ByteLicense(null);
		}
	}
}
