using System;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Summary of an update download for logging and health tracking.
    /// </summary>
    public sealed class UpdateDownloadReport
    {
        public string TargetVersion { get; set; } = string.Empty;
        public string FromVersion { get; set; } = string.Empty;
        /// <summary>
        /// ExpectedBytes is kept beside the downloaded count so that a short download can be seen.
        /// WasDelta and FellBackToFull together record a delta attempt that was replaced by a full
        /// download.
        /// </summary>
        public long DownloadedBytes { get; set; }
        public int DownloadDurationMs { get; set; }
        public bool WasDelta { get; set; }
        public bool FellBackToFull { get; set; }
        public long ExpectedBytes { get; set; }
        public DateTime DownloadedUtc { get; set; }
    }
}
