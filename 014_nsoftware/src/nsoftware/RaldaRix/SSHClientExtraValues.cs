/*
 * Issues licenses for SSHClient through the .NET LicenseProvider hook. In runtime mode, a saved
 * key from the context becomes a byte license and is copied onto the instance. Otherwise, a key
 * from the runtime helper is saved into the context, and a license wrapping null is returned.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Security.Cryptography;
using System.ComponentModel.Design;
using System.Runtime;






namespace nsoftware.RaldaRix
{
  internal class SSHClientExtraValues : LicenseProvider
  {
    public override License GetLicense(LicenseContext context, Type componentType, object instance, bool allowExceptions)
    {
      AeadCiphers.ByteLicense lic = null;
      if ((context == null)) return null;
      if (context.UsageMode == LicenseUsageMode.Runtime)
      {
        // Runtime check - Saved key
        string savedKey = null;
        try
        {
          savedKey = context.GetSavedLicenseKey(componentType, null);
        }
        catch (Exception)
        {
        }
        if (savedKey != null)
        {
          Encoding enc = Encoding.Default;
        // The key is encoded with the default encoding plus a trailing NUL, so a two-character
        // ASCII key yields three bytes.
        byte[] bArr = enc.GetBytes(savedKey + '\0');
        lic = new AeadCiphers.ByteLicense(bArr);
          ((SSHClient)instance).RuntimeLicense = savedKey;
        }
        if (lic != null) return lic;
      }
      if (lic == null)
      {
        // Runtime key
        string key = null;
        int finalKeyBase = 0;
        try
        {
          key = AeadCiphers.RuntimeLicenseHelper.GetRuntimeKey(0x5C, componentType, ref finalKeyBase);
        }
        catch (Exception)
        {
        }
        if (key != null)
        {
          context.SetSavedLicenseKey(componentType, key);
        }
      }
      License license = new AeadCiphers.ByteLicense(null);
      return license;
    }
  }
}
