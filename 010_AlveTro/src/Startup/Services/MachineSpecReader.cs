using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlveTro.Startup.Services;

/// <summary>
/// Best-effort, read-only gathering of machine specs (installed RAM and CPU model) for the Add
/// Computer approval e-mail. Every accessor is guarded: the fields are informational only, so a
/// failure must never abort onboarding - <see cref="TryGetTotalMemoryKb"/> and
/// <see cref="TryGetProcessorName"/> simply return null and the block renders whatever it has.
/// </summary>
internal static partial class MachineSpecReader
{
    internal const int MaxProcessorNameLength = 100;
    private const string CpuKeyPath = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";

    /// <summary>Total installed physical RAM in kibibytes, or null when unreadable.</summary>
    internal static long? TryGetTotalMemoryKb()
    {
        try
        {
            // GC.GetGCMemoryInfo reports the memory the GC sees as available, which a container or
            // job limit can cap below installed RAM. A zero or negative value is treated as
            // unreadable rather than reported as 0 KB.
            var info = GC.GetGCMemoryInfo();
            var bytes = info.TotalAvailableMemoryBytes;
            // Integer division truncates: 17,179,869,184 bytes gives 16,777,216 KB.
            return bytes > 0 ? bytes / 1024L : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>CPU model string (e.g. "AMD Ryzen 7 7800X3D 8-Core Processor"), or null.</summary>
    internal static string? TryGetProcessorName()
    {
        try
        {
            // OpenSubKey returns null when the key is absent; the null flows through as a null
            // name rather than throwing.
            using var key = Registry.LocalMachine.OpenSubKey(CpuKeyPath);
            return NormalizeProcessorName(key?.GetValue("ProcessorNameString") as string);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims, collapses the space runs vendors pad the registry value with, and clamps to
    /// <see cref="MaxProcessorNameLength"/>. Null for blank input.
    /// </summary>
    internal static string? NormalizeProcessorName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Whitespace is trimmed before collapsing, so leading padding never becomes a single
        // leading space. "Intel(R)   Core(TM)" becomes "Intel(R) Core(TM)".
        var collapsed = MultipleSpaces().Replace(raw.Trim(), " ");
        return collapsed.Length <= MaxProcessorNameLength
            ? collapsed
            : collapsed.Substring(0, MaxProcessorNameLength).TrimEnd();
    }

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex MultipleSpaces();
}
