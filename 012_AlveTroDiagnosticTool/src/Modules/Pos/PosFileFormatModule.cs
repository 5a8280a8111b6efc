/*
 * Checks a selected POS export file against the import record class for the store's POS system.
 * When a connection string is present, it reads the POS type and import folder from
 * ApplicationSettings. It then asks the user on the WPF UI thread to pick a file, and guesses the
 * POS type from the file name when none is configured. Next it finds the matching
 * FileHelpers-attributed class by reflection in the loaded AlveTro.DataImport assembly. Finally it
 * reads the file and adds issues to one DiagnosticResult for column count, header names and null
 * bytes in the first data lines.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.DiagnosticTool.Modules.Core;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace AlveTro.DiagnosticTool.Modules.Pos;

public class PosFileFormatModule : IDiagnosticModule
{
    /// <summary>
    /// Hints used only for messages and the file dialog. FilterLabel is spliced straight into an
    /// OpenFileDialog filter, so it must be a complete "label|pattern" pair.
    /// </summary>
    private record PosFileHints(
        string FileDescription,
        string FilterLabel,
        string FilterPattern,
        string ExpectedHeaders);

    public string Title => "POS File Format Check";
    public string Description => "Loads a POS export file and compares its structure to the expected AlveTro import schema.";
    public string Category => "POS";

    public async Task<DiagnosticResult> RunAsync(
        DiagnosticContext context,
        IProgress<string> progress,
        CancellationToken ct = default)
    {
        // Success starts true, so the early returns for a missing schema class leave it true with
        // only a Warning. The read and empty-file failures set it false explicitly.
        var result = new DiagnosticResult { ModuleName = Title, Success = true };

        // 1. Read POS config from ApplicationSettings
        string? configuredPosTypeName = null;
        // This fallback folder is used when there is no connection string. ReadPosConfigAsync also
        // returns the same path when its query fails.
        string defaultImportPath = @"C:\AlveTro";

        // Without a connection string the configured type stays null, and step 4 later falls back
        // to guessing from the file name.
        if (!string.IsNullOrWhiteSpace(context.ActiveConnectionString))
        {
            (configuredPosTypeName, defaultImportPath) = await ReadPosConfigAsync(context.ActiveConnectionString, ct);
        }

        // An unrecognised setting value yields null here, which is handled exactly like an
        // unconfigured POS type.
        var posTypeHint = configuredPosTypeName != null
            ? ParsePosType(configuredPosTypeName)
            : null;

        // 2. Get file format hints from PosType
        var formatHints = posTypeHint.HasValue ? GetPosFileHints(posTypeHint.Value) : null;

        if (formatHints != null)
        {
            progress.Report($"Configured POS type: {configuredPosTypeName}");
            progress.Report($"Expected file: {formatHints.FileDescription}");
            progress.Report($"Default import folder: {defaultImportPath}");
        }
        else
        {
            progress.Report($"Default import folder: {defaultImportPath}");
        }

        // 3. Prompt user to select the POS export file (must be on UI thread)
        string? filePath = null;
        // Dispatcher.Invoke blocks this method until the dialog closes. The chosen path reaches
        // the outer method through the captured filePath variable.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var title = formatHints != null
                ? $"Select {configuredPosTypeName} Export File — {formatHints.FileDescription}"
                : "Select POS Export File";

            // With hints, the POS-specific entry comes first and becomes the default filter. For
            // example, Paladin gives "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*".
            var filter = formatHints != null
                ? $"{formatHints.FilterLabel}|All Files (*.*)|*.*"
                : "All Files (*.*)|*.*|CSV Files (*.csv)|*.csv|Text Files (*.txt)|*.txt|TSV Files (*.tsv)|*.tsv";

            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
                Multiselect = false,
                InitialDirectory = Directory.Exists(defaultImportPath) ? defaultImportPath : null
            };

            if (dialog.ShowDialog() == true)
            {
                filePath = dialog.FileName;
            }
        });

        // Cancelling the dialog produces a Skip result rather than a failure.
        if (filePath == null)
        {
            return DiagnosticResult.Skip(Title,
                "No file selected — run the module again and choose a POS export file to analyze.");
        }

        progress.Report($"Selected file: {filePath}");

        // 4. Determine POS type — auto-detect if not configured
        var posType = posTypeHint;

        // This is reached only when the type was unconfigured or unparseable. PromptForPosType may
        // show a MessageBox, so it also runs through the dispatcher.
        if (!posType.HasValue)
        {
            // Auto-detect from file extension / name
            Application.Current.Dispatcher.Invoke(() =>
            {
                posType = PromptForPosType(filePath);
            });
        }

        if (!posType.HasValue)
        {
            return DiagnosticResult.Skip(Title,
                "No POS type selected — cannot determine expected file format.");
        }

        progress.Report($"POS type: {posType}");

        // Show file format expectations for the detected/selected POS type
        if (formatHints == null)
        {
            var hints = GetPosFileHints(posType.Value);
            if (hints != null)
            {
                progress.Report($"Expected format: {hints.FileDescription}");
                progress.Report($"Expected columns: {hints.ExpectedHeaders}");
            }
        }
        else
        {
            progress.Report($"Expected columns: {formatHints.ExpectedHeaders}");
        }

        // 5. Load POS schema from DataImport.POSModels
        progress.Report("Looking up expected schema from DataImport...");
        // FindPosRecordClass maps fewer POS types than GetPosFileHints does. IxvaTecMAX, Falcon,
        // Epicor and NCRCounterpoint get null here and end with a Warning while Success stays
        // true.
        var schemaInfo = FindPosRecordClass(posType.Value);

        if (schemaInfo == null)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"No FileHelpers schema class found for POS type '{posType}'. Cannot validate file format.",
                IssueSeverity.Warning));
            return result;
        }

        progress.Report(
            $"Schema class: {schemaInfo.ClassName} (delimiter: '{schemaInfo.Delimiter}', skip header rows: {schemaInfo.SkipHeaderRows})");

        // 6. Read and analyze the selected file
        progress.Report("Reading file...");

        string[] lines;
        try
        {
            // The whole file is read into memory as UTF-8. Any exception, including cancellation
            // through ct, becomes an Error issue.
            lines = await File.ReadAllLinesAsync(filePath, Encoding.UTF8, ct);
        }
        catch (Exception ex)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"Failed to read file: {ex.Message}", IssueSeverity.Error));
            result.Success = false;
            return result;
        }

        // Returning here also guarantees that AnalyzeFileStructure can always index lines[0].
        if (lines.Length == 0)
        {
            result.Issues.Add(new DiagnosticIssue(
                "The selected file is empty.", IssueSeverity.Error));
            result.Success = false;
            return result;
        }

        progress.Report($"File has {lines.Length:N0} line(s).");

        // 7. Check header row(s)
        AnalyzeFileStructure(schemaInfo, lines, result, progress);

        // Success is false when analysis raised any Error issue.
        // Callers should look at issue severities rather than Success alone.
        result.Success = result.Issues.All(i => i.Severity < IssueSeverity.Error);

        return result;
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static async Task<(string? posType, string importPath)> ReadPosConfigAsync(
        string connectionString, CancellationToken ct)
    {
        // Any failure to connect or query returns the defaults. The module then carries on without
        // a configured type instead of aborting.
        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            // All three settings come back in one query. Row order does not matter because each
            // value is routed by its key, and with duplicate keys the last non-blank row wins.
            cmd.CommandText = "SELECT Setting, Value FROM ApplicationSettings " +
                              "WHERE Setting IN ('PointOfSaleSystemType','DEFAULTIMPORTPATH','AlveTroFolder')";

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            string? posType = null, importPath = null, root = null;

            while (await reader.ReadAsync(ct))
            {
                var key = reader.GetString(0);
                // DBNull values become null, and null or blank values are skipped, so they never
                // overwrite an earlier value or the later fallback.
                var val = reader.IsDBNull(1) ? null : reader.GetString(1);
                if (key == "PointOfSaleSystemType" && !string.IsNullOrWhiteSpace(val))
                    posType = val;
                if (key == "DEFAULTIMPORTPATH" && !string.IsNullOrWhiteSpace(val))
                    importPath = val;
                if (key == "AlveTroFolder" && !string.IsNullOrWhiteSpace(val))
                    root = val;
            }

            // DEFAULTIMPORTPATH takes precedence. Otherwise the AlveTroFolder value, possibly
            // null, is passed through AlveTroPaths.NormalizeRootFolder.
            return (posType, importPath ?? AlveTroPaths.NormalizeRootFolder(root));
        }
        catch
        {
            return (null, @"C:\AlveTro");
        }
    }

    private static PointOfSaleSystemTypeEnum? ParsePosType(string name)
    {
        // Matching ignores case, so "paladin" parses to Paladin. Enum.TryParse also accepts
        // numeric strings, which then map to the member with that underlying value.
        return Enum.TryParse<PointOfSaleSystemTypeEnum>(name, ignoreCase: true, out var result)
            ? result
            : null;
    }

    /// <summary>
    /// Returns the expected file format description, filter, and column headers for a POS type.
    /// </summary>
    private static PosFileHints? GetPosFileHints(PointOfSaleSystemTypeEnum posType)
    {
        // POS types not listed fall to null. The dialog then uses the generic filter, and no
        // expected columns are reported before the schema lookup.
        return posType switch
        {
            PointOfSaleSystemTypeEnum.IxvaTecAccess => new(
                FileDescription: "Tab-delimited .TXT export from IxvaTec MS Access database",
                FilterLabel: "Text Files (*.txt)|*.txt",
                FilterPattern: "*.txt",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand, Dept"),

            PointOfSaleSystemTypeEnum.IxvaTecMAX => new(
                FileDescription: "Comma-delimited .CSV export from IxvaTec MAX",
                FilterLabel: "CSV Files (*.csv)|*.csv",
                FilterPattern: "*.csv",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand, Dept, UPC"),

            PointOfSaleSystemTypeEnum.Paladin => new(
                FileDescription: "Comma-delimited .CSV export from Paladin",
                FilterLabel: "CSV Files (*.csv)|*.csv",
                FilterPattern: "*.csv",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand"),

            PointOfSaleSystemTypeEnum.TransAct => new(
                FileDescription: "Pipe-delimited .TXT/.DAT export from TransAct",
                FilterLabel: "TransAct Files (*.txt;*.dat)|*.txt;*.dat",
                FilterPattern: "*.txt;*.dat",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand, Dept, Desc2, PrimeVendor"),

            PointOfSaleSystemTypeEnum.SyreLin => new(
                FileDescription: "Comma-delimited .CSV export from SyreLin",
                FilterLabel: "CSV Files (*.csv)|*.csv",
                FilterPattern: "*.csv",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand, TaxRate"),

            PointOfSaleSystemTypeEnum.SpruceWareNet => new(
                FileDescription: "Comma-delimited .SMART or .CSV export from Spruce WareNet",
                FilterLabel: "Spruce Files (*.smart;*.csv)|*.smart;*.csv",
                FilterPattern: "*.smart;*.csv",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand"),

            PointOfSaleSystemTypeEnum.BisTrack => new(
                FileDescription: "Comma-delimited .CSV export from Bistrack (or direct connection)",
                FilterLabel: "CSV Files (*.csv)|*.csv",
                FilterPattern: "*.csv",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand"),

            PointOfSaleSystemTypeEnum.Falcon => new(
                FileDescription: "Comma-delimited .CSV export from Falcon",
                FilterLabel: "CSV Files (*.csv)|*.csv",
                FilterPattern: "*.csv",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand"),

            PointOfSaleSystemTypeEnum.Epicor => new(
                FileDescription: "BCP binary export file from Epicor (transferred via FTP)",
                FilterLabel: "All Files (*.*)|*.*",
                FilterPattern: "*.*",
                ExpectedHeaders: "Binary BCP format — no header row"),

            PointOfSaleSystemTypeEnum.NCRCounterpoint => new(
                FileDescription: "Comma-delimited .CSV export from NCR Counterpoint",
                FilterLabel: "CSV Files (*.csv)|*.csv",
                FilterPattern: "*.csv",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand"),

            PointOfSaleSystemTypeEnum.Procom => new(
                FileDescription: "Pipe-delimited export from Procom",
                FilterLabel: "Text Files (*.txt)|*.txt",
                FilterPattern: "*.txt",
                ExpectedHeaders: "SKU, StoreNumber, Description, CurrentPrice, COST, OnHand"),

            _ => null
        };
    }

    /// <summary>
    /// When PointOfSaleSystemType is not configured, guesses the POS system from the
    /// file name and extension; if that fails, tells the user to configure the POS type.
    /// </summary>
    private static PointOfSaleSystemTypeEnum? PromptForPosType(string filePath)
    {
        // Both strings are lower-cased so the Contains checks ignore case, and the name includes
        // the extension. The first matching rule wins: "paladin_export.dat" returns Paladin
        // because that check comes before the ".dat" rule.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        var name = Path.GetFileName(filePath).ToLowerInvariant();

        // Extension / name heuristics
        if (name.Contains("ixvatec") || ext == ".rsi")
            return PointOfSaleSystemTypeEnum.IxvaTecAccess;
        if (name.Contains("paladin"))
            return PointOfSaleSystemTypeEnum.Paladin;
        if (name.Contains("bistrack"))
            return PointOfSaleSystemTypeEnum.BisTrack;
        if (name.Contains("transact") || ext == ".dat")
            return PointOfSaleSystemTypeEnum.TransAct;
        if (name.Contains("syrelin"))
            return PointOfSaleSystemTypeEnum.SyreLin;
        if (name.Contains("spruce") || ext == ".smart")
            return PointOfSaleSystemTypeEnum.SpruceWareNet;

        // This runs on the UI thread because the caller invokes it through the dispatcher. The
        // null return makes RunAsync return a Skip result.
        MessageBox.Show(
            $"Could not automatically determine the POS type for:\n{Path.GetFileName(filePath)}\n\n" +
            "Please configure the POS type in AlveTro Options, then run this module again.",
            "POS Type Unknown",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        return null;
    }

    /// <summary>
    /// Uses reflection to find the FileHelpers import class for the given POS type.
    /// This avoids baking in knowledge of all POSModel column layouts, which are
    /// owned by DataImport.POSModels.
    /// </summary>
    private static PosSchemaInfo? FindPosRecordClass(PointOfSaleSystemTypeEnum posType)
    {
        // Map POS type to the expected class name in DataImport.POSModels
        var expectedClassName = posType switch
        {
            PointOfSaleSystemTypeEnum.IxvaTecAccess => "IxvaTec",
            PointOfSaleSystemTypeEnum.Paladin => "Paladin",
            PointOfSaleSystemTypeEnum.BisTrack => "BisTrack",
            PointOfSaleSystemTypeEnum.TransAct => "Transact",
            PointOfSaleSystemTypeEnum.SyreLin => "Syrelin",
            PointOfSaleSystemTypeEnum.SpruceWareNet => "SpruceWareNet",
            PointOfSaleSystemTypeEnum.Procom => "Procom",
            _ => null
        };

        // POS types without a class-name mapping stop here, before any reflection is done.
        if (expectedClassName == null) return null;

        // Find the DataImport.POSModels assembly
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "AlveTro.DataImport");

        if (assembly == null) return null;

        // Find the type whose name matches the expected class name, with FileHelpers attribute
        var recordType = assembly.GetTypes()
            .FirstOrDefault(t =>
                t.Name.Equals(expectedClassName, StringComparison.OrdinalIgnoreCase)
                && HasFileHelpersAttribute(t));

        if (recordType == null) return null;

        return BuildSchemaInfo(recordType);
    }

    /// <summary>
    /// Attributes are compared by simple type name rather than by type. No compile-time reference
    /// to FileHelpers is needed, and any attribute class with one of these names qualifies.
    /// </summary>
    private static bool HasFileHelpersAttribute(Type t)
    {
        var attrs = t.GetCustomAttributes();
        return attrs.Any(a =>
        {
            var name = a.GetType().Name;
            return name is "DelimitedRecordAttribute" or "FixedLengthRecordAttribute";
        });
    }

    private static PosSchemaInfo BuildSchemaInfo(Type recordType)
    {
        // Extract delimiter and header row hints from attributes
        var attrs = recordType.GetCustomAttributes();

        // Tab stays the delimiter for fixed-length records and whenever the Delimiter property is
        // missing or not a string.
        string delimiter = "\t"; // default for IxvaTec
        var delimAttr = attrs.FirstOrDefault(a => a.GetType().Name == "DelimitedRecordAttribute");
        if (delimAttr != null)
        {
            var prop = delimAttr.GetType().GetProperty("Delimiter");
            var val = prop?.GetValue(delimAttr) as string;
            if (val != null) delimiter = val;
        }

        int skipHeaders = 0;
        var ignoreFirst = attrs.FirstOrDefault(a => a.GetType().Name == "IgnoreFirstAttribute");
        if (ignoreFirst != null)
        {
            // The NumberOfLines property is tried first, then Lines. If the attribute is present
            // but neither property yields a value, one header line is assumed.
            var prop = ignoreFirst.GetType().GetProperty("NumberOfLines")
                    ?? ignoreFirst.GetType().GetProperty("Lines");
            var val = prop?.GetValue(ignoreFirst);
            skipHeaders = (int)(val ?? 1);
        }

        // Public field names followed by public property names as expected columns
        var fieldNames = recordType
            .GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Select(f => f.Name)
            .ToList();

        // The expected column count is the total number of public instance fields plus properties.
        // Header checks compare names position by position against this combined list.
        var propertyNames = recordType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => p.Name)
            .ToList();

        return new PosSchemaInfo(
            ClassName: recordType.Name,
            Delimiter: delimiter,
            SkipHeaderRows: skipHeaders,
            Fields: [.. fieldNames, .. propertyNames]);
    }

    private static void AnalyzeFileStructure(
        PosSchemaInfo schema,
        string[] lines,
        DiagnosticResult result,
        IProgress<string> progress)
    {
        // If the file has no more lines than the header rows to skip, lines[0] is measured
        // instead. For example, with SkipHeaderRows 1, a header-only file has its header counted
        // as data.
        int startLine = schema.SkipHeaderRows;
        var firstDataLine = startLine < lines.Length ? lines[startLine] : lines[0];
        // Empty segments still count as columns. For example, "A\tB\t\tD" split on a tab gives 4
        // columns.
        var cols = firstDataLine.Split(schema.Delimiter);

        progress.Report($"First data line has {cols.Length} column(s) (expected ~{schema.Fields.Count}).");

        if (cols.Length == 0)
        {
            result.Issues.Add(new DiagnosticIssue(
                "First data line is empty or has no columns.",
                IssueSeverity.Error));
            return;
        }

        int expectedCols = schema.Fields.Count;
        int actualCols = cols.Length;

        // Too few columns is an Error and too many is only a Warning, so only a shortage later
        // turns Success false.
        if (actualCols < expectedCols)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"File has {actualCols} columns but schema expects {expectedCols}. File may be truncated or have wrong delimiter.",
                IssueSeverity.Error));
            progress.Report($"  ✗ Column count mismatch: found {actualCols}, expected {expectedCols}");
        }
        else if (actualCols > expectedCols)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"File has {actualCols} columns but schema expects {expectedCols}. File may have extra/unknown columns.",
                IssueSeverity.Warning));
            progress.Report($"  ⚠ File has more columns than expected ({actualCols} vs {expectedCols})");
        }
        else
        {
            progress.Report($"  ✓ Column count matches: {actualCols}");
        }

        // Check headers if the schema has skip rows
        if (schema.SkipHeaderRows > 0 && lines.Length > 0)
        {
            var headerCols = lines[0].Split(schema.Delimiter);
            progress.Report($"Header row: {string.Join(", ", headerCols.Take(5))}...");

            for (int i = 0; i < Math.Min(headerCols.Length, schema.Fields.Count); i++)
            {
                // Whitespace is trimmed before quotes, so ' "SKU" ' becomes SKU. A differing name
                // raises only a Warning.
                var fileHeader = headerCols[i].Trim().Trim('"');
                var expectedHeader = schema.Fields[i];

                if (!string.Equals(fileHeader, expectedHeader, StringComparison.OrdinalIgnoreCase))
                {
                    result.Issues.Add(new DiagnosticIssue(
                        $"Column {i + 1}: expected '{expectedHeader}' but found '{fileHeader}'.",
                        IssueSeverity.Warning));
                }
            }
        }

        // Check for obviously corrupt content (null bytes in the first data lines)
        for (int i = startLine; i < Math.Min(startLine + 3, lines.Length); i++)
        {
            // At most three lines are scanned, starting at the first data line. The break limits
            // this check to a single Warning.
            if (lines[i].Contains('\0'))
            {
                result.Issues.Add(new DiagnosticIssue(
                    $"File contains null bytes at line {i + 1}. Possible encoding issue.",
                    IssueSeverity.Warning));
                break;
            }
        }

        // The delimiter is escaped only for display, so a tab shows as \t in the message.
        progress.Report($"File analysis complete. Schema: {schema.ClassName}, Delimiter: '{EscapeDelimiter(schema.Delimiter)}'");
    }

    private static string EscapeDelimiter(string d) => d switch
    {
        "\t" => "\\t",
        "\n" => "\\n",
        _ => d
    };

    // ── Schema metadata record ────────────────────────────────────────────────

    private record PosSchemaInfo(
        string ClassName,
        string Delimiter,
        int SkipHeaderRows,
        List<string> Fields);
}
