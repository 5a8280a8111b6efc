using System;
using System.Configuration;
using System.Reflection;
using AlveTro.Common.Models;

namespace AlveTro.Common;

/// <summary>
/// Application-wide source of truth for version information of the running build.
///
/// <para>
/// The assembly version encodes the build date: the minor part is the year after 2000,
/// the build part is month and day (<c>MDD</c>), and the revision part counts two-second
/// steps within that day.
/// </para>
/// </summary>
public static class AlveTroVersionSettings
{
    /// <summary>
    /// Lazily computed caches; they are filled on first access and never reset.
    /// </summary>
    private static string? programVersionSemVer;
    private static DateTime? programBuildDate;
    private static string? programVersionlong;
    private static string? programVersionShort;

    /// <summary>
    /// Raw four-part <see cref="Version"/> of the executing assembly, or <c>1.1.1.0</c> when none is set.
    /// Fallback source for <see cref="ProgramVersionSemVer"/> when the assembly carries no
    /// <see cref="AssemblyInformationalVersionAttribute"/>.
    /// </summary>
    public static Version SystemVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 1, 1, 0);

    /// <summary>
    /// Canonical user-facing version. Reads
    /// <see cref="AssemblyInformationalVersionAttribute"/> and strips any build metadata after <c>+</c>.
    /// </summary>
    public static string ProgramVersionSemVer
    {
        get
        {
            if (string.IsNullOrEmpty(programVersionSemVer))
            {
                string? infoVersion = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;

                if (!string.IsNullOrEmpty(infoVersion))
                {
                    // Strip build metadata ("+...") so the value is a clean version number.
                    int plusIndex = infoVersion.IndexOf('+');
                    // For example, "26.412.5+abc123" becomes "26.412.5".
                    programVersionSemVer = plusIndex >= 0 ? infoVersion.Substring(0, plusIndex) : infoVersion;
                }
                else if (SystemVersion != null)
                {
                    // Fallback when no informational version is stamped: build it from the decoded build date.
                    programVersionSemVer = $"{ProgramBuildDate.Year - 2000}.{ProgramBuildDate:Mdd}.{SystemVersion.Revision}";
                }
            }
            // Returned only when no informational version exists and the fallback produced
            // nothing.
            return programVersionSemVer ?? "1.0.0 (unknown)";
        }
    }

    /// <summary>
    /// The version's decoded build date. Derived from <see cref="SystemVersion"/>:
    /// year = <c>2000 + Minor</c>, month = <c>Build / 100</c>, day = <c>Build % 100</c>,
    /// plus <c>Revision * 2</c> seconds.
    ///
    /// <para>
    /// Falls back to 2000-01-01 when the version parts don't form a valid date.
    /// </para>
    /// </summary>
    public static DateTime ProgramBuildDate
    {
        get
        {
            // Cached after the first decode, including the 2000-01-01 fallback.
            if (programBuildDate != null)
            {
                return programBuildDate.Value;
            }

            try
            {
                int year = 2000 + SystemVersion.Minor;
                // Build is already an integer, so the division truncates; for example, Build 412
                // gives month 4 and day 12.
                int month = (int)Math.Floor((double)(SystemVersion.Build / 100));
                int day = SystemVersion.Build % 100;
                // Revision counts two-second steps; for example, 21600 gives 43200 seconds, which
                // is 12:00.
                int seconds = SystemVersion.Revision * 2;
                // An invalid month or day, such as Build 1332, throws and is caught below.
                programBuildDate = new DateTime(year, month, day).AddSeconds(seconds);
            }
            catch
            {
                // Version parts that don't decode to a valid calendar date fall through here
                // rather than throwing through accessors that run at startup.
                programBuildDate = new DateTime(2000, 1, 1);
            }
            return programBuildDate.Value;
        }
    }

    /// <summary>
    /// Short diagnostic label — the first three parts of <see cref="SystemVersion"/>
    /// (Major.Minor.Build).
    /// </summary>
    public static string ProgramVersion
    {
        get
        {
            // Keeps the first computed label; this builds Major.Minor.Build, so it never contains
            // the revision.
            if (SystemVersion != null && string.IsNullOrEmpty(programVersionShort))
            {
                programVersionShort = $"{SystemVersion.Major}.{SystemVersion.Minor}.{SystemVersion.Build}";
            }
            if (!string.IsNullOrEmpty(programVersionShort)) return programVersionShort;
            return "1.0.0.0";
        }
    }

    /// <summary>
    /// Long diagnostic label — full four-part version plus the decoded build date.
    /// </summary>
    public static string ProgramVersionLong
    {
        get
        {
            if (SystemVersion != null && string.IsNullOrEmpty(programVersionlong))
            {
                // Formats the build date with the current culture, so the label varies by locale.
                programVersionlong = $"{SystemVersion} ({ProgramBuildDate})";
            }
            if (!string.IsNullOrEmpty(programVersionlong)) return programVersionlong;
            return "1.0.0.0 (unknown)";
        }
    }

    /// <summary>
    /// Default FTP address for transactional imports: the TransactionalImportsFTPAddress entry of
    /// the app's appSettings, or empty when it is not set.
    /// </summary>
    public static string TransactionalImportsFTPAddress => AppSetting(nameof(TransactionalImportsFTPAddress));

    /// <summary>
    /// Default FTP address for timed imports: the TimedImportsFTPAddress entry of the app's
    /// appSettings, or empty when it is not set.
    /// </summary>
    public static string TimedImportsFTPAddress => AppSetting(nameof(TimedImportsFTPAddress));

    /// <summary>
    /// Default FTP address for the price book auto import: the PriceBookAutoImportFTPAddress entry
    /// of the app's appSettings, or empty when it is not set.
    /// </summary>
    public static string PriceBookAutoImportFTPAddress => AppSetting(nameof(PriceBookAutoImportFTPAddress));

    private static string AppSetting(string key) => ConfigurationManager.AppSettings[key] ?? string.Empty;

    /// <summary>
    /// Details of the SQL Server version in use; null until set.
    /// </summary>
    public static SQLServerVersionResult? SQLServerVersionDetails { get; set; }

    /// <summary>
    /// Returns true when <paramref name="databaseVersionString"/> (a release version stored in SQL Server)
    /// is strictly newer than the currently-running build. Returns false for null or empty input.
    /// </summary>
    public static bool IsRunningVersionOlderThan(string databaseVersionString)
    {
        // Null or blank database values never report the running build as outdated.
        if (string.IsNullOrWhiteSpace(databaseVersionString)) return false;

        return CompareVersionStrings(ProgramVersionSemVer, databaseVersionString) < 0;
    }

    /// <summary>
    /// Compares two dotted version strings part by part as integers.
    /// A missing or non-numeric part on either side ends the comparison as equal
    /// (e.g., "26.412.0" == "26.412").
    /// </summary>
    private static int CompareVersionStrings(string a, string b)
    {
        string[] partsA = a.Split('.');
        string[] partsB = b.Split('.');

        int maxParts = Math.Max(partsA.Length, partsB.Length);
        for (int i = 0; i < maxParts; i++)
        {
            // Once one side runs out of parts, the result is equal; for example, "26.412.0"
            // against "26.412" compares as 0, and so does "26.412" against "26.412.9".
            if (!TryGetPart(partsA, i, out int valueA) || !TryGetPart(partsB, i, out int valueB))
            {
                return 0; // Invalid format - treat as equal
            }

            // Index 2 is the third part, the revision in the fallback SemVer; a negative value is
            // shifted by 65536, so -1 compares as 65535.
            if (i == 2)
            {
                if (valueA < 0) valueA += 65536;
                if (valueB < 0) valueB += 65536;
            }

            if (valueA != valueB)
            {
                // The first differing part decides the result; for example, 26.411 is less than
                // 26.412.
                return valueA.CompareTo(valueB);
            }
        }

        return 0; // All parts matched exactly
    }

    internal static bool TryGetPart(string[] parts, int index, out int value)
    {
        value = 0;
        // A blank or non-numeric part such as "beta" fails the parse and ends the comparison as
        // equal.
        return index < parts.Length && int.TryParse(parts[index], out value);
    }
}
