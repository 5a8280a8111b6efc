using System;
using AlveTro.Common.Services;

namespace AlveTro.Common.Models.Diagnostics;

/// <summary>
/// SQL Server's settings and memory state at the moment a
/// resource-limit error was reported: what edition is running,
/// how much memory it is allowed to use, and how much memory the
/// computer itself has.
/// </summary>
public sealed record SqlMemorySnapshot
{
    /// <summary>
    /// SERVERPROPERTY('Edition'), for example
    /// "Express Edition (64-bit)" or "Standard Edition
    /// (64-bit)". Null if the value could not be read.
    /// </summary>
    public string? Edition { get; init; }

    /// <summary>
    /// SERVERPROPERTY('EngineEdition'): 2 is Standard, 3 is Enterprise
    /// and Developer, and 4 is SQL Server Express. Null if the
    /// value could not be read.
    /// </summary>
    public int? EngineEdition { get; init; }

    /// <summary>
    /// sys.configurations.max_server_memory, in megabytes.
    /// </summary>
    public long? MaxServerMemoryMb { get; init; }

    /// <summary>
    /// The computer's total physical memory, in megabytes.
    /// </summary>
    public long? TotalPhysicalMemoryMb { get; init; }

    /// <summary>
    /// Memory the computer has free right now, in megabytes.
    /// </summary>
    public long? AvailablePhysicalMemoryMb { get; init; }

    /// <summary>
    /// The computer's own report of its memory state, for example
    /// "Available physical memory is high." or
    /// "Available physical memory is low."
    /// </summary>
    public string? SystemMemoryState { get; init; }

    /// <summary>
    /// sys.dm_os_sys_memory.sqlserver_physical_memory_in_use_kb, in
    /// megabytes: how much of that memory SQL Server is holding
    /// right now.
    /// </summary>
    public long? SqlServerMemoryInUseMb { get; init; }

    /// <summary>
    /// True when EngineEdition is 4 (SQL Server Express) or the
    /// edition name contains "Express".
    /// </summary>
    public bool IsExpress => EngineEdition == 4 || (Edition?.Contains("Express", StringComparison.OrdinalIgnoreCase) == true);
}

/// <summary>
/// A plain-language diagnosis of why SQL Server could not do what
/// the application asked: what happened, what the person at the store can
/// do about it, and whether the fix needs support.
/// </summary>
/// <remarks>
/// The two text properties can be shown by anything downstream of
/// a SqlException without knowing anything about SQL Server. They are
/// written as plain sentences, with no error codes.
/// </remarks>
public sealed record SqlResourceDiagnosis(SqlResourceCause Cause, string WhatHappened, string WhatYouCanDo, bool NeedsSupport)
{
    /// <summary>
    /// max_server_memory below this is treated as a misconfiguration.
    /// </summary>
    public const long MinimumSensibleMaxServerMemoryMb = 1024;

    /// <summary>
    /// Available physical memory below this fraction of the total
    /// points at the whole computer being short on memory rather than
    /// at SQL Server's own settings.
    /// </summary>
    public const double LowAvailableMemoryFraction = 0.10;

    /// <summary>
    /// Total physical memory below this is treated as a computer too
    /// small for the store's data.
    /// </summary>
    public const long SmallComputerMemoryMb = 8192;

    /// <summary>
    /// Used where the store cannot fix the problem itself. Each diagnosis that uses it also sets
    /// NeedsSupport to true.
    /// </summary>
    private const string ContactSupport = "This needs a change to how SQL Server is set up. Use Contact Support to get it fixed.";

    /// <summary>
    /// Builds the plain-language explanation for one error, given how it
    /// had already been classified and what the server itself reported
    /// about memory at the time.
    /// </summary>
    public static SqlResourceDiagnosis Diagnose(SqlResourceFailureKind kind, SqlMemorySnapshot? memory)
    {
        // Only OutOfMemory looks at the snapshot. Every other kind ignores it, so memory may be
        // null for those.
        switch (kind)
        {
            case SqlResourceFailureKind.LogFull:
                return new SqlResourceDiagnosis(
                    Cause: SqlResourceCause.LogFull,
                    WhatHappened: "SQL Server's transaction log file is full, so it could not save your data.",
                    WhatYouCanDo: ContactSupport,
                    NeedsSupport: true);

            case SqlResourceFailureKind.DataFileFull:
                return new SqlResourceDiagnosis(
                    Cause: SqlResourceCause.DataFileFull,
                    WhatHappened: "SQL Server could not make the AlveTro database any larger. The disk may be full.",
                    WhatYouCanDo: "Free up space on the drive that holds SQL Server's data, then try again. If the drive has plenty of space, use Contact Support.",
                    NeedsSupport: false);

            case SqlResourceFailureKind.ExpressSizeLimit:
                return new SqlResourceDiagnosis(
                    Cause: SqlResourceCause.ExpressSizeLimit,
                    WhatHappened: "The AlveTro database has reached the 10 GB size limit of SQL Server Express.",
                    WhatYouCanDo: ContactSupport,
                    NeedsSupport: true);

            case SqlResourceFailureKind.OutOfMemory:
                return DiagnoseMemory(memory);

            // Any kind not listed here, including values added to the enum later, gets the generic
            // message.
            default:
                return new SqlResourceDiagnosis(
                    Cause: SqlResourceCause.Undetermined,
                    WhatHappened: "SQL Server could not save your data.",
                    WhatYouCanDo: "Try again. If it happens again, use Contact Support.",
                    NeedsSupport: false);
        }
    }

    /// <summary>
    /// The checks run in order and the first match wins. A low max_server_memory setting is
    /// reported before the computer's state, because changing the setting solves the problem even
    /// on a busy machine.
    /// </summary>
    private static SqlResourceDiagnosis DiagnoseMemory(SqlMemorySnapshot? memory)
    {
        // Every field of the snapshot can be null; a value that could not
        // be read never counts as a finding.

        // SQL Server's own memory ceiling is set too low.
        if (memory?.MaxServerMemoryMb is { } maxMb && maxMb < MinimumSensibleMaxServerMemoryMb)
        {
            return new SqlResourceDiagnosis(SqlResourceCause.MaxServerMemoryTooLow, $"SQL Server ran out of memory. It is set to use no more than {maxMb:N0} MB, which is too little for AlveTro.", ContactSupport, NeedsSupport: true);
        }

        // The computer itself is low on memory.
        bool reportedLow = memory?.SystemMemoryState?.Contains("low", StringComparison.OrdinalIgnoreCase) == true;
        // Example: with 16384 MB total the cutoff is 1638.4 MB, so 1500 MB free counts as low. The
        // totalMb > 0 check keeps a zero total from making everything count as low.
        bool littleFree = memory is { TotalPhysicalMemoryMb: { } totalMb, AvailablePhysicalMemoryMb: { } availableMb }
            && totalMb > 0
            && availableMb < totalMb * LowAvailableMemoryFraction;

        // The OS report alone is enough. The free-memory sentence is added only when both figures
        // were read.
        if (reportedLow || littleFree)
        {
            string freeText = memory is { TotalPhysicalMemoryMb: { } total, AvailablePhysicalMemoryMb: { } avail } && total > 0
                ? $" Only {Gb(avail)} of its {Gb(total)} of memory was free."
                : string.Empty;

            return new SqlResourceDiagnosis(SqlResourceCause.ComputerLowOnMemory, "SQL Server ran out of memory because the computer it runs on is low on memory." + freeText, "Close other programs on that computer, or restart it, then use Try Again. If it happens again, use Contact Support.", NeedsSupport: false);
        }

        // The computer has little memory in total.
        if (memory?.TotalPhysicalMemoryMb is { } smallMb && smallMb > 0 && smallMb < SmallComputerMemoryMb)
        {
            return new SqlResourceDiagnosis(SqlResourceCause.SmallComputer, "SQL Server ran out of memory. The computer it runs on has " + Gb(smallMb) + " of memory, which is not enough for your store's data.", "Restarting that computer may get this import through. For a lasting fix, use Contact Support.", NeedsSupport: true);
        }

        // Express is checked last, because its memory cap applies whatever size the computer is.
        if (memory?.IsExpress == true)
        {
            return new SqlResourceDiagnosis(SqlResourceCause.ExpressMemoryCap, "SQL Server ran out of memory. SQL Server Express limits itself to a small amount of memory, whatever the computer has.", "Restarting the computer may get this import through. If it keeps happening, use Contact Support.", NeedsSupport: true);
        }

        return new SqlResourceDiagnosis(SqlResourceCause.Undetermined, "SQL Server ran out of memory while saving your data.", "Close other programs on the computer running SQL Server, or restart it, then use Try Again. If it happens again, use Contact Support.", NeedsSupport: false);
    }

    /// <summary>
    /// Example: 6144 gives "6 GB" and 12800 gives "12.5 GB". The format has one optional decimal
    /// place.
    /// </summary>
    private static string Gb(long mb) => $"{(double)mb / 1024:0.#} GB";
}
