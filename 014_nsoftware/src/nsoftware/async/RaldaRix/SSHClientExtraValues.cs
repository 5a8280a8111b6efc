/*
 * Supplies license data to SSHClient through the .NET LicenseProvider mechanism. At runtime it
 * first uses a key saved in the license context, wrapping it and copying it to the client's
 * RuntimeLicense. Otherwise it asks a helper for a key, saves it in the context, and returns
 * license data built from null.
 */
using System;
using System.ComponentModel;

namespace nsoftware.@async.RaldaRix {
    internal class SSHClientExtraValues : LicenseProvider {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            FileTransfer.LicenseData rde = null;

            if (context == null)
            {
                // A null context gives no license at all.
                return null;
            }

            // In design-time use the saved-key lookup is skipped.
            if (context.UsageMode == LicenseUsageMode.Runtime)
            {
                string cachedLicense = null;
                try {
                    // A failing lookup is swallowed, so cachedLicense stays null and the helper
                    // path runs.
                    cachedLicense = context.GetSavedLicenseKey(type, null);
                }
                catch (Exception) { }

                if (cachedLicense != null)
                {
                    // The key gets a trailing NUL character before it is encoded to bytes with the
                    // default encoding.
                    rde = new FileTransfer.LicenseData(System.Text.Encoding.Default.GetBytes(cachedLicense + '\0'));
                    ((SSHClient)instance).RuntimeLicense = cachedLicense;
                }

                if (rde != null)
                    return rde;
            }

            if (rde == null)
            {
                string runtimeKey = null;
                int result = 0;
                try {
                    runtimeKey = FileTransfer.LicenseHelper.GetRuntimeKey(92,type, ref result);
                }
                catch (Exception) { }
                if (runtimeKey != null)
                {
                    // Saving the key lets a later runtime call find it through GetSavedLicenseKey.
                    context.SetSavedLicenseKey(type, runtimeKey);
                }
            }

            return new FileTransfer.LicenseData(null);
        }
    }
}
