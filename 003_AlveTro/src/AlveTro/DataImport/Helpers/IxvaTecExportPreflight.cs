using System.Data;
using System.Data.OleDb;
using System.Globalization;

namespace AlveTro.DataImport.Helpers;

/// <summary>
/// The concrete reason the IxvaTec export could not be attempted.
///
/// "None" means the checks passed; any other value means nothing was written.
/// </summary>
public enum IxvaTecExportBlocker
{
    /// <summary>
    /// Only None lets the export run; every other value is shown to the user through ToUserMessage.
    /// </summary>
    None,
    FileMissing,
    ReadOnlyAttribute,
    NoWritePermission,
    LockedByAnotherProcess,
    FolderNotWritable,
    MMImportMissing,
    MMImportNotUpdatable,
    DatabaseOpenedReadOnly,
    UnexpectedError
}

/// <param name="Blocker">Which check failed, or None.</param>
/// <param name="FilePath">The file that was probed.</param>
/// <param name="Detail">What exactly went wrong, when Windows or the provider reported it.</param>
public sealed record IxvaTecExportPreflightResult(
    IxvaTecExportBlocker Blocker,
    string FilePath,
    string? Detail = null)
{
    /// <summary>Execution may continue to the price write.</summary>
    public bool CanProceed => Blocker == IxvaTecExportBlocker.None;

    public static IxvaTecExportPreflightResult Ok(string filePath)
        => new(IxvaTecExportBlocker.None, filePath);
}

/// <summary>
/// Probes the IxvaTec export before and after the database is opened.
/// </summary>
public static class IxvaTecExportPreflight
{
    public const string MMImportTable = "MMImport";

    /// <summary>
    /// OLE DB Services=-4 turns off the provider's session pooling, so the .ldb lock is released
    /// when the connection closes rather than staying held by a pooled session.
    /// </summary>
    public static string BuildAceConnectionString(string rsFilePath)
        => "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + rsFilePath
           + ";Jet OLEDB:Database Password=YOUR_DATABASE_PASSWORD;OLE DB Services=-4";

    /// <summary>
    /// True when Access has a lock file beside the database.
    /// </summary>
    public static bool LockFileExists(string rsFilePath)
    {
        try
        {
            // Access keeps its lock file beside the database, with the same name and the extension
            // .ldb. A path that cannot be parsed counts as no lock.
            return File.Exists(Path.ChangeExtension(rsFilePath, ".ldb"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The invariant-culture text written to the Retail column.
    /// </summary>
    public static string FormatRetail(decimal value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks everything that can be determined without opening the database.
    /// </summary>
    public static IxvaTecExportPreflightResult CheckFileSystem(string rsFilePath)
    {
        // A blank or null path is reported as FileMissing, with an empty FilePath so the message
        // never shows null.
        if (string.IsNullOrWhiteSpace(rsFilePath) || !File.Exists(rsFilePath))
        {
            return new(IxvaTecExportBlocker.FileMissing, rsFilePath ?? string.Empty);
        }

        try
        {
            // The attribute is checked first because it has a specific, actionable message;
            // otherwise the ReadWrite open below would fail with a generic access error.
            if ((File.GetAttributes(rsFilePath) & FileAttributes.ReadOnly) != 0)
            {
                return new(IxvaTecExportBlocker.ReadOnlyAttribute, rsFilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(IxvaTecExportBlocker.NoWritePermission, rsFilePath, ex.Message);
        }

        // The folder check runs before the open, because a file that can be written is still
        // unusable when Access cannot create its lock file beside it.
        var folderResult = CheckFolderAcceptsNewFiles(rsFilePath);
        if (!folderResult.CanProceed)
        {
            return folderResult;
        }

        try
        {
            // FileShare.ReadWrite lets this open succeed while IxvaTec shares the file normally.
            // It fails only on an exclusive holder or on missing rights, which the two catches
            // tell apart.
            using (File.Open(rsFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            return new(IxvaTecExportBlocker.NoWritePermission, rsFilePath, ex.Message);
        }
        catch (IOException ex)
        {
            // Any IOException other than an access denial is taken to be another process holding
            // the file.
            return new(IxvaTecExportBlocker.LockedByAnotherProcess, rsFilePath, ex.Message);
        }

        return IxvaTecExportPreflightResult.Ok(rsFilePath);
    }

    /// <summary>
    /// Proves the folder still takes new files, because Access must be able to
    /// create its .ldb lock file beside the database.
    /// </summary>
    private static IxvaTecExportPreflightResult CheckFolderAcceptsNewFiles(string rsFilePath)
    {
        var directory = Path.GetDirectoryName(rsFilePath);
        // A bare file name with no folder part has no folder to probe, so the check passes and
        // CheckDatabase must catch any problem.
        if (string.IsNullOrEmpty(directory))
        {
            return IxvaTecExportPreflightResult.Ok(rsFilePath);
        }

        // A new GUID per call keeps concurrent probes from colliding and never touches an existing
        // file.
        var probe = Path.Combine(directory, $"mm-write-probe-{Guid.NewGuid():N}.tmp");
        try
        {
            using (File.Create(probe))
            {
            }

            File.Delete(probe);
            return IxvaTecExportPreflightResult.Ok(rsFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Create may have succeeded before Delete failed, so the probe file is removed here
            // too.
            TryDeleteProbe(probe);
            return new(IxvaTecExportBlocker.FolderNotWritable, rsFilePath, ex.Message);
        }
    }

    private static void TryDeleteProbe(string probePath)
    {
        try
        {
            if (File.Exists(probePath))
            {
                File.Delete(probePath);
            }
        }
        catch
        {
            // Best effort: a leftover mm-write-probe file is harmless, and the
            // failure we are reporting is the one the shop needs to see.
        }
    }

    /// <summary>
    /// Proves the open database accepts writes, which a file system test cannot.
    ///
    /// The probe performs the real INSERT inside a transaction that is always
    /// rolled back, so nothing is left behind.
    /// </summary>
    public static IxvaTecExportPreflightResult CheckDatabase(
        OleDbConnection openConn,
        string rsFilePath,
        string probeStoreNumber)
    {
        // The schema check runs first so that a missing or linked table gets its own message
        // instead of a generic refused write.
        var tableResult = CheckMMImportIsWritableTable(openConn, rsFilePath);
        if (!tableResult.CanProceed)
        {
            return tableResult;
        }

        OleDbTransaction? transaction = null;
        try
        {
            transaction = openConn.BeginTransaction();
            using var insert = CreateInsertCommand(openConn, transaction);
            // The probe product code and Retail "0" never survive, because the transaction is
            // always rolled back in the finally block.
            SetInsertValues(insert, "__MMPROBE__", "0", probeStoreNumber);
            insert.ExecuteNonQuery();
            return IxvaTecExportPreflightResult.Ok(rsFilePath);
        }
        catch (OleDbException ex)
        {
            // Any provider error on the probe insert is reported as a read-only open, because the
            // file system checks have already passed by this point.
            return new(IxvaTecExportBlocker.DatabaseOpenedReadOnly, rsFilePath, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return new(IxvaTecExportBlocker.DatabaseOpenedReadOnly, rsFilePath, ex.Message);
        }
        finally
        {
            // This is still null when BeginTransaction itself threw, and in that case there is
            // nothing to roll back.
            if (transaction != null)
            {
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                    // Nothing was committed, so there is nothing to undo.
                }

                // Dispose runs even if Rollback threw, so the transaction is never left attached
                // to the connection.
                transaction.Dispose();
            }
        }
    }

    private static IxvaTecExportPreflightResult CheckMMImportIsWritableTable(
        OleDbConnection openConn,
        string rsFilePath)
    {
        DataTable? tables;
        try
        {
            tables = openConn.GetOleDbSchemaTable(
                System.Data.OleDb.OleDbSchemaGuid.Tables,
                new object?[] { null, null, MMImportTable, null });
        }
        catch (Exception ex) when (ex is OleDbException or InvalidOperationException)
        {
            // A provider that refuses the schema call is not something this
            // check can interpret; the INSERT probe still runs afterwards, so
            // a table that truly is missing or read-only is caught there.
            return IxvaTecExportPreflightResult.Ok(rsFilePath);
        }

        // No row means no object of that name exists at all.
        if (tables == null || tables.Rows.Count == 0)
        {
            return new(IxvaTecExportBlocker.MMImportMissing, rsFilePath);
        }

        var tableType = tables.Rows[0]["TABLE_TYPE"]?.ToString() ?? string.Empty;
        if (!IsWritableTableType(tableType))
        {
            return new(IxvaTecExportBlocker.MMImportNotUpdatable, rsFilePath, tableType);
        }

        return IxvaTecExportPreflightResult.Ok(rsFilePath);
    }

    /// <summary>
    /// Any other type, such as VIEW or LINK, is taken as not accepting inserts; the user message
    /// treats it as a link to another file.
    /// </summary>
    private static bool IsWritableTableType(string tableType)
        => tableType.Equals("TABLE", StringComparison.OrdinalIgnoreCase) ||
           tableType.Equals("ACCESS TABLE", StringComparison.OrdinalIgnoreCase) ||
           tableType.Equals("PASS-THROUGH", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The parameterised insert into MMImport used by the export and its probe.
    /// </summary>
    public static OleDbCommand CreateInsertCommand(
        OleDbConnection conn,
        OleDbTransaction? tx = null)
    {
        // Product Code needs brackets because of its space. The ? placeholders are positional
        // under OLE DB, so the parameters must be added in column order.
        var command = new OleDbCommand(
            "INSERT INTO " + MMImportTable + "([Product Code],Retail,StoreNumber) VALUES (?,?,?)",
            conn,
            tx);
        // All three are sent as text; Retail is expected to come from FormatRetail, so it never
        // depends on the current culture.
        command.Parameters.Add("productCode", OleDbType.VarWChar, 255);
        command.Parameters.Add("retail", OleDbType.VarWChar, 255);
        command.Parameters.Add("storeNumber", OleDbType.VarWChar, 255);
        return command;
    }

    public static void SetInsertValues(
        OleDbCommand command,
        string productCode,
        string retail,
        string? storeNumber)
    {
        command.Parameters[0].Value = productCode;
        command.Parameters[1].Value = retail;
        // A null store number is written as an empty string rather than DBNull.
        command.Parameters[2].Value = storeNumber ?? string.Empty;
    }

    /// <summary>
    /// Explains each blocker in terms the shop can act on.
    /// </summary>
    public static string ToUserMessage(IxvaTecExportPreflightResult result)
    {
        var path = result.FilePath;
        var folder = SafeFolder(path);
        var windowsNote = string.IsNullOrWhiteSpace(result.Detail)
            ? string.Empty
            : "\n\nWindows reported: " + result.Detail;

        // The cases differ only in their advice; every failing case repeats that nothing was
        // exported.
        return result.Blocker switch
        {
            IxvaTecExportBlocker.None => string.Empty,

            IxvaTecExportBlocker.FileMissing =>
                "IxvaTec database file not found:\n" + path +
                "\n\nCheck the export path in Tools > Options. Note that the export path " +
                "and the import path are separate settings — for IxvaTec they must both " +
                "point at the folder holding IxvaTec.RS, which is normally the IxvaTec " +
                "program folder.",

            IxvaTecExportBlocker.ReadOnlyAttribute =>
                "IxvaTec.RS is marked Read-only:\n" + path +
                "\n\nRight-click the file, choose Properties, and clear the Read-only " +
                "checkbox. Then run the export again." +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone.",

            IxvaTecExportBlocker.NoWritePermission =>
                "AlveTro does not have permission to change:\n" + path +
                "\n\nAt IxvaTec sites this file lives in the POS program folder, which " +
                "Windows makes read-only for standard users. Either close AlveTro, " +
                "right-click it and choose \"Run as administrator\", or ask your IT to " +
                "grant your Windows account Modify rights on " + folder + "." + windowsNote +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone.",

            IxvaTecExportBlocker.LockedByAnotherProcess =>
                "Another program has IxvaTec.RS open exclusively:\n" + path +
                "\n\nClose IxvaTec POS on this machine and on every other machine that " +
                "uses it, then run the export again. A virus scanner examining the file " +
                "can also hold it briefly." + windowsNote +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone.",

            IxvaTecExportBlocker.FolderNotWritable =>
                "AlveTro cannot create files in:\n" + folder +
                "\n\nIxvaTec needs to create a lock file there while the database is " +
                "open, so the export cannot run until that folder allows it. Run Margin " +
                "Master as administrator, or ask your IT to grant your Windows account " +
                "Modify rights on that folder." + windowsNote +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone.",

            IxvaTecExportBlocker.MMImportMissing =>
                "The MMImport table does not exist in:\n" + path +
                "\n\nMMImport is created by IxvaTec, not by AlveTro. Confirm the " +
                "export path points at your live IxvaTec.RS rather than a copy or a " +
                "backup, and ask ECI to confirm that your IxvaTec version supports the " +
                "MMImport price feed." +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone.",

            IxvaTecExportBlocker.MMImportNotUpdatable =>
                $"MMImport cannot be written in:\n{path}\n\n" +
                $"IxvaTec reports it as \"{result.Detail}\" rather than a normal " +
                "table, which usually means it is linked to another file that Margin " +
                "Master cannot reach. Ask ECI to check the MMImport table in this " +
                "IxvaTec installation." +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone.",

            IxvaTecExportBlocker.DatabaseOpenedReadOnly =>
                "IxvaTec.RS accepted the connection but refused a test write:\n" + path +
                "\n\nThe file itself looks writable, so this is usually the database being " +
                "open elsewhere in read-only mode, or the folder blocking the lock file " +
                "IxvaTec needs. Close IxvaTec POS everywhere, then run the export " +
                "again. If it still fails, run AlveTro as administrator." + windowsNote +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone.",

            _ =>
                "AlveTro could not write the price changes to:\n" + path +
                windowsNote +
                "\n\nNo price changes were exported, and the prices already in IxvaTec " +
                "were left alone."
        };
    }

    private static string SafeFolder(string rsFilePath)
    {
        try
        {
            // A root path gives null, so the file path itself is shown instead of an empty folder
            // name.
            return Path.GetDirectoryName(rsFilePath) ?? rsFilePath;
        }
        catch
        {
            return rsFilePath;
        }
    }
}
