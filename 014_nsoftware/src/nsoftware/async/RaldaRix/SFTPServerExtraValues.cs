/*
 * Supplies licenses for SFTPServer through component-model licensing. At runtime it first reads a
 * key saved in the license context, wraps it as a null-terminated byte buffer and copies it onto
 * the SFTPServer instance. Otherwise it asks LicenseHelper for a key and saves it into the
 * context.
 */
using System;
using System.Text;
using System.ComponentModel;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	internal  class SFTPServerExtraValues : LicenseProvider {
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
			{
				FileTransfer.LicenseData license = null;

				if (context == null)
					return null;

				if (context.UsageMode == LicenseUsageMode.Runtime) {
					String licResult = null;
					try { licResult = context.GetSavedLicenseKey(type, null); }
					catch (Exception) { licResult = null; }
					if (licResult != null) {
						// The instance must be an SFTPServer, or this cast throws.
						license = new FileTransfer.LicenseData(System.Text.Encoding.Default.GetBytes(licResult + "\0"));
						((SFTPServer)instance).RuntimeLicense = licResult;
					}
					if (license != null)
						return license;
				}
				if (license == null) {
					String licResult = null;
					int licResultLength = 0;
					// Any exception from the helper leaves licResult null, so nothing is saved.
					try { licResult = FileTransfer.LicenseHelper.GetLicenseKey(74, type, ref licResultLength); }
					catch (Exception) { licResult = null; }
					if (licResult != null) {
						context.SetSavedLicenseKey(type, licResult);
					}
				}
				// Returned whether or not the helper produced a key.
				return new FileTransfer.LicenseData(null);
			}
		}
	}
}
