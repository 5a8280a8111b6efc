namespace AlveTro.DataImport.Services.Mi9;

/// <summary>
/// Detects which of the three official Mi9StoreData file layouts is being loaded:
///
///   • TeamFiles    — 86 columns, tab-separated or comma, .txt or .csv (Mi9StoreData_YYYY-MM-DD_Team_N_*.txt)
///   • AllStoresCsv — 66 columns, comma-separated, always .csv (Mi9StoreData_YYYY-MM-DD_AllStores.zip/.csv)
///   • Mi9Files     — 85 columns, comma-separated, .txt (legacy daily file; not handled here)
///
/// TeamFiles and Mi9Files share the same column positions, so the Mi9Team column distinguishes them
/// at the application layer. AllStoresCsv has a different composition and is always .csv.
/// </summary>
public static class Mi9FileLayout
{
    // The four columns that are unique to AllStoresCsv (SQL key columns + the price and cost columns).
    // If any are absent the file is not AllStoresCsv.
    public static readonly IReadOnlyList<string> AllStoresCsvRequiredColumns = ["StoreNumber", "SKUCode", "CurrentRetail", "AverageCost"];

    // Rename map: AllStoresCsv name → TeamFiles name
    // Applied when loading AllStoresCsv so every downstream consumer sees a canonical TeamFiles schema.
    private static readonly Dictionary<string, string> AllStoresCsvColumnMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SKUCode"]              = "SKU",
        ["CurrentRetail"]        = "RetailLevel1",
        ["OnHandQty"]            = "OnHand",
        ["AverageCost"]          = "AVGCost",
        ["CostSource"]           = "UserE2",
        ["PrimaryVendor"]        = "PrimeVendor",
        ["PrimaryVendorDescription"]    = "VendorName",
    };

    /// <summary>Detects the batch separator for a raw CSV header line: tab or comma.</summary>
    public static char DetectSeparator(string? headerLine)
    {
        // A null header falls back to tab, the TeamFiles default, so callers never get a separator
        // of zero.
        if (headerLine is null)                   return '\t';
        // Tab wins over comma, because a tab-separated header may still hold commas inside quoted
        // names.
        if (headerLine.Contains('\t'))             return '\t';
        if (headerLine.Contains(','))              return ',';
        return '\t';
    }

    /// <summary>Splits a header line on the detected separator, strips quotes and whitespace.</summary>
    public static List<string> ParseHeader(string? headerLine)
    {
        // An empty or whitespace-only header gives no columns, and Detect then reports TeamFiles
        // for it.
        if (string.IsNullOrWhiteSpace(headerLine))
            return [];

        var sep = DetectSeparator(headerLine);
        // The byte order mark is stripped first, or the first column name would keep it and miss
        // every lookup. Quotes are trimmed between two whitespace trims, so " \"SKU\" " becomes
        // SKU.
        return headerLine.TrimStart('\uFEFF').Split(sep).Select(c => c.Trim().Trim('"').Trim()).ToList();
    }

    /// <summary>
    /// Classifies a column list by layout using the strong-discriminator rule:
    /// ALL four distinctive AllStoresCsv columns (StoreNumber, SKUCode, CurrentRetail, AverageCost)
    /// must be present. Column count is not used — it is not reliable.
    /// </summary>
    public static Mi9FileLayoutKind Detect(IReadOnlyCollection<string> columns)
    {
        // All four names must be present, compared without regard to case. A TeamFiles header that
        // happens to hold some of them still stays TeamFiles.
        var matchesAllStoresCsv = AllStoresCsvRequiredColumns.All(r =>
            columns.Contains(r, StringComparer.OrdinalIgnoreCase));

        // Anything that is not AllStoresCsv is reported as TeamFiles; this method never returns
        // Mi9Files.
        return matchesAllStoresCsv ? Mi9FileLayoutKind.AllStoresCsv : Mi9FileLayoutKind.TeamFiles;
    }

    /// <summary>Convenience overload that parses the header then calls <see cref="Detect(IReadOnlyCollection{string})"/>.</summary>
    public static Mi9FileLayoutKind Detect(string headerLine)
        => Detect(ParseHeader(headerLine));

    /// <summary>
    /// Returns the column names renamed (AllStoresCsv column → TeamFiles column)
    /// so that a loaded DataTable conforms to the canonical TeamFiles schema.
    /// For TeamFiles and Mi9Files, returns the columns unchanged.
    /// </summary>
    public static List<string> ToTeamFileColumnNames(IEnumerable<string> columns, Mi9FileLayoutKind layout)
    {
        // Other layouts are copied into a new list, so the caller may change the result without
        // touching the input.
        if (layout != Mi9FileLayoutKind.AllStoresCsv)
            return [.. columns];

        // Names missing from the map pass through as they are, so StoreNumber keeps its name.
        // Column order and count are kept.
        return columns.Select(c =>
            AllStoresCsvColumnMap.TryGetValue(c, out var mapped) ? mapped : c
        ).ToList();
    }
}
