using AlveTro.Common.Extensions;
using AlveTro.Common.Models;

namespace AlveTro.Helper
{
class DirectoryHelper
{
    /// <summary>
    /// Works depth first, so a parent whose only contents were empty subfolders becomes empty and
    /// is deleted in the same pass. The folder given as the path itself is never deleted.
    /// </summary>
    public static void RemoveEmptySubFolders(string path)
    {
        // Errors while listing folders are not caught; only failed deletes are logged and skipped.
        foreach (var subdir in Directory.GetDirectories(path))
        {
            // First, recursively call this function for each subfolder.
            // This will dive deep into nested structures.
            RemoveEmptySubFolders(subdir);

            // After checking all of the nested folders, check if the current subfolder is empty.
            if (DirectoryIsEmpty(subdir))
            {
                try
                {
                    // If it is empty, delete it.
                    Directory.Delete(subdir);
                    Console.WriteLine("Deleted empty directory: " + subdir);
                }
                catch (Exception ex)
                {
                    // Handle potential errors, like permissions issues.
                    Console.WriteLine("Error deleting directory " + subdir + ": " + ex.Message);
                }
            }
        }
    }

    public static bool DirectoryIsEmpty(string path)
    {
        return Directory.GetFiles(path).Length == 0 &&
               Directory.GetDirectories(path).Length == 0;
    }

    /// <summary>
    /// Returns true only when the folder existed and was empty. Delete errors propagate to the
    /// caller.
    /// </summary>
    public static bool RemoveEmptyFolder(string folderPath)
    {
        // 1. Check if the folder exists
        if (Directory.Exists(folderPath))
        {
            // 2. Check if the folder is empty
            if (DirectoryIsEmpty(folderPath))
            {
                // 3. Delete the empty folder
                Directory.Delete(folderPath);
                return true;
            }
            else
            {
                Console.WriteLine("Folder '" + folderPath + "' is not empty.");
            }
        }
        else
        {
            Console.WriteLine("Folder '" + folderPath + "' does not exist.");
        }

        return false;
    }



    /// <summary>
    /// Retrieves the newest files in a directory based on LastWriteTime.
    /// </summary>
    /// <param name="folderPath">The full path to the directory.</param>
    /// <param name="pattern">A search pattern for file names. Use "*.*" for all files (default), or specify a pattern like "*.log".</param>
    /// <param name="keepCount">The number of newest files to keep (default is 3).</param>
    /// <returns>A result holding the newest files, or a failure if the directory does not exist.</returns>
    public static Result<List<FileInfo>> GetNewestFiles(string folderPath, string pattern = "*.*", int keepCount = 3, bool deleteOlderFiles = false)
    {
        // Check if the directory exists
        if (!Directory.Exists(folderPath))
        {
            return Result<List<FileInfo>>.Failure(new Exception($"Folder '{folderPath}' does not exist."));
        }

        var directoryInfo = new DirectoryInfo(folderPath);

        // 1. Retrieve all files matching the pattern
        // 2. Order by LastWriteTime in descending order (newest first)
        // 3. Convert to a List
        var allFiles = directoryInfo.GetFiles(pattern)
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();

        // 4. Take the required number of newest files
        var newestFilesToKeep = allFiles.Take(keepCount).ToList();

        // (Optional) 5. Delete the remaining older files
        if (deleteOlderFiles && allFiles.Count > keepCount)
        {
            var filesToDelete = allFiles.Skip(keepCount).ToList();
            foreach (var fileToDelete in filesToDelete)
            {
                try
                {
                    fileToDelete.Delete();
                    Console.WriteLine($"Deleted old file: {fileToDelete.Name}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error deleting file {fileToDelete.Name}: {ex.Message}");
                }
            }

        }

        return Result<List<FileInfo>>.Success(newestFilesToKeep);
    }
    /// <summary>
    /// Deletes all files within a folder, and optionally all folders and the folder itself.
    /// </summary>
    /// <param name="folder">The path to the folder.</param>
    /// <param name="deleteFolder">A boolean flag to indicate if the folder itself should also be deleted.</param>
    /// <returns></returns>
    public static bool DeleteAllFilesAndFolders(string folder, bool deleteFolder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                //delete all files
                foreach (string file in Directory.GetFiles(folder))
                {
                    File.Delete(file);
                }

                //recursively call folders
                foreach (string subDir in Directory.GetDirectories(folder))
                {
                    DeleteAllFilesAndFolders(subDir, deleteFolder);
                    // If a nested call fails, its exception is swallowed in the nested call, and
                    // then this Delete throws on the non-empty folder, which sends the whole call
                    // to the outer catch.
                    if (Directory.Exists(subDir))
                        Directory.Delete(subDir);
                }

                //delete parent
                if (deleteFolder && Directory.Exists(folder))
                {
                    folder.TryDelete();
                }

                return true;
            }
        }
        catch (Exception)
        {

        }

        return false;
    }

    /// <summary>
    /// Files that already exist at the target are left in the source, and deleteEmptySource then
    /// removes only folders that became empty, so leftovers stay where they were.
    /// </summary>
    public static void MoveFolderToFolder(string fromPath, string toPath, bool deleteEmptySource)
    {
        try
        {
            // Check if the source directory exists
            if (!Directory.Exists(fromPath))
            {
                throw new DirectoryNotFoundException("Source directory not found: " + fromPath);
            }

            // Create the target directory if it doesn't exist
            Directory.CreateDirectory(toPath);

            // Get all files in the source directory, including subdirectories
            string[] files = Directory.GetFiles(fromPath, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                // Calculate the corresponding path in the target directory
                string relativePath = System.IO.Path.Combine(toPath, System.IO.Path.GetRelativePath(fromPath, file));

                // Create the necessary subdirectories in the target
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(relativePath));

                // Move the file to the target directory
                if (!File.Exists(relativePath))
                {
                    file.TryMove(relativePath, true);
                }
            }

            // Create corresponding empty subdirectories in the target, if any
            string[] directories = Directory.GetDirectories(fromPath, "*", SearchOption.AllDirectories);
            foreach (string directory in directories)
            {
                // Recreates source subfolders that held no files, so the target keeps the same
                // tree shape.
                Directory.CreateDirectory(System.IO.Path.Combine(toPath, System.IO.Path.GetRelativePath(fromPath, directory)));
            }

            if (deleteEmptySource)
            {
                RemoveEmptySubFolders(fromPath);
                RemoveEmptyFolder(fromPath);
            }

        }
        catch (Exception e)
        {
            Console.WriteLine("An error occurred: " + e.Message);
            throw;
        }
    }
}
}
