/*
 * Supplies a component license through the .NET LicenseProvider mechanism, reading a saved key at
 * runtime and otherwise fetching one through LicenseHelper to save in the context.
 */
using System;
using System.ComponentModel;

namespace nsoftware.async.RaldaRix {
  using FileTransfer;

  internal class SSHServerExtraValues : LicenseProvider {
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
      LicenseData license = null;

      // With no context there is nowhere to read or save a key, so no license is returned.
      if (context == null)
        return null;

      if ((context.UsageMode == LicenseUsageMode.Runtime)) {
        String key = null;

        try { key = context.GetSavedLicenseKey(type, null); }
        catch (Exception) { }
        if (key != null) {
          // The key is encoded with the system default encoding plus a trailing NUL before being
          // wrapped, and is also stored on the SSHServer instance.
          license = new LicenseData(System.Text.Encoding.Default.GetBytes(key + "\0"));
          ((SSHServer)instance).RuntimeLicense = key;
        }

        if (license != null)
          return license;
      }

      if (license == null) {
        String key = null;
        int retcode = 0;

        try { key = LicenseHelper.ReadLicenseKey(73, type, ref retcode); }
        catch (Exception) { }
        if (key != null)
          context.SetSavedLicenseKey(type, key);
      }

      return new LicenseData(null);
    }
  }
}
