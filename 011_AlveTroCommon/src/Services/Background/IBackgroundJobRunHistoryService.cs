/*
 * Declares appending run history records and reading recent ones, at most max (100 by default),
 * optionally for one job type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Services.Background;

public interface IBackgroundJobRunHistoryService
{
    Task AppendAsync(BackgroundJobRunHistoryRecord record, CancellationToken ct = default);
    Task<IReadOnlyList<BackgroundJobRunHistoryRecord>> GetRecentAsync(int max = 100, BackgroundJobType? jobType = null, CancellationToken ct = default);
}
