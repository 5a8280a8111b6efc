/*
 * Static checks used around cleanup of import folders and backup files: whether a path is the
 * application root or inside it, whether AlveTroPaths flags a folder as an unsafe root, and
 * whether a file name fits the backup pattern.
 */
using AlveTro.Common.Helper;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Rules that keep legacy import cleanup away from user data.
/// </summary>
public static class ImportFolderCleanupPolicy
{
    public static bool IsAppOwnedFolder(string path, string appRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(appRoot))
        {
            return false;
        }

        try
        {
            // Making both paths absolute and trimming the trailing separator lets relative forms
            // and a closing slash compare equal; malformed paths throw and count as not owned.
            var candidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appRoot));

            return PathsEqual(candidate, root) || IsUnder(candidate, root);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool IsProtectedFolder(string path) =>
        AlveTroPaths.IsUnsafeRootFolder(path);

    /// <summary>
    /// Example: "Sales[2].bak" is removable; "Sales.bak" and "Sales[2].txt" are not.
    /// </summary>
    public static bool IsRemovableBackup(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }

        var name = Path.GetFileName(fileName);
        if (!Path.GetExtension(name).Equals(".bak", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Removable backups end with "]" before the extension.
        return Path.GetFileNameWithoutExtension(name).EndsWith("]", StringComparison.Ordinal);
    }

    private static bool PathsEqual(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The appended separator stops a sibling such as Import2 from counting as inside Import.
    /// </summary>
    private static bool IsUnder(string candidate, string ancestor) =>
        candidate.StartsWith(ancestor + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
