/*
 * Plain auto-properties with no logic, holding one log entry's id, timing, sequence, origin,
 * content fields, lock and encrypt flags, process id and host names.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Presentation model representing a transformed Zenvotec Log entry
    /// </summary>
    public class ZenvotecLog
    {
        public int LogId { get; set; }
        /// <summary>
        /// Date and time are kept as two separate NullableDateTime values rather than one combined
        /// timestamp.
        /// </summary>
        public NullableDateTime LogDate { get; set; }
        public NullableDateTime LogTime { get; set; }
        /// <summary>
        /// LogSequence and LogPid are unsigned, so they cannot hold negative values.
        /// </summary>
        public uint LogSequence { get; set; }
        public string LogOriginator { get; set; }
        public string LogType { get; set; }
        public string LogContext { get; set; }
        /// <summary>
        /// Only these three strings are marked with ?, which declares that they may be null.
        /// </summary>
        public string? LogSource { get; set; }
        public string? LogMessage { get; set; }
        public string? LogPayload { get; set; }
        /// <summary>
        /// Both flags are non-nullable bools and are false unless they are set.
        /// </summary>
        public bool LogLock { get; set; }
        public bool LogEncrypt { get; set; }
        public uint LogPid { get; set; }
        public string LogApplication { get; set; }
        public string LogWorkstation { get; set; }
    }
}
