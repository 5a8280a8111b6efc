using AlveTro.Common.Services.Background;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.Services.Headless
{
    /// <summary>
    /// Headless implementation of <see cref="IHeadlessProgressReporter"/>.
    /// Logs the progress AND writes it into the BackgroundJobStatus row
    /// (jobType, phase, current, total), throttled to one DB write per second
    /// unless a new phase is reported.
    /// </summary>
    public sealed class DbHeadlessProgressReporter : IHeadlessProgressReporter
    {
        private readonly IBackgroundJobStatusService statusService;
        private readonly BackgroundJobType jobType;
        private readonly LogHeadlessProgressReporter logReporter;

        public DbHeadlessProgressReporter(
            IBackgroundJobStatusService statusService,
            BackgroundJobType jobType,
            ILogger logger)
        {
            this.statusService = statusService;
            this.jobType = jobType;
            this.logReporter = new LogHeadlessProgressReporter(logger);
        }

        /// <summary>
        /// These hold only the latest values; a write sends whatever is current at that moment, not
        /// each individual update.
        /// </summary>
        private int lastCurrent;
        private int lastTotal;
        private string lastPhase = string.Empty;
        private long lastProgressWriteTicks;

        /// <summary>
        /// Logs the state; a non-blank status becomes the current phase and is
        /// written immediately.
        /// </summary>
        public void State(string status, string substatus = null)
        {
            logReporter.State(status, substatus);
            // A blank status is still logged, but it does not change the phase or force a database
            // write.
            if (string.IsNullOrWhiteSpace(status)) return;
            lastPhase = status;
            WriteProgress(force: true);
        }

        public void Progress(double current, double max)
        {
            logReporter.Progress(current, max);
            // Values are rounded to int before being stored; fractional progress is lost in the
            // database row.
            lastCurrent = (int)Math.Round(current);
            lastTotal = (int)Math.Round(max);
            WriteProgress();
        }

        public void Notify(string header, string line1, string line2)
        {
            // Log-only in DB mode.
            logReporter.Notify(header, line1, line2);
        }

        /// <summary>
        /// Debounce: log is unthrottled (every call appends to the log),
        /// DB write is throttled to once per second per reporter. Tick
        /// counts from Environment.TickCount64, which is monotonic.
        /// </summary>
        private void WriteProgress(bool force = false)
        {
            var ticks = Environment.TickCount64;
            // Throttled calls are dropped rather than queued, so the last values reported before
            // the job finishes may never be written unless State is called again.
            if (!force && (ticks - lastProgressWriteTicks) < 1000) return;
            lastProgressWriteTicks = ticks;

            // Fire-and-forget — Progress() is called synchronously from
            // record-by-record loops; awaiting here would block the worker.
            var phase = lastPhase;
            var current = lastCurrent;
            var total = lastTotal;
            // The task is not awaited, so writes may overlap and finish out of order.
            SafeUpdateAsync(phase, current, total);
        }

        private async Task SafeUpdateAsync(string phase, int current, int total)
        {
            try
            {
                await statusService.UpdateProgressAsync(jobType, phase, current, total).ConfigureAwait(false);
            }
            catch
            {
                // Swallowed per call — the next progress tick retries.
            }
        }
    }
}
