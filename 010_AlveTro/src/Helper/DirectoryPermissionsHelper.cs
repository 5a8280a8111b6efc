using AlveTro.Common.Extensions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace AlveTro.Helper
{
    /// <summary>
    /// Provides central helpers for working with directories and permissions.
    /// </summary>
    public static class DirectoryPermissionsHelper
    {
        /// <summary>
        /// Gets the root drive of the system directory.
        /// </summary>
        public static string RootDrive
        {
            get
            {
                // Returns the root of the drive holding the Windows system folder, for example
                // "C:\".
                return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            }
        }

        /// <summary>
        /// Attempts to grant FullControl permissions to a directory for the "Everyone" group.
        /// </summary>
        /// <param name="Folder">The path to the directory.</param>
        /// <returns>True if permissions were granted successfully; otherwise, false.</returns>
        public static bool GrantDirectoryPermissions(string Folder)
        {
            // Adds an Allow rule for the well-known Everyone SID. This returns false, without
            // details, when the folder is missing or the ACL change is refused.
            try
            {
                if (Directory.Exists(Folder))
                {
                    var dinfo = new DirectoryInfo(Folder);
                    var accessControl = dinfo.GetAccessControl();

                    accessControl.AddAccessRule(
                        new FileSystemAccessRule(
                            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                              FileSystemRights.FullControl,
                              InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                              PropagationFlags.NoPropagateInherit,
                              AccessControlType.Allow));

                    dinfo.SetAccessControl(accessControl);

                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Tests and attempts to fix directory read, write, and delete permissions.
    /// </summary>
    public class DirectoryPermissionsTestResult
    {
        private readonly string tempFileName;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryPermissionsTestResult"/> class and performs permission checks and attempts to set permissions.
        /// </summary>
        /// <param name="folder">The target directory path to check.</param>
        public DirectoryPermissionsTestResult(string folder)
        {
            Log = new();
            Folder = folder;
            tempFileName = Path.Combine(Folder, "tempFile.txt");
            CanWrite = writeAllowed();

            if (CanWrite)
                CanRead = readAllowed();

            // The delete test runs even when writing failed; with no file to delete, the result
            // depends on what TryDelete returns for a missing file.
            CanDelete = deleteAllowed();

            Log.AppendLine($"Checking Folder Permissions for: {Folder}");
            Log.AppendLine($"  Write: {booltookay(CanWrite)}, Read: {booltookay(CanRead)}, Delete: {booltookay(CanDelete)}");

            // Permissions are granted only when a check failed. The checks are not run again
            // afterwards, so CanWrite, CanRead and CanDelete still show the state before the
            // grant.
            if (!CanWrite || !CanRead || !CanDelete)
            {
                HasValidPermissions = false;
                Log.AppendLine($"  ## Current Directory User Rights ##");

                foreach (var rule in GetDirectoryUserRights())
                {
                    Log.AppendLine($"  {rule}");
                }

                Log.AppendLine(new string('-', 30));

                PermissionsSetSuccessfully = TryGrantPermissions();

                Log.AppendLine(new string('-', 30));
            }
            else
            {
                HasValidPermissions = true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the path allows deletion.
        /// </summary>
        public bool CanDelete { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the directory allows reading test files.
        /// </summary>
        public bool CanRead { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the directory allows writing test files.
        /// </summary>
        public bool CanWrite { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether initial read, write, and delete checks passed.
        /// </summary>
        public bool HasValidPermissions { get; set; }

        /// <summary>
        /// Gets or sets the detailed operational log string.
        /// </summary>
        public StringBuilder Log { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether attempting to grant permissions was successful.
        /// </summary>
        public bool PermissionsSetSuccessfully { get; set; }

        /// <summary>
        /// Gets or sets the target folder path being evaluated.
        /// </summary>
        private string Folder { get; set; }

        /// <summary>
        /// Returns a formatted string keyword based on boolean status.
        /// </summary>
        /// <param name="value">Boolean status state.</param>
        /// <returns>"Ok" or "Failure" corresponding to the state.</returns>
        private string booltookay(bool value)
        {
            if (value) return "Ok";
            else return "Failure";
        }

        /// <summary>
        /// Verifies whether deletion works by deleting the temporary test file.
        /// </summary>
        /// <returns>True if temporary file deletion succeeds; otherwise, false.</returns>
        private bool deleteAllowed()
        {
            try
            {
                return tempFileName.TryDelete();
            }
            catch (Exception ex)
            {
                Log.AppendLine($"  Delete Exception: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Retrieves user rights configured for the directory.
        /// </summary>
        /// <returns>A list containing status details and rules.</returns>
        private List<string> GetDirectoryUserRights()
        {
            List<string> rules = new();

            try
            {
                // Check if the directory exists before proceeding
                if (Directory.Exists(Folder))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(Folder);

                    // Retrieve the access control rules (DACL) for the directory
                    System.Security.AccessControl.DirectorySecurity directorySecurity = directoryInfo.GetAccessControl(AccessControlSections.Access);

                    // Iterate through each rule in the DACL
                    foreach (FileSystemAccessRule rule in directorySecurity.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(NTAccount)))
                    {
                        // The IdentityReference is the user or group (e.g., BUILTIN\Administrators or NT AUTHORITY\SYSTEM)
                        string identity = rule.IdentityReference.Value;

                        // The FileSystemRights property often contains combined flags (e.g., FullControl, ReadAndExecute, Delete)
                        string rights = rule.FileSystemRights.ToString();

                        // The AccessControlType indicates whether the right is explicitly Allowed or Denied
                        string type = rule.AccessControlType.ToString();

                        // Check if the rule was inherited from a parent directory
                        string inheritanceStatus = rule.IsInherited ? "Inherited" : "Explicit";

                        // Optional: You can also show how the permission propagates to children items
                        string propagation = rule.PropagationFlags.ToString();
                        string inheritanceFlags = rule.InheritanceFlags.ToString();

                        rules.Add($"{identity} : {type} : {rights} : {inheritanceStatus} : {propagation} : {inheritanceFlags}");
                    }
                }
                else
                {
                    rules.Add("Directory Not Found");
                }
            }
            catch (Exception ex)
            {
                rules.Add(ex.Message);
            }

            return rules;
        }

        /// <summary>
        /// Verifies whether reading works by attempting to read the text of the test file.
        /// </summary>
        /// <returns>True if reading is allowed; otherwise, false.</returns>
        private bool readAllowed()
        {
            try
            {
                File.ReadAllText(tempFileName);
                return true;
            }
            catch (Exception ex)
            {
                Log.AppendLine($"  Read Exception: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Attempts to grant local directory permissions.
        /// </summary>
        /// <returns>True if successful; otherwise, false.</returns>
        private bool TryGrantPermissions()
        {
            try
            {
                if (Directory.Exists(Folder))
                {
                    var dinfo = new DirectoryInfo(Folder);
                    var accessControl = dinfo.GetAccessControl();

                    accessControl.AddAccessRule(
                        new FileSystemAccessRule(
                            WindowsIdentity.GetCurrent().User,
                              FileSystemRights.FullControl,
                              InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                              PropagationFlags.NoPropagateInherit,
                              AccessControlType.Allow));

                    dinfo.SetAccessControl(accessControl);

                    Log.AppendLine($"  Permissions Set for {Folder}.");

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.AppendLine($"  Grant Permissions Exception: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Verifies whether writing works by creating the directory and a temporary test file.
        /// </summary>
        /// <returns>True if writing is allowed; otherwise, false.</returns>
        private bool writeAllowed()
        {
            try
            {
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                    Log.AppendLine($"  Directory Created: {Folder}");
                }
            }
            catch (Exception ex)
            {
                Log.AppendLine($"  Cireate Directory Exception: {ex.Message}");
            }


            if (Directory.Exists(Folder))
            {
                try
                {
                    string temporaryFileMessage = @"This file is a temp file used to verify Read/Write access to this directory.";
                    // Writes to a fixed name, tempFile.txt, so an existing file with that name in
                    // the folder is overwritten and later deleted by the delete test.
                    File.WriteAllText(tempFileName, temporaryFileMessage);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.AppendLine($"  Write Exception: {ex.Message}");
                }
            }
            else
            {
                Log.AppendLine($"  Write not tested because directory doesnt exist.");
            }

            return false;
        }
    }
}
