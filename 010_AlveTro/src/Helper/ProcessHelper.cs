/*
 * Launches a file, program or URL through the shell, logging instead of throwing when the launch
 * fails.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace AlveTro.Helper
{
    public static class ProcessHelper
    {
        public static void StartProcess(string fileName, string arguments = "", ILogger? logger = null)
        {
            try
            {
                Process process = new Process();
                // UseShellExecute lets the OS choose the handler by file association, so documents
                // open in their default application.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    UseShellExecute = true,
                    Arguments = arguments,
                    Verb = "open",

                };
                process.StartInfo = startInfo;

                process.Start();
            }
            catch (Exception ex)
            {
                // Every exception is swallowed; the failure is recorded only when a logger was
                // passed in.
                logger?.LogError(ex, $"Unable to Open {fileName} with argument {arguments}");
            }
        }
    }
}
