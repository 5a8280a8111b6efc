using System.Text.Json;

namespace AlveTro.Common.Helper;

/// <summary>One shared framework the process runs on, and the files its manifest lists that are gone.</summary>
public sealed record FrameworkCheck(string Framework, string Directory, IReadOnlyList<string> MissingFiles);

/// <summary>
/// Detects a damaged shared .NET runtime: files its frameworks' deps.json manifests list that are
/// missing on disk, and load failures that name a framework assembly.
/// </summary>
public static class FrameworkIntegrity
{
    /// <summary>
    /// Checks every shared framework directory the process loaded assemblies from against that
    /// framework's deps.json.
    /// </summary>
    public static IReadOnlyList<FrameworkCheck> CheckCurrentRuntime()
    {
        var results = new List<FrameworkCheck>();
        foreach (var directory in FrameworkDirectories())
        {
            // A framework directory is shared/<Framework>/<version>; its manifest is <Framework>.deps.json.
            var framework = Path.GetFileName(Path.GetDirectoryName(directory)) ?? string.Empty;
            var manifest = Path.Combine(directory, framework + ".deps.json");
            if (!File.Exists(manifest))
            {
                continue;
            }

            var missing = ListedFiles(manifest)
                .Where(file => !File.Exists(Path.Combine(directory, file)))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();
            results.Add(new FrameworkCheck(framework, directory, missing));
        }

        return results;
    }

    /// <summary>
    /// The simple name of a shared-framework assembly that an exception (or any inner exception)
    /// failed to load, or null when the failure names none.
    /// </summary>
    public static string? FindMissingFrameworkAssembly(Exception? ex)
    {
        var frameworkNames = FrameworkAssemblyNames();
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var found = FindMissingFrameworkAssembly(inner);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            var fileName = current switch
            {
                FileNotFoundException notFound => notFound.FileName,
                FileLoadException loadFailed => loadFailed.FileName,
                _ => null,
            };
            var simpleName = SimpleName(fileName);
            if (simpleName != null && frameworkNames.Contains(simpleName))
            {
                return simpleName;
            }
        }

        return null;
    }

    /// <summary>The explanation shown to the user for a list of missing runtime files.</summary>
    public static string DescribeDamage(IReadOnlyList<string> missingFiles)
    {
        var files = missingFiles ?? Array.Empty<string>();
        var shown = string.Join(", ", files.Take(5));
        var more = files.Count > 5 ? $" and {files.Count - 5} more" : string.Empty;
        return $"The .NET runtime on this computer is damaged: {files.Count} of its files are missing ({shown}{more}).";
    }

    private static IEnumerable<string> FrameworkDirectories()
    {
        return TrustedPlatformAssemblies()
            .Select(Path.GetDirectoryName)
            .Where(dir => dir != null && dir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains("shared"))
            .Distinct(StringComparer.OrdinalIgnoreCase)!;
    }

    private static HashSet<string> FrameworkAssemblyNames()
    {
        var frameworkDirectories = FrameworkDirectories().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return TrustedPlatformAssemblies()
            .Where(path => frameworkDirectories.Contains(Path.GetDirectoryName(path) ?? string.Empty))
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrEmpty(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)!;
    }

    private static IEnumerable<string> TrustedPlatformAssemblies()
    {
        var list = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? string.Empty;
        return list.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>The runtime and native file names a deps.json lists.</summary>
    private static IEnumerable<string> ListedFiles(string manifest)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(manifest));
        if (!document.RootElement.TryGetProperty("targets", out var targets))
        {
            return Array.Empty<string>();
        }

        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets.EnumerateObject())
        {
            foreach (var library in target.Value.EnumerateObject())
            {
                foreach (var kind in new[] { "runtime", "native" })
                {
                    if (library.Value.ValueKind == JsonValueKind.Object && library.Value.TryGetProperty(kind, out var assets))
                    {
                        foreach (var asset in assets.EnumerateObject())
                        {
                            files.Add(Path.GetFileName(asset.Name));
                        }
                    }
                }
            }
        }

        return files;
    }

    private static string? SimpleName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        try
        {
            // "System.Foo, Version=10.0.0.0, ..." or a path to System.Foo.dll.
            return fileName.Contains(',')
                ? new System.Reflection.AssemblyName(fileName).Name
                : Path.GetFileNameWithoutExtension(fileName);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
