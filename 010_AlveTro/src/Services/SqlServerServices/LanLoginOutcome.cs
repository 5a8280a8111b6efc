/*
 * Holds an outcome: an optional SqlConnectionShare, a required message, and an error flag.
 */
using AlveTro.Common.Models;

namespace AlveTro.Services.SqlServerServices
{
    public sealed class LanLoginOutcome
    {
        public SqlConnectionShare? Share { get; init; }
        public required string Message { get; init; }
        public bool IsError { get; init; }
    }
}
