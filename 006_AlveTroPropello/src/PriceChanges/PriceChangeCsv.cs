using System.Text;

namespace AlveTro.Propello.PriceChanges;

/// <summary>
/// CSV reader for the bulk price form (Management →  Bulk Retail Value Update). Quoted
/// fields with embedded commas / quotes are supported; the parser is local rather than
/// borrowed from <c>ItemExportCsvFile</c> because the input column set differs (no header
/// rewrite, no export-shape validation) and coupling the two would couple their failure
/// modes.
/// </summary>
public static class PriceChangeCsv
{
    /// <summary>
    /// Reads a price-change file at <paramref name="path"/>. Returns the parsed
    /// requests plus a list of failures for any rows that don't fit the schema
    /// (blank Item, unsupported update method, etc.) — the operator-facing flow
    /// wants to surface these without aborting the whole batch.
    /// </summary>
    public static (IReadOnlyList<PriceChangeRequest> Requests, IReadOnlyList<PriceChangeFailure> Failures) Read(string path)
    {
        // Empty lines are dropped before indexing, so the "row N" in failure messages counts
        // non-empty lines and can differ from the file's own line numbers.
        var lines = File.ReadAllLines(path).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0)
            throw new InvalidDataException("The price change file is empty.");

        // Header names are trimmed and later matched case-insensitively; with duplicate headers,
        // the first match wins.
        var headers = ParseLine(lines[0]).Select(h => h.Trim()).ToList();

        // Pull the canonical columns by header name; tolerate order changes. If any of
        // Item, Store Number or the new retail value is missing, this is not the file shape
        // we expect — fail loudly so the operator doesn't import a mis-shaped file silently.
        int Col(string name) => headers.FindIndex(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
        int itemCol = Col("Item");
        int storeCol = Col("Store Number");
        int newRetailCol = Col("New Sell Price Update value (Retail)");
        // The method and date columns are optional; -1 makes Get return an empty string, which
        // counts as Set Price and no effective date.
        int methodCol = Col("Sell Price Update Method (Retail)");
        int dateCol = Col("Effective Date");

        if (itemCol < 0 || storeCol < 0 || newRetailCol < 0)
            throw new InvalidDataException("Expected columns 'Item', 'Store Number' and 'New Sell Price Update value (Retail)' in the header row.");

        var requests = new List<PriceChangeRequest>();
        var failures = new List<PriceChangeFailure>();

        // Skip header. Walk rows, capturing the columns we care about and validating as we go.
        for (int i = 1; i < lines.Count; i++)
        {
            var cells = ParseLine(lines[i]);
            // Short rows read missing cells as blank rather than throwing.
            string Get(int idx) => idx >= 0 && idx < cells.Count ? cells[idx].Trim() : "";

            var item = Get(itemCol);
            var store = Get(storeCol);
            var retailText = Get(newRetailCol);

            // A row with no Item, Store or retail value is skipped rather than failed.
            // Anything else with a blank Item/Store gets a failure record.
            if (item.Length == 0 && store.Length == 0 && retailText.Length == 0)
                continue;
            // Checks run in order: Item, Store, method, price, date. Only the first problem in a
            // row is reported.
            if (item.Length == 0)
            {
                // Reported number is i + 1 so the header counts as row 1 and data rows start at 2.
                failures.Add(new PriceChangeFailure(item, store, $"row {i + 1}: Item is blank"));
                continue;
            }
            if (store.Length == 0)
            {
                failures.Add(new PriceChangeFailure(item, store, $"row {i + 1}: Store Number is blank"));
                continue;
            }

            // Spaces are removed so "Set Price" matches "SetPrice"; a blank value or "0" is also
            // taken as Set Price.
            var method = Get(methodCol).Replace(" ", "");
            if (method.Length > 0 && method != "0" && !method.Equals("SetPrice", StringComparison.OrdinalIgnoreCase))
            {
                failures.Add(new PriceChangeFailure(item, store, $"row {i + 1}: update method '{Get(methodCol)}' is not supported (only Set Price)"));
                continue;
            }

            // Invariant culture with NumberStyles.Number: "1,234.50" parses as 1234.50, while a
            // comma decimal such as "12,50" parses as 1250. Zero is allowed; negatives fail.
            if (!decimal.TryParse(retailText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var newRetail) || newRetail < 0m)
            {
                failures.Add(new PriceChangeFailure(item, store, $"row {i + 1}: new retail '{retailText}' is not a valid price"));
                continue;
            }

            DateOnly? effective = null;
            var dateText = Get(dateCol);
            if (dateText.Length > 0)
            {
                // Accept the invariant-culture parse first; fall back to a couple of
                // common spellings the operator might paste in.
                if (!DateOnly.TryParse(dateText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
                    && !DateOnly.TryParseExact(dateText, ["yyyy-MM-dd", "M/d/yyyy", "MM/dd/yyyy"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
                {
                    failures.Add(new PriceChangeFailure(item, store, $"row {i + 1}: effective date '{dateText}' is not a date"));
                    continue;
                }
                // Left null when the cell is blank.
                effective = parsed;
            }

            requests.Add(new PriceChangeRequest(item, store, newRetail, effective));
        }

        return (requests, failures);
    }

    // Kept internal (not private) so the unit tests exercise the same quoting rules
    // the file reader uses without round-tripping through a temp file.
    internal static List<string> ParseLine(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        // Only a single line is parsed, so a quoted field cannot span line breaks.
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (inQuotes)
            {
                // Inside quotes, a doubled quote is an escaped literal quote: "a""b" yields a"b.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    inQuotes = false;
                }
                else
                {
                    sb.Append(ch);
                }
            }
            else if (ch == '"')
            {
                // A quote opens quoting anywhere in a field, not only at its start.
                inQuotes = true;
            }
            else if (ch == ',')
            {
                cells.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(ch);
            }
        }
        // The final cell is always added, so a trailing comma yields an empty last cell and an
        // empty line yields one empty cell.
        cells.Add(sb.ToString());
        return cells;
    }
}
