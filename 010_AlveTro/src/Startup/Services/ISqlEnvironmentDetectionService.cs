using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.Startup.Services
{
    /// <summary>
    /// Business logic 1.3.20 Section G - one pass over everything the setup/repair window needs
    /// to decide what it should present: the local SQL Server instances, SSMS's version,
    /// the Machine Learning prerequisite, and whether any file the wizard is about to
    /// run from scratch is actually there or needs fetching first.
    /// </summary>
    public interface ISqlEnvironmentDetectionService
    {
        /// <summary>
        /// Progress receives status text while detection runs.
        /// </summary>
        Task<SqlEnvironmentInfo> DetectAsync(IProgress<string>? progress = null);
    }
}
