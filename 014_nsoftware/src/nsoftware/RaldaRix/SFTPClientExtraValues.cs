/*
 * Supplies SFTPClient licenses through the .NET LicenseProvider model, preferring a key saved in
 * the licensing context at runtime.
 */
using nsoftware.RaldaRix;
using System;
using System.Text;
using System.ComponentModel;

namespace nsoftware.RaldaRix {
  internal class SFTPClientExtraValues : LicenseProvider {
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
      License l = null;
      // A null context returns no license; every other path returns a ByteLicense.
      if (context == null) {
        return null;
      }
      if ((context.UsageMode == LicenseUsageMode.Runtime)) {
        string licenseKey = null;
        try { licenseKey = context.GetSavedLicenseKey(type, null); } catch (Exception) { }
        if (licenseKey != null) {
          // The key is NUL-terminated before encoding and also copied onto the instance, which
          // must be an SFTPClient or the cast throws.
          l = new AeadCiphers.ByteLicense(Encoding.Default.GetBytes(licenseKey + "\0"));
          ((SFTPClient)instance).RuntimeLicense = licenseKey;
        }
        if (l != null)
          return l;
      }
      if ((l == null)) {
        string licenseKey = null;
        int isUserKey = 0;
        try { licenseKey = AeadCiphers.RuntimeLicenseHelper.ReferenceLicense(17, type, ref isUserKey); } catch (Exception) { }
        if (licenseKey != null) {
          // A looked-up key is only saved for later; this call still returns an empty license.
          context.SetSavedLicenseKey(type, licenseKey);
        }
      }
      return new AeadCiphers.ByteLicense(null);
    }
  }
}
