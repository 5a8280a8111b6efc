using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    /// <summary>
    /// Posts one fire-and-forget telemetry record per strategy execution to
    /// the remote reporting endpoint. Tracking failures are swallowed inside
    /// the implementation — callers can invoke this without a try/catch and
    /// it never throws back into the calling path. Admin-execution exemption
    /// is applied internally: when the running user is a Remote Admin, the
    /// call is a no-op.
    /// </summary>
    public interface IStrategyExecutionTrackingService
    {
        /// <returns>
        /// The recorded <c>StrategyExecutionLog</c> row id when the server returned one
        /// (so callers can attach detail children via <c>IStrategyExecutionDetailService</c>);
        /// <c>null</c> when tracking was swallowed, the user is exempt, or the response
        /// did not carry an id.
        /// </returns>
        /// <param name="triggerSource">
        /// How the run started — "Manual" or a schedule name (e.g. "Scheduled"). Null defaults to
        /// "Manual" server-side; scheduled runs must pass it so they aren't miscast as manual.
        /// </param>
        /// <param name="secondsSinceLastRun">The schedule's configured interval in seconds; only meaningful for scheduled runs.</param>
        Task<int?> PostExecutionAsync(
            string strategyName,
            DateTime executionStart,
            DateTime executionEnd,
            List<StrategyProcessingStepResult> results,
            bool wasSuccessful,
            string? terminationReason,
            List<StrategyExecutionStoreSummaryDto> summaries,
            string? triggerSource = null,
            int? secondsSinceLastRun = null);
    }
}
