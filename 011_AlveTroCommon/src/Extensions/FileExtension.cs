/*
 * File and directory helpers that return false on failure instead of throwing, except the .bak
 * rename, whose move errors reach the caller. Move and copy share one flow: reject blank paths,
 * treat identical paths as done, clear an existing target only when overwriting is allowed and the
 * source exists, then act. Directory cleanup builds on the single-file TryDelete and on
 * RemoveEmptyDirectory, which is applied to the deepest directories first.
 */
namespace AlveTro.Common.Extensions
{
    using System;
    using System.IO;

    public static class FileExtension
    {
        /// <summary>
        /// Returns true only when the file ends up at newFileName. Any exception from the existence
        /// checks, the delete or the move is caught and returned as false.
        /// </summary>
        public static bool TryMove(this string? oldFileName, string? newFileName, bool overwrite)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(oldFileName)
                || string.IsNullOrWhiteSpace(newFileName))
                {
                    return false;
                }

                // The comparison ignores case, so moving "A.txt" to "a.txt" counts as already
                // done. It only reports whether the file exists and renames nothing.
                if (oldFileName.Equals(newFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return File.Exists(oldFileName);
                }

                // An existing target blocks the move unless overwrite is set and the source
                // exists. Checking the source first keeps the target from being deleted when
                // nothing can replace it.
                if (File.Exists(newFileName))
                {
                    if (overwrite && File.Exists(oldFileName))
                    {
                        if (!TryDelete(newFileName))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                if (File.Exists(oldFileName))
                {
                    File.Move(oldFileName, newFileName);
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Follows the same flow as TryMove, but it is a plain static method rather than an
        /// extension, and the source file stays in place.
        /// </summary>
        public static bool TryCopy(string? oldFileName, string? newFileName, bool overwrite)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(oldFileName)
                || string.IsNullOrWhiteSpace(newFileName))
                {
                    return false;
                }

                if (oldFileName.Equals(newFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return File.Exists(oldFileName);
                }

                if (File.Exists(newFileName))
                {
                    if (overwrite && File.Exists(oldFileName))
                    {
                        if (!TryDelete(newFileName))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                if (File.Exists(oldFileName))
                {
                    File.Copy(oldFileName, newFileName);
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A blank path returns false. A path with no file behind it returns true, since nothing is
        /// left to delete.
        /// </summary>
        public static bool TryDelete(this string? filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return false;
                }

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the file to "name.ext.bak", so "C:\d\data.txt" becomes "C:\d\data.txt.bak". It
        /// returns false only for a blank path or a missing file.
        /// </summary>
        public static bool RenameFileWithBAKExtension(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                return false;
            }

            if (!File.Exists(file))
            {
                return false;
            }

            string dir = Path.GetDirectoryName(file) ?? "";
            string baseName = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);

            int counter = 0;
            string newFilePath;

            do
            {
                string newFileName = counter == 0
                    ? $"{baseName}{ext}.bak"
                    : $"{baseName}-{counter}{ext}.bak";

                newFilePath = Path.Combine(dir, newFileName);
                counter++;
            }
            while (File.Exists(newFilePath) && !TryDelete(newFilePath));

            // This method has no try block, so exceptions from the move reach the caller.
            File.Move(file, newFilePath);

            return true;
        }

        /// <summary>
        /// Deletes the directory only when it holds no files or subdirectories, and returns true
        /// only in that case. Blank, missing or non-empty paths, and any exception, give false.
        /// </summary>
        public static bool RemoveEmptyDirectory(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                if (Directory.Exists(path))
                {
                    if (Directory.GetFileSystemEntries(path).Length == 0)
                    {
                        Directory.Delete(path);
                        return true;
                    }
                }
            }
            catch (Exception)
            {

            }

            return false;
        }

        /// <summary>
        /// Removes only directories below path, never path itself. It returns true whenever path
        /// exists, however many directories were removed.
        /// </summary>
        public static bool RemoveEmptyDirectories(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                if (Directory.Exists(path))
                {
                    var directories = Directory.GetDirectories(path, searchPattern, searchOption);

                    foreach (var directory in directories)
                    {
                        // Recursing before the removal attempt empties a directory whose only
                        // contents are empty subdirectories, so it can be removed in the same
                        // pass.
                        RemoveEmptyDirectories(directory, searchPattern, searchOption);
                        RemoveEmptyDirectory(directory);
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
        /// Directory overload that deletes the files under path matching searchPattern. The
        /// one-argument TryDelete(file) call below binds to the file overload, because C# prefers
        /// the candidate that needs no default arguments.
        /// </summary>
        public static bool TryDelete(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly, bool removeEmptyDirectory = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                if (!Directory.Exists(path))
                {
                    return false;
                }

                var files = Directory.GetFiles(path, searchPattern, searchOption);

                int deleteCount = 0;

                foreach (var file in files)
                {
                    if (TryDelete(file))
                    {
                        deleteCount++;
                    }
                }

                if (removeEmptyDirectory)
                {
                    RemoveEmptyDirectory(path);
                }

                // True only when every matched file was deleted. When nothing matched, 0 == 0 also
                // gives true.
                return deleteCount == files.Length;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Moves every file under sourcePath to the same relative path under targetPath, so
        /// source\x\f.txt goes to target\x\f.txt. By default it then prunes emptied source
        /// subdirectories, but the source root itself remains.
        /// </summary>
        public static bool MergeDirectories(string? sourcePath, string? targetPath, bool removeEmptyDirectory = true)
        {
            if (string.IsNullOrWhiteSpace(sourcePath)
                || string.IsNullOrWhiteSpace(targetPath))
            {
                return false;
            }

            if (!Directory.Exists(sourcePath))
            {
                return false;
            }

            try
            {
                var sourceFiles = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);

                foreach (var sourceFile in sourceFiles)
                {
                    var relativePath = Path.GetRelativePath(sourcePath, sourceFile);

                    var targetFile = Path.Combine(targetPath, relativePath);

                    var targetDirectory = Path.GetDirectoryName(targetFile);

                    if (!string.IsNullOrEmpty(targetDirectory))
                    {
                        Directory.CreateDirectory(targetDirectory);
                    }

                    // File.Move is called without overwrite, so it throws when the target file
                    // exists. The catch returns false, and files moved before that point stay in
                    // the target.
                    File.Move(sourceFile, targetFile);
                }

                if (removeEmptyDirectory)
                {
                    RemoveEmptyDirectories(sourcePath, "*", SearchOption.AllDirectories);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
