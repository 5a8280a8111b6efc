/*
 * Turns one tab-separated import line into a SyrelinBulkNew row by fixed column position.
 * CreateFromImportLine splits the line, returns null for short lines, and otherwise fills each
 * property from its column. Numeric columns go through ParseDecimal or ParseInt, so malformed
 * numbers become zero instead of throwing. Text columns are copied as they are, and the two
 * timestamps come from the local clock at parse time.
 */
using System.Globalization;

namespace AlveTro.DataImport.Services;

/// <summary>
/// PreMap row for WSBULKNEW: one per SKU x store. Built from a tab-separated Syrelin
/// line of at least 47 columns, read in column order. Decimal columns are parsed as
/// US dollar amounts (en-US currency); integer columns accept thousands separators and
/// a zero fraction ("1,234.00"). Values that do not parse become zero.
/// </summary>
public class SyrelinBulkNew
{
    /// <summary>
    /// Sku and Store come from columns 0 and 1 without trimming, so any surrounding spaces stay in
    /// the value.
    /// </summary>
    public string Sku { get; set; } = string.Empty;
    public string Store { get; set; } = string.Empty;
    public string Dept { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Desc2 { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public decimal CurrentPrice { get; set; }
    /// <summary>
    /// OnHand is a decimal parsed in currency style, so a "$" or parentheses in the quantity column
    /// are accepted too.
    /// </summary>
    public decimal OnHand { get; set; }
    public string PrimeVendor { get; set; } = string.Empty;
    public string AVendor { get; set; } = string.Empty;
    public string PG { get; set; } = string.Empty;
    /// <summary>
    /// OM comes from column 12 and, like every int column, drops to 0 on a nonzero fraction.
    /// </summary>
    public int OM { get; set; }
    public string RU { get; set; } = string.Empty;
    /// <summary>
    /// H0 through H12 come from columns 14 to 26 in order, so "1,234.00" gives 1234, while "12.5"
    /// gives 0 because a nonzero fraction fails to parse.
    /// </summary>
    public int H0 { get; set; }
    public int H1 { get; set; }
    public int H2 { get; set; }
    public int H3 { get; set; }
    public int H4 { get; set; }
    public int H5 { get; set; }
    public int H6 { get; set; }
    public int H7 { get; set; }
    public int H8 { get; set; }
    public int H9 { get; set; }
    public int H10 { get; set; }
    public int H11 { get; set; }
    public int H12 { get; set; }
    /// <summary>
    /// COST and Comp1 to Comp5 come from columns 27 to 32, so an empty cell reads as 0, the same as
    /// a real zero cost.
    /// </summary>
    public decimal COST { get; set; }
    public decimal Comp1 { get; set; }
    public decimal Comp2 { get; set; }
    public decimal Comp3 { get; set; }
    public decimal Comp4 { get; set; }
    public decimal Comp5 { get; set; }
    public string CompA { get; set; } = string.Empty;
    public string CompMemo { get; set; } = string.Empty;
    public string SVelocity { get; set; } = string.Empty;
    /// <summary>
    /// TaxRate is stored as written and not scaled, so "8.25" stays 8.25 rather than becoming
    /// 0.0825.
    /// </summary>
    public decimal TaxRate { get; set; }
    public decimal P2 { get; set; }
    public decimal P3 { get; set; }
    public decimal P4 { get; set; }
    public decimal P5 { get; set; }
    public decimal P6 { get; set; }
    public decimal P7 { get; set; }
    public string RedLabel { get; set; } = string.Empty;
    /// <summary>
    /// District, the store number and the zone number come from columns 44 to 46, and any
    /// non-numeric text becomes 0.
    /// </summary>
    public int District { get; set; }
    public int SybefenStoreNumber { get; set; }
    public int SybefenZoneNumber { get; set; }
    /// <summary>
    /// Each timestamp makes its own DateTime.Now call in local time, so the two values can differ
    /// slightly.
    /// </summary>
    public DateTime CreateDate { get; set; }
    public DateTime LastUpdate { get; set; }

    /// <summary>
    /// Returns null rather than throwing when the line is too short; a line with no tabs gives one
    /// field and therefore null.
    /// </summary>
    public static SyrelinBulkNew? CreateFromImportLine(string line)
    {
        // Split keeps empty entries, so adjacent tabs still take up a column, and a trailing
        // carriage return is not removed from the last field.
        var fields = line.Split('\t');
        // Example: a line of 46 fields gives null, while one of 50 fields passes and columns 47
        // onward are ignored.
        if (fields.Length < 47)
            return null;
        // Each index is fixed, so inserting or reordering a source column shifts every later
        // property.
        return new SyrelinBulkNew
        {
            Sku = fields[0],
            Store = fields[1],
            Dept = fields[2],
            Class = fields[3],
            Description = fields[4],
            Desc2 = fields[5],
            Location = fields[6],
            CurrentPrice = ParseDecimal(fields[7]),
            OnHand = ParseDecimal(fields[8]),
            PrimeVendor = fields[9],
            AVendor = fields[10],
            PG = fields[11],
            OM = ParseInt(fields[12]),
            RU = fields[13],
            H0 = ParseInt(fields[14]),
            H1 = ParseInt(fields[15]),
            H2 = ParseInt(fields[16]),
            H3 = ParseInt(fields[17]),
            H4 = ParseInt(fields[18]),
            H5 = ParseInt(fields[19]),
            H6 = ParseInt(fields[20]),
            H7 = ParseInt(fields[21]),
            H8 = ParseInt(fields[22]),
            H9 = ParseInt(fields[23]),
            H10 = ParseInt(fields[24]),
            H11 = ParseInt(fields[25]),
            H12 = ParseInt(fields[26]),
            COST = ParseDecimal(fields[27]),
            Comp1 = ParseDecimal(fields[28]),
            Comp2 = ParseDecimal(fields[29]),
            Comp3 = ParseDecimal(fields[30]),
            Comp4 = ParseDecimal(fields[31]),
            Comp5 = ParseDecimal(fields[32]),
            CompA = fields[33],
            CompMemo = fields[34],
            SVelocity = fields[35],
            TaxRate = ParseDecimal(fields[36]),
            P2 = ParseDecimal(fields[37]),
            P3 = ParseDecimal(fields[38]),
            P4 = ParseDecimal(fields[39]),
            P5 = ParseDecimal(fields[40]),
            P6 = ParseDecimal(fields[41]),
            P7 = ParseDecimal(fields[42]),
            RedLabel = fields[43],
            District = ParseInt(fields[44]),
            SybefenStoreNumber = ParseInt(fields[45]),
            SybefenZoneNumber = ParseInt(fields[46]),
            CreateDate = DateTime.Now,
            LastUpdate = DateTime.Now
        };
    }

    /// <summary>
    /// Currency style under en-US admits a leading "$", thousands separators and parentheses, so
    /// "$19.99" parses as 19.99 and "(1,234.50)" as -1234.50; empty or unparseable text becomes 0,
    /// which cannot be told apart from a real zero.
    /// </summary>
    private static decimal ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Currency, CultureInfo.GetCultureInfo("en-US"), out var result) ? result : 0m;

    // accepts "1,234"- and "12.00"-style strings; anything else gives zero
    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
