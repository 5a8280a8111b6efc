/*
 * Supplies the SSHPlex license through the .NET LicenseProvider mechanism: at runtime a key saved
 * in the context is wrapped as license data and stored on the instance, otherwise a key is looked
 * up and saved into the context.
 */
using System;
using System.ComponentModel;
using nsoftware.@async.RaldaRix;

#pragma warning restore 1591

namespace nsoftware.@async.RaldaRix {


    class SSHPlexExtraValues : LicenseProvider
    {
        public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            FileTransfer.LicenseData lic = null;
            if (context == null) return null;
            if (context.UsageMode == LicenseUsageMode.Runtime) {
                string licSource = null;
                // Any failure reading the saved key is ignored and leaves licSource null.
                try { licSource = context.GetSavedLicenseKey(type, null); } catch (Exception) { }

                if (licSource != null) {
                    // The key gets a terminating null character before being encoded with the
                    // system default encoding.
                    lic = new FileTransfer.LicenseData(System.Text.Encoding.Default.GetBytes(licSource + "\0"));
                    ((SSHPlex)instance).RuntimeLicense = licSource;
                }
                if (lic != null) return lic;
            }
            if (lic == null) {
                string licSource = null;
                int keyStatus=0;
                try { licSource = FileTransfer.LicenseHelper.GetLicenseKey(20, type, ref keyStatus); } catch (Exception) { }
                if (licSource != null)
                    context.SetSavedLicenseKey(type, licSource);
            }


            // Reached whenever no saved runtime key was returned, including after a lookup.
            return new FileTransfer.LicenseData(null);
        }
    }
}
