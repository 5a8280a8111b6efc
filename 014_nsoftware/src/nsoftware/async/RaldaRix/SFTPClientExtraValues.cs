/*
 * Supplies licenses for SFTPClient to the .NET component licensing system. At runtime it reads a
 * key saved in the license context, wraps it in FileTransfer.LicenseData and copies it to the
 * instance's RuntimeLicense. When no saved key is used, it requests one from
 * FileTransfer.LicenseHelper, stores it in the context, and returns a LicenseData built from null.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace nsoftware.@async.RaldaRix {
    internal class SFTPClientExtraValues : LicenseProvider {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            FileTransfer.LicenseData licenseDesigner = null;
            // Without a context there is nowhere to read or save a key, so null is returned.
            if (context == null) {
                return null;
            }
            // interop only needs to support design time and runtime.
            if (context.UsageMode == LicenseUsageMode.Runtime) {
                string license = null;
                try {
                    license = context.GetSavedLicenseKey(type, null);
                }
                catch (Exception) { }
                if (license != null) {
                    // A '\0' is appended before encoding with the platform default encoding, so
                    // the bytes end in a zero terminator.
                    licenseDesigner = new FileTransfer.LicenseData(Encoding.Default.GetBytes(license + "\0"));
                    ((SFTPClient)instance).RuntimeLicense = license;
                }
                if (licenseDesigner != null) {
                    return licenseDesigner;                  
                }
            }
            // Reached outside runtime, or at runtime when no key was saved. If the request throws,
            // key stays null and nothing is saved.
            if (licenseDesigner == null) {
                string key = null;
                int opcode = 0;
                try
                {
                    key = FileTransfer.LicenseHelper.RequestLicenseKey(17, type, ref opcode);
                }
                catch (Exception) { }
                if (key != null) {
                     context.SetSavedLicenseKey(type, key);
                }
            }
            return new FileTransfer.LicenseData(null);
        }
    }
}
