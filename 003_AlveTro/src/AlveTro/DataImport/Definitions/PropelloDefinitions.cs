/*
 * Supplies the Excel import layouts for Propello exports. GetDefinition picks a builder by vendor:
 * VelleRex gets the Sybefen layout and TorlaTec gets the DRAVEZA layout. Each builder returns a
 * FileImportDefinition with shared reader settings and its own column list. Each column list is
 * built in three blocks: a fixed header block, a 26-entry history block from HistoryCol, and a
 * tail of period totals and vendor-specific columns. One running counter gives every entry its
 * Ordinal in list order. Col attaches alternate header names from the read-only ApiExportAliases
 * table, which is the only shared state besides the ImportTableName constant.
 */
using AlveTro.Common.Enums;
using AlveTro.DataImport.Models.FileImport;

namespace AlveTro.DataImport.Definitions;

/// <summary>
/// Holds no mutable state, so GetDefinition can be called from any thread. Each call builds new
/// definition and column objects, and the only shared members are the constant table name and the
/// read-only alias dictionary.
/// </summary>
public static class PropelloDefinitions
{
    /// <summary>
    /// Both vendor definitions point at this one table name, so DRAVEZA and Sybefen rows target the
    /// same import table. Because the value is a const, C# copies it into any assembly that reads
    /// it at compile time, so a change here only reaches those callers once they are rebuilt.
    /// </summary>
    public const string ImportTableName = "PropelloImport";

    /// <summary>
    /// Builds a new definition on every call, so callers can change the result without affecting
    /// other callers. Only TorlaTec and VelleRex are handled; any other vendor throws
    /// ArgumentOutOfRangeException instead of falling back to a default layout.
    /// </summary>
    public static FileImportDefinition GetDefinition(VendorTypeEnum vendorType) => vendorType switch
    {
        VendorTypeEnum.VelleRex => BuildSybefenDefinition(),
        VendorTypeEnum.TorlaTec => BuildDravezaDefinition(),
        _ => throw new ArgumentOutOfRangeException(nameof(vendorType), vendorType,
            $"Propello definitions are only available for TorlaTec and VelleRex. Got: {vendorType}")
    };

    /// <summary>
    /// The DRAVEZA and Sybefen definitions differ only in Name and column list. Keep the reader settings,
    /// history format, MaxHistoryColumns and MinimumHeaderMatchCount the same in both unless one
    /// vendor's export really differs.
    /// </summary>
    private static FileImportDefinition BuildDravezaDefinition() => new()
    {
        Name = "Propello DRAVEZA",
        ImportTableName = ImportTableName,
        ReaderType = FileReaderType.Excel,
        SearchPattern = "*.xlsx",
        HasHeaderRow = true,
        HistoryDateFormats = ["MMM-yy"],
        MaxHistoryColumns = 26,
        MinimumHeaderMatchCount = 190,
        CleaningRules = ColumnCleaningRules.Default,
        Columns = BuildDravezaColumns()
    };

    /// <summary>
    /// Each entry's Ordinal is set by its position in this method, counting from 0 across all three
    /// blocks. The first block holds 141 entries (ordinals 0 to 140), the history loop adds 26 (141
    /// to 166), and the tail adds 59 (167 to 225), for 226 columns in all. Store #, Item and Retail
    /// are the only entries marked required.
    /// </summary>
    private static List<ImportColumnDefinition> BuildDravezaColumns()
    {
        // Each call uses the post-increment, so the first entry gets 0. After each block the
        // counter equals the number of entries added so far, which is how the next block knows
        // where to start.
        var ordinal = 0;
        // Collection initializer elements are evaluated left to right, so ordinals follow the
        // textual order exactly. Inserting, removing or moving any entry here shifts the ordinal
        // of every later entry, including all 26 history columns and the whole tail. Only Store #
        // gets an explicit SQL name ("StoreNumber"); every other entry passes no sqlName and is
        // left null.
        var columns = new List<ImportColumnDefinition>
        {
            Col("Store #", ordinal++, required: true, sqlName: "StoreNumber"), Col("Store", ordinal++),
            Col("Item", ordinal++, required: true), Col("Description", ordinal++),
            Col("Prim Loc", ordinal++), Col("Cap 1", ordinal++), Col("Loc 2", ordinal++), Col("Cap 2", ordinal++),
            Col("Loc 3", ordinal++), Col("Cap 3", ordinal++), Col("QOH", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Avail QOH", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Retail", ordinal++, required: true, semantic: "DECIMAL(18,2)"),
            Col("Promo Price", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Prior Retail", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Last Price Chg Date", ordinal++, semantic: "DATETIME"),
            Col("Price Mtx Code", ordinal++),
            Col("Price Mtx 1", ordinal++, semantic: "DECIMAL(18,2)"), Col("Price Mtx 2", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Price Mtx 3", ordinal++, semantic: "DECIMAL(18,2)"), Col("Price Mtx 4", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Price Mtx 5", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("DRAVEZA MSU", ordinal++, semantic: "DECIMAL(18,2)"), Col("DRAVEZA MSU Sell Mult", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("DRAVEZA MSU UOM", ordinal++), Col("DRAVEZA MSU Price Type", ordinal++),
            Col("Alt Price 1", ordinal++, semantic: "DECIMAL(18,2)"), Col("Alt Sell Mult 1", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Alt Price UOM 1", ordinal++), Col("Alt Price Type 1", ordinal++),
            Col("Alt Price 2", ordinal++, semantic: "DECIMAL(18,2)"), Col("Alt Sell Mult 2", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Alt Price UOM 2", ordinal++), Col("Alt Price Type 2", ordinal++),
            Col("Alt Price 3", ordinal++, semantic: "DECIMAL(18,2)"), Col("Alt Sell Mult 3", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Alt Price UOM 3", ordinal++), Col("Alt Price Type 3", ordinal++),
            Col("Mfg Part #", ordinal++), Col("Mfg Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("QOO", ordinal++, semantic: "DECIMAL(18,2)"), Col("FQOO", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Cmit Qty", ordinal++, semantic: "DECIMAL(18,2)"), Col("FOQ", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Overstock Qty", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Sup #", ordinal++), Col("Sup Name", ordinal++), Col("Department", ordinal++), Col("Department Code", ordinal++),
            Col("Class", ordinal++), Col("Class Code", ordinal++), Col("Fineline", ordinal++), Col("Fineline Code", ordinal++),
            Col("Category Code", ordinal++), Col("Sub Category", ordinal++), Col("Sub Category Code", ordinal++),
            Col("Product Group", ordinal++), Col("Product Group Code", ordinal++),
            Col("OP", ordinal++, semantic: "DECIMAL(18,2)"), Col("OP Prot", ordinal++), Col("Min OP", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Mfg Sup Name", ordinal++), Col("Discont", ordinal++), Col("Sell UOM", ordinal++), Col("Stk UOM", ordinal++),
            Col("PUR UOM", ordinal++), Col("Order Multiple", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Des GP %", ordinal++, semantic: "DECIMAL(18,2)"), Col("GP %", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Rep Cost", ordinal++, semantic: "DECIMAL(18,2)"), Col("Avg Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Accept DRAVEZA MSU", ordinal++), Col("Type", ordinal++), Col("Notes", ordinal++), Col("Ext Info", ordinal++),
            Col("Frac Qty Type", ordinal++), Col("Category", ordinal++),
            Col("Hgt", ordinal++, semantic: "DECIMAL(18,2)"), Col("Hgt Unit", ordinal++),
            Col("Wth", ordinal++, semantic: "DECIMAL(18,2)"), Col("Wth Unit", ordinal++),
            Col("Len", ordinal++, semantic: "DECIMAL(18,2)"), Col("Len Unit", ordinal++),
            Col("Cub Vol", ordinal++, semantic: "DECIMAL(18,2)"), Col("Cub UOM", ordinal++),
            Col("Wgt", ordinal++, semantic: "DECIMAL(18,2)"), Col("Wgt Unit", ordinal++),
            Col("UPC", ordinal++), Col("Cons Brand", ordinal++),
            Col("Pro Vel", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Max Allow", ordinal++, semantic: "DECIMAL(18,2)"), Col("Max Stk", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Serial", ordinal++), Col("Level Price Override", ordinal++), Col("Def. Pol", ordinal++),
            Col("Sup Part #", ordinal++), Col("Purch Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Last Cost Chg", ordinal++, semantic: "DATETIME"), Col("Last Purch Date", ordinal++, semantic: "DATETIME"),
            Col("Last Cnt Date", ordinal++, semantic: "DATETIME"), Col("Last Cnt Time", ordinal++),
            Col("Date Add", ordinal++, semantic: "DATETIME"), Col("Last Sold Date", ordinal++, semantic: "DATETIME"),
            Col("Last Ret", ordinal++, semantic: "DATETIME"), Col("Last Rec Date", ordinal++, semantic: "DATETIME"),
            Col("In Transf Qty", ordinal++, semantic: "DECIMAL(18,2)"), Col("Ret PO Qty", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Ship Transf Qty", ordinal++, semantic: "DECIMAL(18,2)"), Col("Tot Def", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Avail Def", ordinal++, semantic: "DECIMAL(18,2)"), Col("Def On PO", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Track Inv", ordinal++), Col("Discount", ordinal++), Col("Stocked Here", ordinal++), Col("Returnable", ordinal++),
            Col("Taxable", ordinal++), Col("Sellable", ordinal++), Col("Inc For Loy", ordinal++), Col("Weighable", ordinal++),
            Col("Prompt for POS Note", ordinal++), Col("Store Clos", ordinal++), Col("Loading Required", ordinal++),
            Col("Season", ordinal++), Col("Tax Code", ordinal++), Col("Lab type", ordinal++), Col("# Labels", ordinal++),
            Col("Min Age Reqd", ordinal++), Col("Price Kept", ordinal++), Col("Last Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Rank Units Sold", ordinal++), Col("Rank $ Sold", ordinal++), Col("Rank GP%", ordinal++),
            Col("Rank GP$", ordinal++), Col("Rank Trans", ordinal++), Col("Over Rank", ordinal++),
            Col("Rank Units Sold Co", ordinal++), Col("Rank $ Sold Co", ordinal++), Col("Rank GP % Co", ordinal++),
            Col("Rank GP $ Co", ordinal++), Col("Rank Trans Co", ordinal++), Col("Ov Rank Co", ordinal++),
        };

        // The loop starts with ordinal at 141, so H0 lands at ordinal 141 and H25 at 166. The loop
        // count of 26 matches MaxHistoryColumns in the definition, and the two should change
        // together. The loop index becomes HistoryIndex and the H-name, which is separate from the
        // running ordinal.
        for (var i = 0; i < 26; i++) columns.Add(HistoryCol(ordinal++, i));

        // The inner list's ordinal++ calls run only when this statement executes, after the
        // history loop, so MTD Sales Units gets 167 rather than restarting at 0. The block ends
        // with DRAVEZA Aux Retail at ordinal 225. Its last six entries (POS No-charge SKU? through
        // DRAVEZA Aux Retail) are the part that differs from the Sybefen tail.
        columns.AddRange(new List<ImportColumnDefinition>
        {
            Col("MTD Sales Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Sales $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Trans #", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Profit $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD COGS", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD REC Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD REC $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Pur Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Pur $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Adj Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Adj $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Promo Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Promo $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Transf In Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Transf In $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Transf Out Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Transf Out $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Sales Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Sales $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Trans #", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Profit $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD GP%", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD COGS", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Rec Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Rec $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Pur Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Pur $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Adj Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Adj $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Promo Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Promo $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Promo $ - Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Transf In Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Transf In $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Transf Out Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Trans Out $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Sales Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Sales $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Trans #", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Prof $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY COGS", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Rec Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Rec $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY PUR Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY PUR $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Adj Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Adj $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Promo Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Promo $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Transf In Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Transf In $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Transf Out Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Transf Out $", ordinal++, semantic: "DECIMAL(18,2)"), Col("POS No-charge SKU?", ordinal++),
            Col("Show In DRAVEZA eStore", ordinal++), Col("Retail Price Control", ordinal++), Col("DRAVEZA D/C", ordinal++),
            Col("DRAVEZA Sugg Retail", ordinal++, semantic: "DECIMAL(18,2)"), Col("DRAVEZA Aux Retail", ordinal++, semantic: "DECIMAL(18,2)"),
        });

        // The list now holds 226 entries, and ordinal also equals 226. Nothing here checks the
        // count against MinimumHeaderMatchCount or any other setting, so the two must be kept in
        // step by hand.
        return columns;
    }

    /// <summary>
    /// Mirrors BuildDravezaDefinition; only the name and column list differ.
    /// </summary>
    private static FileImportDefinition BuildSybefenDefinition() => new()
    {
        Name = "Propello Sybefen",
        ImportTableName = ImportTableName,
        ReaderType = FileReaderType.Excel,
        SearchPattern = "*.xlsx",
        HasHeaderRow = true,
        HistoryDateFormats = ["MMM-yy"],
        MaxHistoryColumns = 26,
        MinimumHeaderMatchCount = 190,
        CleaningRules = ColumnCleaningRules.Default,
        Columns = BuildSybefenColumns()
    };

    /// <summary>
    /// Same ordering rule as BuildDravezaColumns: each entry's position sets its ordinal. The Sybefen list
    /// is not a positional copy of the DRAVEZA one. It has no Promo Price, Price Mtx Code, Category
    /// Code, Sub Category or Product Group columns, and it adds Prod Source. Any given name can
    /// therefore sit at a different ordinal in each layout.
    /// </summary>
    private static List<ImportColumnDefinition> BuildSybefenColumns()
    {
        // Counts up across all three blocks below, as in the DRAVEZA builder.
        var ordinal = 0;
        // This block holds 134 entries, ordinals 0 to 133, against 141 in the DRAVEZA header
        // block. Along with the differences listed above, it also has no Weighable entry. Columns
        // line up with DRAVEZA up to Retail at ordinal 12, then drift apart. For example, Prior
        // Retail is 13 here and 14 in DRAVEZA. Prod Source sits at ordinal 92 between Last Purch
        // Date and Last Cnt Date, so Last Cnt Date is 93 here and 99 in DRAVEZA.
        var columns = new List<ImportColumnDefinition>
        {
            Col("Store #", ordinal++, required: true, sqlName: "StoreNumber"), Col("Store", ordinal++),
            Col("Item", ordinal++, required: true), Col("Description", ordinal++),
            Col("Prim Loc", ordinal++), Col("Cap 1", ordinal++), Col("Loc 2", ordinal++), Col("Cap 2", ordinal++),
            Col("Loc 3", ordinal++), Col("Cap 3", ordinal++), Col("QOH", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Avail QOH", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Retail", ordinal++, required: true, semantic: "DECIMAL(18,2)"),
            Col("Prior Retail", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Last Price Chg Date", ordinal++, semantic: "DATETIME"),
            Col("Price Mtx 1", ordinal++, semantic: "DECIMAL(18,2)"), Col("Price Mtx 2", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Price Mtx 3", ordinal++, semantic: "DECIMAL(18,2)"), Col("Price Mtx 4", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Price Mtx 5", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Sybefen MSU", ordinal++, semantic: "DECIMAL(18,2)"), Col("Sybefen MSU Sell Mult", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Sybefen MSU UOM", ordinal++), Col("Sybefen MSU Price Type", ordinal++),
            Col("Alt Price 1", ordinal++, semantic: "DECIMAL(18,2)"), Col("Alt Sell Mult 1", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Alt Price UOM 1", ordinal++), Col("Alt Price Type 1", ordinal++),
            Col("Alt Price 2", ordinal++, semantic: "DECIMAL(18,2)"), Col("Alt Sell Mult 2", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Alt Price UOM 2", ordinal++), Col("Alt Price Type 2", ordinal++),
            Col("Alt Price 3", ordinal++, semantic: "DECIMAL(18,2)"), Col("Alt Sell Mult 3", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Alt Price UOM 3", ordinal++), Col("Alt Price Type 3", ordinal++),
            Col("Mfg Part #", ordinal++), Col("Mfg Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("QOO", ordinal++, semantic: "DECIMAL(18,2)"), Col("FQOO", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Cmit Qty", ordinal++, semantic: "DECIMAL(18,2)"), Col("FOQ", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Overstock Qty", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Sup #", ordinal++), Col("Sup Name", ordinal++), Col("Department", ordinal++), Col("Department Code", ordinal++),
            Col("Class", ordinal++), Col("Class Code", ordinal++), Col("Fineline", ordinal++), Col("Fineline Code", ordinal++),
            Col("OP", ordinal++, semantic: "DECIMAL(18,2)"), Col("OP Prot", ordinal++), Col("Min OP", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Mfg Sup Name", ordinal++), Col("Discont", ordinal++), Col("Sell UOM", ordinal++), Col("Stk UOM", ordinal++),
            Col("PUR UOM", ordinal++), Col("Order Multiple", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Des GP %", ordinal++, semantic: "DECIMAL(18,2)"), Col("GP %", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Rep Cost", ordinal++, semantic: "DECIMAL(18,2)"), Col("Avg Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Accept SYBEFEN MSU", ordinal++), Col("Type", ordinal++), Col("Notes", ordinal++), Col("Ext Info", ordinal++),
            Col("Frac Qty Type", ordinal++), Col("Category", ordinal++),
            Col("Hgt", ordinal++, semantic: "DECIMAL(18,2)"), Col("Hgt Unit", ordinal++),
            Col("Wth", ordinal++, semantic: "DECIMAL(18,2)"), Col("Wth Unit", ordinal++),
            Col("Len", ordinal++, semantic: "DECIMAL(18,2)"), Col("Len Unit", ordinal++),
            Col("Cub Vol", ordinal++, semantic: "DECIMAL(18,2)"), Col("Cub UOM", ordinal++),
            Col("Wgt", ordinal++, semantic: "DECIMAL(18,2)"), Col("Wgt Unit", ordinal++),
            Col("UPC", ordinal++), Col("Cons Brand", ordinal++),
            Col("Pro Vel", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Max Allow", ordinal++, semantic: "DECIMAL(18,2)"), Col("Max Stk", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Serial", ordinal++), Col("Level Price Override", ordinal++), Col("Def. Pol", ordinal++),
            Col("Sup Part #", ordinal++), Col("Purch Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Last Cost Chg", ordinal++, semantic: "DATETIME"), Col("Last Purch Date", ordinal++, semantic: "DATETIME"),
            Col("Prod Source", ordinal++), Col("Last Cnt Date", ordinal++, semantic: "DATETIME"), Col("Last Cnt Time", ordinal++),
            Col("Date Add", ordinal++, semantic: "DATETIME"), Col("Last Sold Date", ordinal++, semantic: "DATETIME"),
            Col("Last Ret", ordinal++, semantic: "DATETIME"), Col("Last Rec Date", ordinal++, semantic: "DATETIME"),
            Col("In Transf Qty", ordinal++, semantic: "DECIMAL(18,2)"), Col("Ret PO Qty", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Ship Transf Qty", ordinal++, semantic: "DECIMAL(18,2)"), Col("Tot Def", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Avail Def", ordinal++, semantic: "DECIMAL(18,2)"), Col("Def On PO", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Track Inv", ordinal++), Col("Discount", ordinal++), Col("Stocked Here", ordinal++), Col("Returnable", ordinal++),
            Col("Taxable", ordinal++), Col("Sellable", ordinal++), Col("Inc For Loy", ordinal++),
            Col("Prompt for POS Note", ordinal++), Col("Store Clos", ordinal++), Col("Loading Required", ordinal++),
            Col("Season", ordinal++), Col("Tax Code", ordinal++), Col("Lab type", ordinal++), Col("# Labels", ordinal++),
            Col("Min Age Reqd", ordinal++), Col("Price Kept", ordinal++), Col("Last Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Rank Units Sold", ordinal++), Col("Rank $ Sold", ordinal++), Col("Rank GP%", ordinal++),
            Col("Rank GP$", ordinal++), Col("Rank Trans", ordinal++), Col("Over Rank", ordinal++),
            Col("Rank Units Sold Co", ordinal++), Col("Rank $ Sold Co", ordinal++), Col("Rank GP % Co", ordinal++),
            Col("Rank GP $ Co", ordinal++), Col("Rank Trans Co", ordinal++), Col("Ov Rank Co", ordinal++),
        };

        // Same 26-month history block as DRAVEZA, H0 to H25, placed after the ranking columns.
        for (var i = 0; i < 26; i++) columns.Add(HistoryCol(ordinal++, i));

        // Must follow the history loop so its ordinals continue after H25. The tail after the LY
        // block differs from DRAVEZA: it carries the catalog retail and Sybefen Discovery columns instead
        // of the DRAVEZA eStore and retail columns.
        columns.AddRange(new List<ImportColumnDefinition>
        {
            Col("MTD Sales Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Sales $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Trans #", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Profit $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD COGS", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD REC Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD REC $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Pur Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Pur $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Adj Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Adj $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Promo Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Promo $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Transf In Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Transf In $", ordinal++, semantic: "DECIMAL(18,2)"), Col("MTD Transf Out Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("MTD Transf Out $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Sales Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Sales $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Trans #", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Profit $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD GP%", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD COGS", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Rec Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Rec $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Pur Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Pur $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Adj Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Adj $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Promo Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Promo $", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Promo $ - Cost", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Transf In Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Transf In $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("YTD Transf Out Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("YTD Trans Out $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Sales Units", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Sales $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Trans #", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Prof $", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY COGS", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Rec Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Rec $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY PUR Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY PUR $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Adj Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Adj $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Promo Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Promo $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Transf In Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Transf In $", ordinal++, semantic: "DECIMAL(18,2)"), Col("LY Transf Out Units", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("LY Transf Out $", ordinal++, semantic: "DECIMAL(18,2)"), Col("POS No-charge SKU?", ordinal++),
            Col("Mango Closeout (COM)", ordinal++), Col("Retail Price Control", ordinal++), Col("Cat D/C", ordinal++),
            Col("Cat Lev 1 Retail", ordinal++, semantic: "DECIMAL(18,2)"), Col("Cat Lev 2 Retail", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Cat Retail", ordinal++, semantic: "DECIMAL(18,2)"), Col("Cat MSU Retail", ordinal++, semantic: "DECIMAL(18,2)"),
            Col("Sybefen Discovery Express", ordinal++), Col("Sybefen Discovery Conv", ordinal++), Col("Sybefen Discovery Core", ordinal++),
            Col("Sybefen Discovery Super", ordinal++), Col("Sybefen Discovery Other", ordinal++),
        });

        // The list holds 134 header entries, 26 history entries (ordinals 134 to 159) and 66 tail
        // entries (160 to 225). That is 226 in total, the same count as DRAVEZA even though the
        // contents differ. The shared definition settings therefore apply to two lists of equal
        // length but different order.
        return columns;
    }

    /// <summary>
    /// Alternate header names keyed by the primary SourceName. Keys are compared
    /// case-insensitively, so "store #" finds the "Store #" entry. One table serves both vendors. A
    /// key that a vendor's column list never uses, such as "Sybefen MSU" for DRAVEZA, is never looked up
    /// for that vendor and has no effect.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> ApiExportAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Store #"] = ["Store Number"], ["Prim Loc"] = ["Loc 1 - Primary"],
            ["Cap 1"] = ["Capacity 1"], ["Cap 2"] = ["Capacity 2"], ["Cap 3"] = ["Capacity 3"],
            ["Prior Retail"] = ["PriorRetail"], ["Last Price Chg Date"] = ["LastPrice ChgDate"],
            ["Price Mtx 1"] = ["PriceMtx1"], ["Price Mtx 2"] = ["PriceMtx2"], ["Price Mtx 3"] = ["PriceMtx3"],
            ["Price Mtx 4"] = ["PriceMtx4"], ["Price Mtx 5"] = ["PriceMtx5"],
            ["Sybefen MSU"] = ["Alternate Sybefen MSU"], ["DRAVEZA MSU"] = ["Alternate DRAVEZA MSU"],
            ["Alt Price 1"] = ["AltPrice1"], ["Alt Sell Mult 1"] = ["AltSellMult1"], ["Alt Price UOM 1"] = ["AltPriceUOM1"], ["Alt Price Type 1"] = ["AltPriceType1"],
            ["Alt Price 2"] = ["AltPrice2"], ["Alt Sell Mult 2"] = ["AltSellMult2"], ["Alt Price UOM 2"] = ["AltPriceUOM2"], ["Alt Price Type 2"] = ["AltPriceType2"],
            ["Alt Price 3"] = ["AltPrice3"], ["Alt Sell Mult 3"] = ["AltSellMult3"], ["Alt Price UOM 3"] = ["AltPriceUOM3"], ["Alt Price Type 3"] = ["AltPriceType3"],
            ["Mfg Cost"] = ["MfgCost"],
            ["Overstock Qty"] = ["Overstock Quantity"], ["Sup #"] = ["Sup#"],
            ["Department"] = ["parent_level_0_name"], ["Department Code"] = ["parent_level_0_code"],
            ["Class"] = ["parent_level_1_name"], ["Class Code"] = ["parent_level_1_code"],
            ["Fineline"] = ["parent_level_2_name"], ["Fineline Code"] = ["parent_level_2_code"],
            ["Product Group"] = ["parent_level_3_name"], ["Product Group Code"] = ["parent_level_3_code"],
            ["Order Multiple"] = ["Order Mult"], ["Accept SYBEFEN MSU"] = ["AcceptACEMSU"], ["Accept DRAVEZA MSU"] = ["AcceptDIBMSU"],
            ["Purch Cost"] = ["Pur Cost"], ["Prod Source"] = ["Product Source"],
            ["Sellable"] = ["Sellable?"], ["Weighable"] = ["Weighable?"],
            ["Min Age Reqd"] = ["Minimum Age Required"], ["MTD Trans #"] = ["MTD Transaction #"],
            ["YTD Trans #"] = ["YTD Transaction #"], ["YTD GP%"] = ["YTDGP%"], ["LY Trans #"] = ["LY Transaction #"],
            ["Mango Closeout (COM)"] = ["Mango Closeout Promo"],
            ["Cat D/C"] = ["Catalog Discontinued"], ["DRAVEZA D/C"] = ["Catalog Discontinued"],
            ["Cat Lev 1 Retail"] = ["Catalog Level 1 Retail"], ["Cat Lev 2 Retail"] = ["Catalog Level 2 Retail"],
            ["Cat Retail"] = ["Catalog Retail"], ["Cat MSU Retail"] = ["Catalog MSU Retail"],
            ["Sybefen Discovery Conv"] = ["Sybefen Discovery Convenience"],
        };

    /// <summary>
    /// Builds one fixed-layout column. Aliases comes from a case-insensitive lookup of sourceName
    /// in ApiExportAliases, with an empty array when there is no entry. For example, Col("Cap 1",
    /// 5) gets ["Capacity 1"] and Col("Store", 1) gets []. ApiExportAliases is a static readonly
    /// field filled in when the class initializes. A static field initializer placed above it that
    /// called Col would therefore run while the dictionary was still null. Leaving semantic unset
    /// keeps SemanticType null, which is how the text-like columns are declared.
    /// </summary>
    private static ImportColumnDefinition Col(string sourceName, int ordinal, bool required = false, string? sqlName = null, string? semantic = null)
        => new()
        {
            SourceName = sourceName, Ordinal = ordinal, IsRequired = required,
            SqlColumnName = sqlName, SemanticType = semantic,
            Aliases = ApiExportAliases.TryGetValue(sourceName, out var aliases) ? aliases : []
        };

    /// <summary>
    /// Builds a history column for month offset index. The name is H{index} and the single alias is
    /// the curr_month_less_{index}_sales_units form, so index 0 gives "H0" with alias
    /// "curr_month_less_0_sales_units". The entry is typed DECIMAL(18,2) and flagged with
    /// IsHistoryColumn and HistoryIndex. The ordinal comes from the caller's running counter and is
    /// not derived from index. In DRAVEZA, index 0 sits at ordinal 141; in Sybefen it sits at
    /// ordinal 134.
    /// </summary>
    private static ImportColumnDefinition HistoryCol(int ordinal, int index)
        => new()
        {
            SourceName = $"H{index}",
            Ordinal = ordinal, IsHistoryColumn = true, HistoryIndex = index,
            SemanticType = "DECIMAL(18,2)",
            Aliases = [$"curr_month_less_{index}_sales_units"]
        };
}
