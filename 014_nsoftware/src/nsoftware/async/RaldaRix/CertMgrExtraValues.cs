/*
 * Supplies a component license through the .NET LicenseProvider model. At runtime it first tries a
 * key already saved in the license context and returns a license built from it. Otherwise it asks
 * a helper for a key, saves any key it gets back into the context, and returns an empty license
 * object.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using System.Text;

using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
  #pragma warning disable CS1591

  class CertMgrExtraValues : LicenseProvider {
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
      FileTransfer.LicenseData license = null;
      if (context == null) return null;

      // Only runtime use reads a saved key; design-time use goes straight to fetching and saving
      // one.
      if (context.UsageMode == LicenseUsageMode.Runtime) {
        string key = null;
        try {
          key = context.GetSavedLicenseKey(type, (Assembly)null);
        }
        catch (Exception) {
        }

        if (key != null) {
          // The key is encoded with the system default code page plus a trailing NUL, and instance
          // must be a CertMgr or the cast throws.
          license = new FileTransfer.LicenseData(Encoding.Default.GetBytes(key + "\0"));
          ((CertMgr)instance).RuntimeLicense = key;
        }

        if (license != null) return license;
      }

      if (license == null) {
        String key = null;
        int flags = 0;

        try {
          key = FileTransfer.LicenseHelper._NyD(57, type, ref flags);
        }
        catch (Exception) {
        }

        if (key != null) context.SetSavedLicenseKey(type, key);
      }

      return new FileTransfer.LicenseData(null);
    }
  }
}
