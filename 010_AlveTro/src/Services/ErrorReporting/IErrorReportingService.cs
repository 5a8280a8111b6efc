using System.Threading.Tasks;
using AlveTro.Common.Models.ErrorReporting;
using Serilog.Events;

namespace AlveTro.Services.ErrorReporting
{
    public interface IErrorReportingService
    {
        /// <summary>Set once on Initialize from the local ReportingSeverity setting; checked at the call site before serializing a payload. Never re-read.</summary>
        LogEventLevel MinimumReportLevel { get; }

        /// <summary>
        /// Queues the report rather than sending it immediately; call InitializeAsync first.
        /// </summary>
        void Enqueue(ErrorReport report);

        /// <summary>
        /// Sets MinimumReportLevel, which is then never re-read.
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// The reason is passed so the suppression can be explained.
        /// </summary>
        void SuppressReporting(string reason);
    }
}
