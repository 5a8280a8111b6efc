using System.Collections.Concurrent;

namespace AlveTro.Common.Helper;

/// <summary>
/// Rules for folder paths operators configure in Tools &gt; Options &gt; General.
/// </summary>
public static class AlveTroPaths
{
    /// <summary>
    /// The default root for AlveTro working folders.
    /// </summary>
    public const string DefaultImportExportPath = @"C:\AlveTro";

    /// <summary>
    /// Normalizes a configured folder without any validation or filesystem work.
    /// Empty/blank input, input that resolves to exactly a system drive's root (for example
    /// "C:" or "C:\"), and input equal to <see cref="DefaultImportExportPath"/> itself all
    /// mean "use <paramref name="root"/>" (default <see cref="DefaultImportExportPath"/>), so
    /// an operator who has never deliberately chosen a custom folder keeps getting the
    /// default. A bare drive letter typed together with its colon ("E:" rather than "E:\")
    /// is given its root separator — see the overload below.
    /// </summary>
    public static string NormalizeImportExportFolder(string? configured)
        => NormalizeImportExportFolder(configured, DefaultImportExportPath);

    public static string NormalizeImportExportFolder(string? configured, string root)
    {
        // Trailing slashes are removed first, so "C:\" becomes "C:" and can be caught by the
        // system-drive check below.
        var trimmed = (configured ?? string.Empty).Trim().TrimEnd('\\', '/');

        // The default path is compared case-insensitively against the trimmed input, so
        // "c:\alvetro\" also maps to root.
        if (trimmed.Length == 0 ||
            IsSystemDriveRoot(trimmed) ||
            PathsEqual(trimmed, DefaultImportExportPath))
        {
            return root;
        }

        // "E:" is not "E:\" — .NET treats a bare drive letter with its colon as "this
        // directory, relative to drive E's CURRENT directory", so left alone it resolves under
        // whatever folder the process happened to start in, not to the drive root an operator
        // sees in Explorer.
        if (IsBareDriveLetter(trimmed))
        {
            return trimmed + "\\";
        }

        return trimmed;
    }

    /// <summary>
    /// Normalizes <paramref name="configured"/>, then guarantees the result is a usable
    /// folder, quietly substituting the default rather than raising an error dialog in
    /// front of an operator. Safe to call from any context.
    /// </summary>
    public static string ResolveImportExportFolder(string? configured)
        => ResolveImportExportFolder(configured, DefaultImportExportPath);

    public static string ResolveImportExportFolder(string? configured, string root)
    {
        // Fallback order: the normalized path, then root, then the built-in default.
        var path = NormalizeImportExportFolder(configured, root);
        if (TryEnsureDirectory(path))
        {
            return path;
        }

        if (TryEnsureDirectory(root))
        {
            return root;
        }

        // Even "root" being unwritable still has to be answered with SOMETHING — callers
        // treat this as infallible.
        TryEnsureDirectory(DefaultImportExportPath);
        return DefaultImportExportPath;
    }

    /// <summary>
    /// How long a result from <see cref="IsNetworkFolderReachable"/> is reused before the
    /// share is probed again — long enough that resolving the same folder several times in
    /// one operation hits the share only once, short enough that an operator who fixes a
    /// network outage is not stuck with a stale "unreachable" answer for long.
    /// </summary>
    private static readonly TimeSpan ReachabilityCacheLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Bounds how long path resolution waits on a UNC share that never answers — a dead VPN
    /// tunnel or a hung name lookup can block <see cref="Directory.Exists"/> itself for tens
    /// of seconds.
    /// </summary>
    private static readonly TimeSpan NetworkProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Keyed by share root and case-insensitive, so "\\srv\share" and "\\SRV\Share" share a single
    /// cache entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (bool Reachable, DateTime CheckedAt)> _networkReachability
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Rejects blank input, bare drive letters, filesystem roots, Program Files, and Windows directories.</summary>
    public static bool IsUnsafeRootFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        // A bare drive letter is checked before GetFullPath, because GetFullPath would resolve
        // "E:" against that drive's current directory and might not give its root.
        var trimmed = path.Trim().TrimEnd('\\', '/');
        if (IsBareDriveLetter(trimmed))
        {
            return true;
        }

        string resolved;
        try
        {
            // Resolving relative segments first means "C:\Tools\..\Windows" is still caught as the
            // Windows folder.
            resolved = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception)
        {
            return true;
        }

        var root = Path.GetPathRoot(resolved);
        // Catches a path that resolves to a drive root or a UNC share root, e.g. "D:\" or
        // "\\server\share".
        if (!string.IsNullOrEmpty(root) && PathsEqual(Path.TrimEndingDirectorySeparator(root), resolved))
        {
            return true;
        }

        ReadOnlySpan<Environment.SpecialFolder> blockedFolders =
        [
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.Windows
        ];

        foreach (var folder in blockedFolders)
        {
            var blocked = Environment.GetFolderPath(folder);
            // A special folder with no value on this platform (for example ProgramFilesX86 on some
            // systems) is skipped and does not block anything.
            if (string.IsNullOrEmpty(blocked))
            {
                continue;
            }

            blocked = Path.TrimEndingDirectorySeparator(Path.GetFullPath(blocked));
            // The added separator stops "C:\Windows" from blocking an unrelated sibling such as
            // "C:\WindowsData", while its subfolders are still blocked.
            if (PathsEqual(resolved, blocked) ||
                resolved.StartsWith(blocked + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsNetworkPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // DriveInfo needs a *mapped* drive letter and returns nothing for a UNC path, so a
        // UNC path (in either slash direction) is recognised by sight before consulting the
        // drive table.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            var root = Path.GetPathRoot(path);
            // DriveInfo can throw on an odd root; any error counts as "not network", so the
            // reachability probe is skipped.
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Probes whether the share rooted at the path answers within
    /// <see cref="NetworkProbeTimeout"/>, reusing an answer that is still fresh (see
    /// <see cref="ReachabilityCacheLifetime"/>). A refused, timed-out, or still-hung lookup
    /// all count as "unreachable" — see <see cref="TryEnsureDirectory"/> for why treating any
    /// of them as an ordinary `false` is the difference between a fallback and a hang.
    /// </summary>
    private static bool IsNetworkFolderReachable(string path)
    {
        string share;
        try
        {
            share = Path.GetPathRoot(path);
        }
        catch (Exception)
        {
            return false;
        }

        if (string.IsNullOrEmpty(share))
        {
            return false;
        }

        // A fresh cached answer is returned without touching the share, whether it was true or
        // false.
        if (_networkReachability.TryGetValue(share, out var cached)
            && DateTime.UtcNow - cached.CheckedAt < ReachabilityCacheLifetime)
        {
            return cached.Reachable;
        }

        bool reachable;
        try
        {
            // The probe runs on a pool thread so the wait can give up after the timeout. A hung
            // probe keeps running in the background and its late result is discarded.
            var probe = Task.Run(() => Directory.Exists(share));
            reachable = probe.Wait(NetworkProbeTimeout) && probe.Result;
        }
        catch (Exception)
        {
            reachable = false;
        }

        // Failures are cached too, so repeated resolves during an outage each cost at most one
        // timeout per cache lifetime.
        _networkReachability[share] = (reachable, DateTime.UtcNow);
        return reachable;
    }

    /// <summary>
    /// Forgets every cached share-reachability answer so the very next
    /// <see cref="IsNetworkFolderReachable"/> call probes the drive again.
    /// </summary>
    public static void ResetReachabilityCache() => _networkReachability.Clear();

    /// <summary>True for "H:"-style input: a single drive letter followed by its colon and nothing else.</summary>
    private static bool IsBareDriveLetter(string path)
        => path.Length == 2 && char.IsLetter(path[0]) && path[1] == ':';

    /// <summary>
    /// Only the bare "X:" form is matched here, because trailing separators were already trimmed by
    /// the caller.
    /// </summary>
    private static bool IsSystemDriveRoot(string path)
        => IsBareDriveLetter(path) &&
           char.ToUpperInvariant(path[0]) == char.ToUpperInvariant(Environment.SystemDirectory[0]);

    private static bool PathsEqual(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Creates <paramref name="path"/> and reports failure as an ordinary <c>false</c>,
    /// including <see cref="ArgumentException"/> and <see cref="NotSupportedException"/>
    /// for a path that is not a valid directory to create.
    ///
    /// A network path is checked against <see cref="IsNetworkFolderReachable"/> first and never
    /// handed to <see cref="Directory.CreateDirectory"/> when its share is unreachable: a
    /// dead VPN tunnel or hung name lookup makes that call effectively never return, and a
    /// hang is far worse for an operator than a falsely-reported failure.
    /// </summary>
    private static bool TryEnsureDirectory(string path)
    {
        // Local paths skip the probe and go straight to CreateDirectory.
        if (IsNetworkPath(path) && !IsNetworkFolderReachable(path))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException
                                 or UnauthorizedAccessException
                                 or ArgumentException
                                 or NotSupportedException
                                 or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Trims <paramref name="configured"/>; blank input, or input that
    /// <see cref="IsUnsafeRootFolder"/> rejects, means <see cref="DefaultImportExportPath"/>.
    /// </summary>
    public static string NormalizeRootFolder(string? configured)
    {
        var trimmed = (configured ?? string.Empty).Trim().TrimEnd('\\', '/');

        // Trailing separators are trimmed here and also re-checked inside IsUnsafeRootFolder, so
        // "C:\" and "C:" are rejected the same way.
        if (trimmed.Length == 0 || IsUnsafeRootFolder(trimmed))
        {
            return DefaultImportExportPath;
        }

        return trimmed;
    }

    /// <summary>
    /// Normalizes <paramref name="configured"/>, then guarantees the result is a usable folder —
    /// quietly substituting the default rather than raising an error dialog in front of an
    /// operator. Safe to call from any context.
    /// </summary>
    public static string ResolveRootFolder(string? configured)
    {
        var path = NormalizeRootFolder(configured);
        if (TryEnsureDirectory(path))
        {
            return path;
        }

        TryEnsureDirectory(DefaultImportExportPath);
        return DefaultImportExportPath;
    }
}
