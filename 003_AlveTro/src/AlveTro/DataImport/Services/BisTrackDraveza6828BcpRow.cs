/*
 * Holds one record of a narrower item feed and offers two lookups for loading it.
 * CsvHeaderToSqlColumn turns the header spellings found in a file, compared case-insensitively,
 * into canonical column names, folding variants such as "Alt_Sku" and "Alt Sku" or "Whs" and
 * "Whs#" into one name. Every name it yields is a key that GetSetter accepts. GetSetter then
 * matches that name exactly, case-sensitively, to return a delegate that stores the value, parsing
 * numeric columns through D. A raw header like "cur on hnd" resolves to "OnHand" and then to the
 * OnHand setter, while passing it straight to GetSetter returns null.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Row model for the DRAVEZA-6828 BisTrack item feed.
/// </summary>
internal sealed class BisTrackDraveza6828BcpRow
{
    /// <summary>
    /// Text fields keep the raw value as given; a property whose column is missing from the file
    /// stays null.
    /// </summary>
    public string? Sku { get; set; }
    public string? AltSku { get; set; }
    public string? Store { get; set; }
    public string? Dept { get; set; }
    public string? Class { get; set; }
    public string? Description { get; set; }
    public string? Desc2 { get; set; }

    /// <summary>
    /// Numeric fields go through D, so a "Current Price" value of "12.5" becomes 12.5m and
    /// unparseable text becomes 0.
    /// </summary>
    public decimal? CurrentPrice { get; set; }
    public decimal? OnHand { get; set; }

    public string? OM { get; set; }

    /// <summary>
    /// H0 to H12 are thirteen columns, each listed under the same name in both lookups, so their
    /// headers need no translation.
    /// </summary>
    public decimal? H0 { get; set; }
    public decimal? H1 { get; set; }
    public decimal? H2 { get; set; }
    public decimal? H3 { get; set; }
    public decimal? H4 { get; set; }
    public decimal? H5 { get; set; }
    public decimal? H6 { get; set; }
    public decimal? H7 { get; set; }
    public decimal? H8 { get; set; }
    public decimal? H9 { get; set; }
    public decimal? H10 { get; set; }
    public decimal? H11 { get; set; }
    public decimal? H12 { get; set; }

    public decimal? Cost { get; set; }
    /// <summary>
    /// VendorName has no alternate spelling in CsvHeaderToSqlColumn, so only that header, in any
    /// letter case, maps to it.
    /// </summary>
    public string? VendorName { get; set; }

    /// <summary>
    /// Trims outer quotes and then whitespace, then parses with invariant culture; the value passed
    /// in must not be null.
    /// </summary>
    private static decimal? D(string? v)
    {
        var t = v!.Trim('"').Trim();
        // "1e3" parses to 1000 because NumberStyles.Any allows exponents; anything TryParse
        // rejects becomes 0m.
        return decimal.TryParse(t, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    /// <summary>
    /// Maps CSV column header → (row, value) setter. Returns null for unknown headers.
    /// </summary>
    public static Action<BisTrackDraveza6828BcpRow, string?>? GetSetter(string col) => col switch
    {
        "Sku" => (r, v) => r.Sku = v,
        "AltSku" => (r, v) => r.AltSku = v,
        "Store" => (r, v) => r.Store = v,
        "Dept" => (r, v) => r.Dept = v,
        "Class" => (r, v) => r.Class = v,
        "Description" => (r, v) => r.Description = v,
        "Desc2" => (r, v) => r.Desc2 = v,
        "CurrentPrice" => (r, v) => r.CurrentPrice = D(v),
        "OnHand" => (r, v) => r.OnHand = D(v),
        "OM" => (r, v) => r.OM = v,
        "H0" => (r, v) => r.H0 = D(v),
        "H1" => (r, v) => r.H1 = D(v),
        "H2" => (r, v) => r.H2 = D(v),
        "H3" => (r, v) => r.H3 = D(v),
        "H4" => (r, v) => r.H4 = D(v),
        "H5" => (r, v) => r.H5 = D(v),
        "H6" => (r, v) => r.H6 = D(v),
        "H7" => (r, v) => r.H7 = D(v),
        "H8" => (r, v) => r.H8 = D(v),
        "H9" => (r, v) => r.H9 = D(v),
        "H10" => (r, v) => r.H10 = D(v),
        "H11" => (r, v) => r.H11 = D(v),
        "H12" => (r, v) => r.H12 = D(v),
        "Cost" => (r, v) => r.Cost = D(v),
        "VendorName" => (r, v) => r.VendorName = v,
        _ => null
    };

    /// <summary>
    /// Maps CSV header spellings (case-insensitive) to the SQL column names.
    /// </summary>
    internal static readonly Dictionary<string, string> CsvHeaderToSqlColumn = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Sku"] = "Sku",
        ["Alt_Sku"] = "AltSku",
        ["Alt Sku"] = "AltSku",
        ["Whs"] = "Store",
        ["Whs#"] = "Store",
        ["Dept"] = "Dept",
        ["Class"] = "Class",
        ["Description"] = "Description",
        ["Desc2"] = "Desc2",
        ["Current_Price"] = "CurrentPrice",
        ["Current Price"] = "CurrentPrice",
        ["Cur_On_Hnd"] = "OnHand",
        ["Cur On Hnd"] = "OnHand",
        ["OM"] = "OM",
        ["H0"] = "H0",
        ["H1"] = "H1",
        ["H2"] = "H2",
        ["H3"] = "H3",
        ["H4"] = "H4",
        ["H5"] = "H5",
        ["H6"] = "H6",
        ["H7"] = "H7",
        ["H8"] = "H8",
        ["H9"] = "H9",
        ["H10"] = "H10",
        ["H11"] = "H11",
        ["H12"] = "H12",
        ["Cost"] = "Cost",
        ["VendorName"] = "VendorName",
    };
}
