/*
 * Declares one cancellable asynchronous sync call whose task yields an int count.
 */
using AlveTro.Common.Models;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services.Training;

public interface ITrainingContentSyncService
{
    Task<int> SyncAsync(CancellationToken cancellationToken = default);
}
