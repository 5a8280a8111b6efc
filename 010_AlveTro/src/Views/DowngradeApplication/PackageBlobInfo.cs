namespace AlveTro.Views.DowngradeApplication;

/// <summary>
/// One full package blob in the list, with the values the view shows for it.
/// </summary>
public class PackageBlobInfo
{
    public string Name { get; set; } = string.Empty; // e.g., "AlveTro-1.2.3-full.nupkg"
    public string Container { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty; // Used to track the current version

    // Display name (file name without the extension)
    public string DisplayName => Path.GetFileNameWithoutExtension(Name);

    // Check if this is the current version
    public bool IsCurrentVersion => !string.IsNullOrEmpty(CurrentVersion) &&
                                    Version.Equals(CurrentVersion, StringComparison.OrdinalIgnoreCase);

    // Version string, marked when it is the current version
    public string VersionDisplay => IsCurrentVersion ? $"{Version} (Current)" : Version;

    // Extracted version string
    public string Version
    {
        // For "AlveTro-20.24.1031.1355-full.nupkg" the extension is removed and the second
        // dash-separated part is taken, giving "20.24.1031.1355".
        get
        {
            // Get the filename without extension: "AlveTro-20.24.1031.1355-full"
            var fileName = Path.GetFileNameWithoutExtension(Name);

            // Split by dash
            var parts = fileName.Split('-');

            // The version should be the second part: "20.24.1031.1355"
            // But we need to validate it's actually a version
            if (parts.Length >= 2)
            {
                // A name with no dash, or a second part without both a dot and a digit, such as
                // "AlveTro-beta-full", falls through and the whole file name is returned.
                var potentialVersion = parts[1];
                // Check if it looks like a version (contains dots and digits)
                if (potentialVersion.Contains('.') &&
                    potentialVersion.Any(char.IsDigit))
                {
                    // This string is passed on as the version to download, so a fallback name
                    // would be requested as a version.
                    return potentialVersion;
                }
            }

            // Fallback: return the whole filename
            return fileName;
        }
    }

    public DateTimeOffset? LastModified { get; set; }
    public string LastModifiedDisplay => LastModified?.LocalDateTime.ToLongDateString() ?? string.Empty;

    public long? SizeInBytes { get; set; }
    /// <summary>
    /// Binary megabytes to two decimals: 52428800 bytes shows as "50.00 MB".
    /// </summary>
    public string SizeDisplay => SizeInBytes is null
            ? string.Empty
            : $"{SizeInBytes.Value / 1024.0 / 1024.0:F2} MB";
}
