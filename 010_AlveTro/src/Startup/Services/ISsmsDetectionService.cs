using System.Threading.Tasks;

namespace AlveTro.Startup.Services;

/// <summary>
/// Detects whether SSMS is installed and whether the installed version is current
/// enough for this release. Business logic 1.3.20 Section F.3.5.
/// </summary>
public interface ISsmsDetectionService
{
    /// <summary>
    /// Returns the SSMS version state; Unknown when detection could not tell.
    /// </summary>
    Task<SsmsInfo> DetectAsync();
}
