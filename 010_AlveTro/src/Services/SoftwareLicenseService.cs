/*
 * Tracks the store count limit and manages the SoftwareLicense.dat file under the application's
 * common data path. Setting ApplicationLicense deletes any existing file, logging rather than
 * rethrowing a delete failure, then adopts a non-null value's store count; reading it resets the
 * limit to 99999 and returns null.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

public class SoftwareLicenseService : ISoftwareLicenseService
{
    private ILogger<SoftwareLicenseService> logger;
    private readonly string softwarelicensefilename;

    private int storeCountLimit;

    public SoftwareLicenseService(ILogger<SoftwareLicenseService> logger)
    {
        this.logger = logger;
        softwarelicensefilename = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro), "SoftwareLicense.dat");
        storeCountLimit = 99999;       
    }

    public int StoreCountLimit
    {
        get
        {
            return storeCountLimit;
        }
        set
        {
            // Values of 1 or less clamp to 1, so 0 or -5 both become 1; larger values are kept as
            // given.
            storeCountLimit = value <= 1 ? 1 : value;
        }
    }

    public ApplicationLicenseSettings ApplicationLicense
    {
        get
        {
            StoreCountLimit = 99999;          
            return null;
        }
        set
        {
            if (File.Exists(softwarelicensefilename))
            {
                try
                {
                    logger.LogInformation("Deleting old license");
                    File.Delete(softwarelicensefilename);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error deleting old license");
                }
            }
            if (value != null)
            {
                // Goes through the StoreCountLimit setter, so the clamp to at least 1 applies here
                // too.
                StoreCountLimit = value.StoreCount;
                logger.LogInformation("Writing new license to " + softwarelicensefilename);                
            }          
        }
    }
}
