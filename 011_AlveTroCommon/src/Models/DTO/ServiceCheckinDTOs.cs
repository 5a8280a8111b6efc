/*
 * Defines the check-in exchange: a service posts its machine, versions, job states and the results
 * of earlier commands, and the server answers with a poll interval, a pause flag and commands to
 * run. Results and commands each carry an integer CommandId.
 */
namespace AlveTro.Common.Models.DTO
{
    // The service posts this every poll interval.
    public sealed class ServiceCheckinRequestDto
    {
        public string PCGUID { get; set; }
        public string MachineName { get; set; } = string.Empty;
        public string ServiceVersion { get; set; }
        public string AppVersion { get; set; }
        public bool FeatureEnabled { get; set; }
        /// <summary>
        /// Both lists start empty rather than null when a payload omits them or code never assigns
        /// them.
        /// </summary>
        public List<ServiceJobStateDto> Jobs { get; set; } = new();
        public List<ServiceCommandResultDto> CommandResults { get; set; } = new();
    }

    public sealed class ServiceJobStateDto
    {
        public string JobType { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public string? ScheduleSummary { get; set; }
        public DateTime? NextRunUtc { get; set; }
        public DateTime? LastRunUtc { get; set; }
        public string? LastState { get; set; }
        public string? LastMessage { get; set; }
    }

    public sealed class ServiceCommandResultDto
    {
        public int CommandId { get; set; }
        public bool Succeeded { get; set; }
        public bool Unsupported { get; set; }
        public string? Message { get; set; }
    }

    // Response from server.
    public sealed class ServiceCheckinResponseDto
    {
        /// <summary>
        /// An int with no initializer, so an omitted value reads as 0.
        /// </summary>
        public int NextPollSeconds { get; set; }
        public bool ServiceUpdatesPaused { get; set; }
        public List<ServiceCommandDto> Commands { get; set; } = new();
    }

    public sealed class ServiceCommandDto
    {
        public int CommandId { get; set; }
        public string CommandType { get; set; } = string.Empty;
        public string? ParametersJson { get; set; }
        /// <summary>
        /// Non-nullable, so an omitted value reads as DateTime.MinValue.
        /// </summary>
        public DateTime ExpiresUtc { get; set; }
    }
}
