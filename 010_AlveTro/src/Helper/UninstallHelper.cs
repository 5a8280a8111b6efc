/*
 * Finds AlveTro installations recorded in the Windows uninstall registry and removes them one at a
 * time through msiexec. GetOldAlveTroInstallations passes a fixed list of name fragments to
 * GetInstalledApps, which scans the 64-bit and 32-bit uninstall keys under HKLM, and logs whatever
 * it finds. A caller then hands each returned InstalledAppDetails to RunUninstallCommand. That
 * method locates MsiExec.exe, runs it unattended with the entry's ProductId, and turns the exit
 * code or any exception into an AlveTroUninstallResult message. The class holds no state, so calls
 * may come in any order.
 */
using AlveTro.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace AlveTro.Helper
{
    public class UninstallHelper
    {
        public static List<InstalledAppDetails> GetOldAlveTroInstallations(ILogger logger)
        {

            // Define the program names you want to search for
            List<String> programNames = [
                "AlveTro",
                "AlveTro",
                "AlveTro 3"
            ];

            // Get a list of installed applications
            List<InstalledAppDetails> installedAppDetails = GetInstalledApps(programNames);

            // Display results
            if (installedAppDetails.Count > 0)
            {
                // Each entry is logged through InstalledAppDetails.ToString, followed by a divider
                // line of 50 dashes.
                logger.LogInformation("\nInstalled Applications Found:");
                foreach (var app in installedAppDetails)
                {
                    logger.LogInformation(app.ToString());
                    logger.LogInformation(new string('-', 50));
                }
                
            }
            else
            {
                logger.LogInformation("No matching programs found.");
            }

            return installedAppDetails;
        }

        private static string GetmsiExecPath(ILogger logger)
        {
            // Path to msiexec.exe (system location)
            string msiExecPath = @"C:\Windows\System32\MsiExec.exe";
            // Checks System32 first, then SysWOW64, and logs an error for each miss; if neither
            // exists, the bare name MsiExec.exe is returned and Process.Start has to resolve it.
            if (!File.Exists(msiExecPath))
            {
                logger.LogError("MsiExec.exe not found at " + msiExecPath);
                msiExecPath = @"C:\Windows\SysWOW64\MsiExec.exe";
                if (!File.Exists(msiExecPath))
                {
                    logger.LogError("MsiExec.exe not found at " + msiExecPath);
                    msiExecPath = "MsiExec.exe";
                }
            }
            return msiExecPath;
        }

        public static AlveTroUninstallResult RunUninstallCommand(ILogger logger, InstalledAppDetails installedAppDetail)
        {
            AlveTroUninstallResult uninstallResult = new AlveTroUninstallResult(installedAppDetail);

            try
            {
                string msiExecPath = GetmsiExecPath(logger);

                // UseShellExecute must be false for output redirection to work; CreateNoWindow
                // keeps a console window from appearing.
                ProcessStartInfo? startInfo = new ProcessStartInfo
                {
                    FileName = msiExecPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Equivalent to msiexec /x ProductId /passive /norestart: uninstall the product
                // with only a progress bar and no automatic reboot. ArgumentList passes each item
                // as its own argument, so no manual quoting is needed, and a null ProductId is
                // passed as an empty argument.
                startInfo.ArgumentList.Add("/x");
                startInfo.ArgumentList.Add(installedAppDetail.ProductId ?? string.Empty);
                startInfo.ArgumentList.Add("/passive");
                startInfo.ArgumentList.Add("/norestart");

                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    Console.WriteLine("Starting uninstallation...");
                    process.Start();

                    // Blocks the calling thread until msiexec exits, with no timeout.
                    process.WaitForExit();

                    uninstallResult.ExitCode = process.ExitCode;

                    //Error Messages for installer: https://learn.microsoft.com/en-us/windows/win32/msi/error-codes
                    if (uninstallResult.ExitCode == 0)
                    {
                        // Exit code 0 means success and 3010 means success with a restart needed,
                        // which /norestart postpones; any other code is reported as a failure,
                        // with the code in the message.
                        uninstallResult.Message = $"{installedAppDetail.DisplayName} v{installedAppDetail.Version} has been SUCCESSFULLY uninstalled.";
                    }
                    else if (uninstallResult.ExitCode == 3010)
                    {
                        uninstallResult.Message = $"{installedAppDetail.DisplayName} v{installedAppDetail.Version} has been SUCCESSFULLY uninstalled, but a reboot is required.";
                    }
                    else
                    {
                        uninstallResult.Message = $"{installedAppDetail.DisplayName} v{installedAppDetail.Version} Uninstallation failed with exit code: {uninstallResult.ExitCode}";
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, such as Process.Start failing, is stored on the result instead of
                // being thrown, so the caller always gets a result back; ExitCode is not set in
                // this case.
                uninstallResult.Exception = ex;
                uninstallResult.Message = $"An error occurred while trying to uninstall {installedAppDetail.DisplayName} v{installedAppDetail.Version}: {ex.Message}";
            }

            return uninstallResult;
        }

        /// <summary>
        /// Marked Windows-only because it reads Registry.LocalMachine; in a 64-bit process, the two
        /// paths give the 64-bit and the 32-bit registry views.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static List<InstalledAppDetails> GetInstalledApps(List<string> programNames)
        {
            // Registry paths for uninstall keys
            string[] registryKeys = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\"
            };

            List<InstalledAppDetails> installedApps = [];

            // Iterate through both 32-bit and 64-bit registry keys
            foreach (var registryKey in registryKeys)
            {
                using RegistryKey? localMachineKey = Registry.LocalMachine.OpenSubKey(registryKey);
                // A missing uninstall key, or a subkey that cannot be opened, is skipped rather
                // than treated as an error.
                if (localMachineKey == null) continue;

                foreach (String subKeyName in localMachineKey.GetSubKeyNames())
                {
                    using RegistryKey? subKey = localMachineKey.OpenSubKey(subKeyName);
                    if (subKey == null) continue;

                    // Matching is a case-insensitive substring test against each name, so "Margin
                    // Master 3" is also caught by "AlveTro". A product registered under both
                    // views appears twice in the result.
                    string? displayName = subKey?.GetValue("DisplayName")?.ToString();

                    // Check if the program name contains any match in our list
                    if (!String.IsNullOrEmpty(displayName) &&
                        programNames.Any(name => displayName.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Absent values become the text "N/A" rather than null, so every field set
                        // here is non-null.
                        string? displayVersion = subKey?.GetValue("DisplayVersion")?.ToString() ?? "N/A";
                        var publisher = subKey?.GetValue("Publisher")?.ToString() ?? "N/A";
                        var installDate = subKey?.GetValue("InstallDate")?.ToString() ?? "N/A";
                        var installLocation = subKey?.GetValue("InstallLocation")?.ToString() ?? "N/A";
                        var uninstallString = subKey?.GetValue("UninstallString")?.ToString() ?? "N/A";
                        installedApps.Add(new InstalledAppDetails
                        {
                            DisplayName = displayName,
                            Version = displayVersion,
                            Publisher = publisher,
                            InstallDate = installDate,
                            InstallLocation = installLocation,
                            UninstallString = uninstallString
                        });
                    }
                }
            }

            return installedApps;
        }
    }
}
