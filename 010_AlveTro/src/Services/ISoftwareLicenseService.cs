/*
 * Holds the application license settings and exposes a read-only store count limit.
 */
using AlveTro.Common.Models;

namespace AlveTro.Services
{
    public interface ISoftwareLicenseService
    {
        ApplicationLicenseSettings ApplicationLicense { get; set; }

        int StoreCountLimit { get; }
    }
}
