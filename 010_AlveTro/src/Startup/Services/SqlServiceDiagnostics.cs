/*
 * Plain data holders describing installed SQL Server services: whether any exist or run, one entry
 * per service with its names and status text, plus a summary message.
 */
namespace AlveTro.Startup.Services
{
    public class SqlServiceDiagnostics
    {
        public bool AnyServicesInstalled { get; init; }
        public bool AnyServicesRunning { get; init; }
        public List<SqlServiceInfo> Services { get; init; } = new();
        public string DiagnosticMessage { get; init; } = string.Empty;
    }

    public class SqlServiceInfo
    {
        public string ServiceName { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
    }
}
