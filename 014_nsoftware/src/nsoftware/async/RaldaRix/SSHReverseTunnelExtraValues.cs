/*
 * Supplies licenses to .NET component licensing for SSHReverseTunnel: at runtime it uses a key
 * saved in the license context, otherwise it looks up a key and saves it into the context.
 */
namespace nsoftware.@async.RaldaRix{
using System;
using System.ComponentModel;
using System.Text;

internal class SSHReverseTunnelExtraValues : LicenseProvider {
  public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
    FileTransfer.LicenseData license = null;
    if (context == null)
      return null;
    if (context.UsageMode == LicenseUsageMode.Runtime) {
      string saved = null;
      try {
        saved = context.GetSavedLicenseKey(type, null);
      } catch (Exception) { 
        // fine to not have a saved key
      }
      if (saved != null) {
        // The saved key gets a trailing NUL byte before encoding, and instance must be an
        // SSHReverseTunnel or the cast throws.
        license = new FileTransfer.LicenseData(System.Text.Encoding.Default.GetBytes(saved + "\0"));
        ((SSHReverseTunnel)instance).RuntimeLicense = saved;
      }
      if (license != null)
        return license;
    }
    if (license == null) {
      string key = null;
      int result = 0;
      try {
        // Lookup errors are swallowed, leaving key null so nothing is saved.
        key = FileTransfer.LicenseHelper.GetLicenseKey(19, type, ref result);
      } catch (Exception) {
      }
      if (key != null) {
        context.SetSavedLicenseKey(type, key);
      }
    }
    return new FileTransfer.LicenseData(null);
  }
}
}
