/*
 * Supplies licenses for SShell: at runtime it returns a license built from the context's saved key
 * and copies that key to the instance; otherwise it asks RuntimeLicenseHelper for a key, saves it
 * in the context, and returns an empty ByteLicense.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace nsoftware.RaldaRix{
   using AeadCiphers;internal class SShellExtraValues : LicenseProvider{public override License GetLicense(LicenseContext context,Type type,Object instance,bool allowExceptions){
            ByteLicense license=null;
            // A null context yields null and nothing is saved.
            if(context == null){
                return null;
            }

            if(context.UsageMode == LicenseUsageMode.Runtime){
                //some versions of VS throw exceptions when calling GetSavedLicenseKey,so we need to permit them to be silently caught
                String savedKey=null;
                // If reading the saved key throws, savedKey stays null and the key-request path
                // runs.
                try{
                   savedKey=context.GetSavedLicenseKey(type,null);
                   
                }
                catch(Exception){}
                
                if(savedKey!=null){
                	// The key is encoded with the default encoding plus a trailing NUL; the
                	// instance must be an SShell or the cast throws.
                	license=new ByteLicense(Encoding.Default.GetBytes(savedKey+"\0"));
                	((SShell)instance).RuntimeLicense=savedKey;
                }
                
                if(license!=null){
                   return license;
                }
            }
            
            if(license==null){
            	String newKey=null;
                int result=0;
                try{
                   newKey=RuntimeLicenseHelper._rte(63,type,ref result);
                   
                }catch(Exception){}
              
                  if(newKey!=null){
                	  context.SetSavedLicenseKey(type,newKey);
                  }
             }

            // The license returned here carries no bytes, even when a new key was just saved.
            return new ByteLicense(null);
}}}
