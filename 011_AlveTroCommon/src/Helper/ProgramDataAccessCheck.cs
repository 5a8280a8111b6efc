/*
 * Checks whether the program can keep writing to a settings folder and gathers every obstacle into
 * one report. Probe first makes sure the folder exists, then asks PathHelper whether new files can
 * be created. It then tries to open each top-level .json file for read/write through
 * IsFileWritable. A denied file is critical only when its name is in CriticalFiles, while every
 * folder-level problem is critical.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;


namespace AlveTro.Common.Helper {
    public sealed record ProgramDataAccessProblem(string FileName, string Description, bool IsCritical);

    public sealed record ProgramDataAccessReport(string DirectoryPath, bool DirectoryWritable, IReadOnlyList<ProgramDataAccessProblem> Problems) {
        /// <summary>
        /// Critical when the folder cannot take new files, even if no listed problem is marked
        /// critical.
        /// </summary>
        public bool HasCriticalProblem => !DirectoryWritable || Problems.Any(p => p.IsCritical);

        public bool HasAnyProblem => Problems.Count > 0;

        public IEnumerable<ProgramDataAccessProblem> CriticalProblems => Problems.Where(p => p.IsCritical);
    }

    public static class ProgramDataAccessCheck {
        /// <summary>
        /// Compared ignoring case, so a file found as "sqlconnections.json" still counts as
        /// critical.
        /// </summary>
        public static readonly IReadOnlySet<string> CriticalFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "DatabaseConnections.json",
            "SqlConnections.json",
            "StartupChecks.json",
            "ApplicationSettings.json"
        };

        public static ProgramDataAccessReport Probe(string directoryPath) {
            List<ProgramDataAccessProblem> problems = new List<ProgramDataAccessProblem>();

            try {
                if (!Directory.Exists(directoryPath)) {
                    Directory.CreateDirectory(directoryPath);
                }
            } catch (Exception ex) {
                // FileName is null for folder-level problems. Nothing further can be checked, so
                // the report returns at once with DirectoryWritable false.
                problems.Add(new ProgramDataAccessProblem(null, $"The folder does not exist and cannot be created ({ex.Message}).", true));
                return new ProgramDataAccessReport(directoryPath, false, problems);
            }

            bool writable = PathHelper.IsDirectoryWritable(directoryPath);
            if (!writable) {
                problems.Add(new ProgramDataAccessProblem(null, "New files cannot be created in the folder.", true));
            }

            // An error while listing ends the loop but keeps the file problems already found, then
            // adds a critical folder problem.
            try {
                foreach (string path in Directory.EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly)) {
                    if (!IsFileWritable(path)) {
                        string name = Path.GetFileName(path);
                        problems.Add(new ProgramDataAccessProblem(name, $"{name} cannot be updated (access is denied).", CriticalFiles.Contains(name)));
                    }
                }
            } catch (Exception ex) {
                problems.Add(new ProgramDataAccessProblem(null, $"The folder's contents cannot be read ({ex.Message}).", true));
            }

            return new ProgramDataAccessReport(directoryPath, writable, problems);
        }

        public static bool IsFileWritable(string filePath) {
            try {
                using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
                return true;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (SecurityException) {
                return false;
            } catch (Exception) {
                return true;
            }
        }
    }
}
