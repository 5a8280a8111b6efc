using System.Threading.Tasks;
using AlveTro.Common.Models.Diagnostics;
using AlveTro.Common.Services;

namespace AlveTro.Services.Diagnostics
{
    /// <summary>
    /// Diagnoses a SQL resource-exhaustion failure with the live query the generic
    /// schema lookup cannot offer: who actually holds the memory. The catch sites call
    /// this after trapping a resource failure, so the report's action names the right
    /// remedy and the causal chain shows the event's live blockers.
    /// </summary>
    public interface ISqlServerResourceDiagnosticsService
    {
        /// <summary>
        /// The snapshot is null when live memory data could not be read; the diagnosis is still
        /// returned.
        /// </summary>
        public Task<(SqlResourceDiagnosis Diagnosis, SqlMemorySnapshot? Snapshot)> DiagnoseAsync(
            SqlResourceFailureKind kind);
    }
}
