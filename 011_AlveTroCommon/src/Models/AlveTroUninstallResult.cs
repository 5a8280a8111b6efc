/*
 * Carries the outcome of an uninstall attempt: a success flag, a message, the exit code, any
 * exception, and the optional app details fixed at construction.
 */
namespace AlveTro.Common.Models
{
    public class AlveTroUninstallResult
    {
        public AlveTroUninstallResult(InstalledAppDetails? installedAppDetails = null)
        {
            InstalledAppDetails = installedAppDetails;
            Message = string.Empty;
        }

        public bool Success { get; set; }

        public string Message { get; set; }

        public InstalledAppDetails? InstalledAppDetails { get; }

        public int ExitCode { get; set; }

        public Exception? Exception { get; set; }
    }
}
