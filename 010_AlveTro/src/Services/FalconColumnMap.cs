using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Services;

/// <summary>
/// Maps Falcon spreadsheet column headers (Excel export and CSV export) onto the
/// [Store] table columns, so a Falcon file can be imported into [Store].
/// Columns are matched by header name rather than by position, because the two
/// exports order their columns differently. User1-4 receive Falcon fields that
/// are formatted on the way in.
/// </summary>
public static class FalconColumnMap
{
    /// <summary>
    /// These headers are only checked for presence and logged when absent; a file lacking them
    /// still imports.
    /// </summary>
    public static readonly string[] ExpectedHeaders =
    [
        "Warehouse #", "Description", "Retail", "Cost", "On Hand",
    ];

    /// <summary>
    /// Lookups ignore case, so "retail" and "RETAIL" both map to CurrentPrice. Format-specific SKU
    /// headers are added by ForExcel and ForCsv.
    /// </summary>
    public static Dictionary<string, string> Create()
    {
        var m = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Warehouse #"] = "StoreNumber",
            ["Department"] = "Dept",
            ["Class"] = "Class",
            ["Description"] = "Description",
            ["Retail"] = "CurrentPrice",
            ["On Hand"] = "OnHand",
            ["Cost"] = "COST",
            ["RU"] = "Location",

            // Falcon fields carried in the user columns.
            ["DISC"] = "User1",
            ["DATE LAST SALE"] = "User2",
            ["MARGIN %"] = "User3",
            ["SEQ"] = "User4",
        };

        // Adds H0 through H12 inclusive, thirteen history columns, matching History0-History12 in
        // the numeric column set.
        for (var i = 0; i <= 12; i++)
            m[$"H{i}"] = $"History{i}";

        return m;
    }

    /// <summary>True for the Store columns User1-User4.</summary>
    public static bool IsUserColumn(string storeCol) =>
        storeCol == "User1" || storeCol == "User2" || storeCol == "User3" || storeCol == "User4";

    public const int UserColumnMaxLength = 50;

    /// <summary>
    /// Trims a user-column value and truncates it to <see cref="UserColumnMaxLength"/> characters.
    /// </summary>
    public static string FitUserColumn(string val)
    {
        val = (val ?? "").Trim();
        // A value of 60 characters keeps its first 50; the range slice cannot throw because the
        // length check runs first.
        return val.Length <= UserColumnMaxLength ? val : val[..UserColumnMaxLength];
    }

    /// <summary>
    /// Brings a user-column value into a consistent shape regardless of how the
    /// export spells it:
    ///   dates   -> yyyy-MM-dd (from an Excel serial number or a US-culture date)
    ///   margins -> bare 0.##  (fraction 0.5 or percent 50%, both give 50)
    /// Values that cannot be parsed, and all other columns, pass through trimmed.
    /// </summary>
    public static string FormatUserValue(string header, string val)
    {
        val = (val ?? "").Trim();
        // Empty values return before any parsing, so a blank date or margin stays blank rather
        // than becoming zero.
        if (val.Length == 0)
            return val;

        // The header is trimmed here because callers may pass the raw header text.
        if (string.Equals(header?.Trim(), "DATE LAST SALE", System.StringComparison.OrdinalIgnoreCase))
        {
            // Excel serial number.
            if (double.TryParse(val, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var serial)
                && serial >= 1 && serial < 2_958_466)
            {
                // The range 1 to 2,958,465 is what FromOADate accepts up to 9999-12-31; larger
                // values would throw.
                return System.DateTime.FromOADate(serial).ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            // m/d/yyyy — US culture, so 13/1/1900 stays invalid instead of flipping.
            if (System.DateTime.TryParse(val, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                    System.Globalization.DateTimeStyles.None, out var d))
            {
                return d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Text that is neither a serial nor a US date is kept as written.
            return val;
        }

        if (string.Equals(header?.Trim(), "MARGIN %", System.StringComparison.OrdinalIgnoreCase))
        {
            // Strip a trailing % and take it as percent (50% -> 50); otherwise it is a
            // fraction (0.5 -> 50).
            var isPercent = val.EndsWith('%');
            // "50 %" also works, since the body is trimmed after the percent sign is removed.
            var body = isPercent ? val[..^1].Trim() : val;
            if (!double.TryParse(body, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var n))
                return val;
            // A bare 50 is read as a fraction and becomes 5000; only a trailing % marks a percent.
            var pct = isPercent ? n : n * 100;
            // Rounded to two places: 0.12345 gives 12.35, and 0.5 gives 50 with no trailing zeros.
            return System.Math.Round(pct, 2).ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        return val;
    }

    /// <summary>
    /// Excel export headers: the common map with SKU taken from "Stock #".
    /// </summary>
    public static Dictionary<string, string> ForExcel()
    {
        var m = Create();
        m["Stock #"] = "SKU";
        return m;
    }

    /// <summary>
    /// CSV export headers. When "Vendor's Stock #" is present it supplies SKU and
    /// "Stock #" goes to AltSku; otherwise "Stock #" supplies SKU.
    /// </summary>
    public static Dictionary<string, string> ForCsv(bool hasVendorStock)
    {
        var m = Create();
        if (hasVendorStock)
        {
            m["Vendor's Stock #"] = "SKU";
            // Both Stock # headers are kept, so neither value is lost when a vendor number is
            // present.
            m["Stock #"] = "AltSku";
        }
        else
        {
            m["Stock #"] = "SKU";
        }
        return m;
    }

    /// <summary>Headers in the file with no mapping — logged and ignored on import.</summary>
    public static List<string> Unmatched(IEnumerable<string> headers,
        Dictionary<string, string> map) =>
        headers.Select(h => h?.Trim() ?? "")
            .Where(h => h.Length > 0 && !map.ContainsKey(h))
            .ToList();

    /// <summary>Expected headers absent from the file.</summary>
    public static List<string> MissingExpected(IEnumerable<string> headers)
    {
        // Headers are trimmed and compared without case, in line with the column map.
        var present = new HashSet<string>(
            headers.Select(h => h?.Trim() ?? ""), System.StringComparer.OrdinalIgnoreCase);
        return ExpectedHeaders.Where(h => !present.Contains(h)).ToList();
    }
}
