/*
 * Supplies licenses to the .NET LicenseManager for the SFTPServer component. At runtime a key
 * saved in the context is wrapped in a ByteLicense and copied to the component's RuntimeLicense.
 * Without one, RuntimeLicenseHelper supplies a key, which is saved into the context, and an empty
 * ByteLicense is returned.
 */
using System;

namespace nsoftware.RaldaRix {
  internal class SFTPServerExtraValues : System.ComponentModel.LicenseProvider {
    public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, System.Type type, object instance, bool allowExceptions) {
      AeadCiphers.ByteLicense lic = null;
      if(context == null) {
        return null;
      }
      if(context.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
        string licText = null;
        try {
          licText = context.GetSavedLicenseKey(type, null);
        }
        catch(Exception) {}
        if(licText != null) {
          // The key text gets a trailing NUL before conversion with the system default encoding.
          lic = new AeadCiphers.ByteLicense((System.Text.Encoding.Default.GetBytes(licText + "\0")));
          ((SFTPServer)(instance)).RuntimeLicense = licText;
        }
        if(lic != null) {
          return lic;
        }
      }
      if(lic == null) {
        string licText = null;
        int outFlags = 0;
        try {
          licText = AeadCiphers.RuntimeLicenseHelper.GetRuntimeLicenseKey(74, type, ref outFlags);
        }
        catch(Exception) {}
        if(licText != null) {
          context.SetSavedLicenseKey(type, licText);
        }
      }
      return new AeadCiphers.ByteLicense(null);
    }
  }
}
