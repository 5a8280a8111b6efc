using System;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// FileName, Exception and ConfiguredExportPath are null until they are set, and callers should
    /// null-check them.
    /// </summary>
    public class BackupDataToLocalFileResult
    {
        public bool Success { get; set; } = false;
        public string FileName { get; set; } = null;
        public Exception Exception { get; set; } = null;

        /// <summary>
        /// True when the configured export path could not be used (access denied,
        /// missing folder, etc.) and the backup was saved to a fallback location
        /// (Public Documents) instead. Success remains true in this case.
        /// </summary>
        public bool ExportPathFallbackUsed { get; set; } = false;

        /// <summary>
        /// The export path configured by the user, populated whenever
        /// ExportPathFallbackUsed is true so the caller can show a meaningful message.
        /// </summary>
        public string ConfiguredExportPath { get; set; } = null;

        /// <summary>
        /// True when the backup contains no pricing rules (strategies, cost breaks, min/max, or margins).
        /// </summary>
        public bool ContainsNoPricingRules { get; set; } = false;
    }
}
