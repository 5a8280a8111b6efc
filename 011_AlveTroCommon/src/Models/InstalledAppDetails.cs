/*
 * Holds details of an installed application and extracts a product id from its uninstall command
 * by taking the first span enclosed in braces. ProductId throws when no such span exists. The
 * private helper used by ToString returns null instead, so the text summary shows "N/A" rather
 * than failing.
 */
namespace AlveTro.Common.Models
{
    public class InstalledAppDetails
    {
        public string DisplayName { get; set; }

        public string Version { get; set; }

        public string Publisher { get; set; }

        public string InstallDate { get; set; }

        public string InstallLocation { get; set; }

        public string UninstallString { get; set; }

        public string ProductId
        {
            get
            {
                // Uses the first "{" and the first "}"; for "MsiExec.exe /X{ABC-1}", start is 14
                // and end is 20, giving "{ABC-1}" with the braces kept.
                int start = UninstallString.IndexOf("{");
                int end = UninstallString.IndexOf("}");
                if (start != -1 && end != -1 && end > start)
                {
                    return UninstallString.Substring(start, end - start + 1);
                }

                throw new ArgumentException("No valid GUID found in the UninstallString string.");
            }
        }

        private string? FindProductId()
        {
            // A null or empty command gives null rather than an exception.
            if (string.IsNullOrEmpty(UninstallString))
            {
                return null;
            }

            int start = UninstallString.IndexOf("{");
            int end = UninstallString.IndexOf("}");
            return start != -1 && end != -1 && end > start ? UninstallString.Substring(start, end - start + 1) : null;
        }

        public override string ToString()
        {
            return $"Found: {DisplayName}\n" +
                   $"Version: {Version ?? "N/A"}\n" +
                   $"Publisher: {Publisher ?? "N/A"}\n" +
                   $"Install Date: {InstallDate ?? "N/A"}\n" +
                   $"Install Location: {InstallLocation ?? "N/A"}\n" +
                   $"Uninstall Command: {UninstallString ?? "N/A"}\n" +
                   $"ProductId: {FindProductId() ?? "N/A"}";
        }
    }
}
