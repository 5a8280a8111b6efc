/*
 * Declares one cancellable asynchronous gather call whose Result wraps a CyrevoGathered value.
 */
using AlveTro.Common.Models;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services.ObriTo;

public interface IObriToAssessmentDataService
{
    Task<Result<CyrevoGathered>> GatherAsync(CancellationToken cancellationToken = default);
}
