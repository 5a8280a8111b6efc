using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using AlveTro.DataImport.DataMappings.Compiled;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.DataImport.Services.Handlers.BisTrack;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.DataImport.Tests;

public class PosFileReadingTests
{
    public PosFileReadingTests() => CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void FalconCsvReadsQuotedDescriptionAndMoney()
    {
        using var files = new TempFiles();
        var path = files.Write("MM001.csv",
            "Stock #,Vendor's Stock #,Price U/M,Warehouse #,Department,Class,Description,Retail,Cost,On Hand,RU,H0,H1,H2,H3,H4,H5,H6,H7,H8,H9,H10,H11,H12",
            "A1,205370,EA,7,LUM,2X4,\"PKGW,15 B P,ED-80\",\"1234.50\",3.25-,12,R1,1,2,3,4,5,6,7,8,9,10,11,12,x");

        var engine = FileHelpersHelper.CreateFileHelperEngine(typeof(GarteLor.Falcon));
        var row = (GarteLor.Falcon)Assert.Single(engine.ReadFile(path));

        Assert.Equal(("205370", "7"), (row.Sku, row.Store));
        Assert.Equal("PKGW-15 B P-ED-80", row.Description);
        Assert.Equal(1234.50m, row.Retail);
        Assert.Equal(-3.25m, row.Cost);
        Assert.Equal(12m, row.H11);
        Assert.Equal(0m, row.H12); // unreadable history counts as zero, the row still loads
    }

    [Fact]
    public void ImportReadPathHandsEmptyCellsToTheLayoutsAndRunsTheirHooks()
    {
        using var files = new TempFiles();
        var ecs = (GarteLor.Ecs)Assert.Single(Read(typeof(GarteLor.Ecs), files.Write("ecs.txt", "header", EcsRow("100", store: "", price: ""))));
        Assert.Equal(("0", 0m, 7m), (ecs.Store, ecs.CurrentPrice, ecs.OnHand));

        var units = string.Join(",", Enumerable.Range(1, 13));
        var dimensionFile = files.Write("dim.csv", "CATALOG,DESCRIPTION,DEPARTMENT,LIST,COST,SALES,ON HAND," + units,
            $"D1,{new string('x', 120)},HW,,2.50,3,4,{units}");
        var dimension = (GarteLor.Dimension)Assert.Single(Read(typeof(GarteLor.Dimension), dimensionFile));
        Assert.Equal((100, "1", 0m, 13m), (dimension.Description.Length, dimension.Store, dimension.List, dimension.Units13));
    }

    [Fact]
    public void ProcomHistoryReadsSignedAndEmptyCellsAsDecimals()
    {
        using var files = new TempFiles();
        var path = files.Write("procom.txt", string.Join("|", ["12", "100", "A-100", "Box nails", "", "HW", "NAILS", "PG1", "EA", "2.10", "4.99", "A", "B4", "12-", "+3", .. Enumerable.Repeat("", 11), "V1", "7"]));

        var row = (Procom)Assert.Single(Read(typeof(Procom), path));
        Assert.Equal((-12m, 3m, 0m, 7m), (row.H0, row.H1, row.H12, row.OnHand));
    }

    [Fact]
    public void ProcomLineWrappedInPipesKeepsItsEmptyLastColumn()
    {
        using var files = new TempFiles();
        var path = files.Write("procom.txt", "|" + string.Join("|", ["12", "100", "A-100", "Box nails", "", "HW", "NAILS", "PG1", "EA", "2.10", "4.99", "A", "B4", .. Enumerable.Repeat("", 13), "V1", ""]) + "|");

        var row = (Procom)Assert.Single(Read(typeof(Procom), path));
        Assert.Equal(("12", "V1", 0m), (row.Store, row.AVendor, row.OnHand));
    }

    [Fact]
    public void DimensionRowWithEmptySalesAndOnHandLoads()
    {
        using var files = new TempFiles();
        var units = string.Join(",", Enumerable.Range(1, 13));
        var path = files.Write("dim.csv", "CATALOG,DESCRIPTION,DEPARTMENT,LIST,COST,SALES,ON HAND," + units, $"D1,Claw hammer,HW,9.99,2.50,,,{units}");

        var row = (GarteLor.Dimension)Assert.Single(Read(typeof(GarteLor.Dimension), path));
        Assert.Equal(("D1", 0m, 0m, 13m), (row.Sku, row.Sales, row.OnHand, row.Units13));
    }

    [Fact]
    public void PaladinRowWithBlankPriceAndOnHandLoads()
    {
        using var files = new TempFiles();
        var path = files.Write("paladin.txt", "header",
            string.Join("\t", ["100", "A-100", "12", "HW", "NAILS", "Box nails", "", "B4", "", "", "V1", "V2", "PG1", "1", "EA", .. Enumerable.Repeat("", 13), "2.10", "", "", "", "", "", "", "", "A", "0"]));

        var row = (GarteLor.Paladin)Assert.Single(Read(typeof(GarteLor.Paladin), path));
        Assert.Equal(("100", 0m, 0m, 2.10m), (row.Sku, row.CurrentPrice, row.OnHand, row.COST));
    }

    [Fact]
    public void SytaviaRecordWritesItsHistory()
    {
        var engine = new FileHelpers.FileHelperEngine<GarteLor.Sytavia>();

        var text = engine.WriteString([new GarteLor.Sytavia { Sku = "100", Store = "12", H0 = 5 }]);
        Assert.StartsWith("100,,12,", text);
        Assert.Contains(",5,", text);
    }

    [Fact]
    public void FractionalValuesReadBackFromAFileTheLayoutWrote()
    {
        Assert.Equal(12.5m, RoundTrip(new GarteLor.Paladinx { Sku = "100", Store = "12", H0 = 12.5m }).H0);
        Assert.Equal(12.5m, RoundTrip(new GarteLor.Paladin { Sku = "100", Store = "12", H0 = 12.5m }).H0);
        Assert.Equal(4.99m, RoundTrip(new GarteLor.Ecs { Sku = "100", Store = "12", CurrentPrice = 4.99m }).CurrentPrice);
        Assert.Equal(4.99m, RoundTrip(new GarteLor.Syrelin { Sku = "100", Store = "12", CurrentPrice = 4.99m }).CurrentPrice);
        Assert.Equal(4.99m, RoundTrip(new Prosperity { Sku = "100", Store = "12", Retail = 4.99m }).Retail);
    }

    [Fact]
    public void PaladinMoneyWithOneDecimalDigitReadsBackTheSameAmount()
    {
        var converter = new GarteLor.Paladinx.MoneyConverter();
        Assert.Equal(2.5m, (decimal)converter.StringToField(converter.FieldToString(2.5m)));
        var paladin = new GarteLor.Paladin.MoneyConverter();
        Assert.Equal(2.5m, (decimal)paladin.StringToField(paladin.FieldToString(2.5m)));
    }

    private static T RoundTrip<T>(T record) where T : class
    {
        var engine = new FileHelpers.FileHelperEngine<T>();
        engine.HeaderText = engine.GetFileHeader();
        return Assert.Single(engine.ReadString(engine.WriteString([record])));
    }

    [Fact]
    public void StoreAndSkuPairsThatJoinToTheSameTextGetDifferentDuplicateKeys()
    {
        var layouts = typeof(GarteLor.Ecs).Assembly.GetTypes().Where(t => t.GetMethod("DuplicateCheckValue") != null && !t.IsInterface).ToList();
        Assert.Contains(typeof(GarteLor.Ecs), layouts);
        foreach (var layout in layouts)
        {
            string Key(string store, string sku)
            {
                var row = Activator.CreateInstance(layout)!;
                foreach (var (name, value) in new[] { ("Store", store), ("StoreNumber", store), ("Sku", sku) })
                    layout.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.SetValue(row, value);
                return (string)layout.GetMethod("DuplicateCheckValue")!.Invoke(row, null)!;
            }
            Assert.True(Key("1", "23") != Key("12", "3"), layout.Name);
            Assert.True(layout == typeof(GarteLor.Dimension) || Key("1", "23") != Key("2", "23"), layout.Name); // Dimension reads every row as store 1
        }
    }

    [Fact]
    public void StoreLimitLeavesOtherStoresRowsOut()
    {
        using var files = new TempFiles();
        var path = files.Write("ecs.txt", "header", EcsRow("1", "0012"), EcsRow("2", "13"), EcsRow("3", "12"));

        Assert.Equal(["1", "3"], Read(typeof(GarteLor.Ecs), path, storeNumberLimit: "12").Cast<GarteLor.Ecs>().Select(r => r.Sku));
    }

    [Fact]
    public void UnreadableFilesAreRefusedWithoutStoppingTheNextOne()
    {
        using var files = new TempFiles();
        var service = ServiceWithLayout(typeof(GarteLor.Ecs));

        Assert.False(service.ImportFileIsValid(files.Write("empty.txt")));
        Assert.False(service.ImportFileIsValid(files.Write("header.txt", "header")));
        Assert.False(service.ImportFileIsValid(files.Write("short.txt", "header", "100|A-100|12")));
        Assert.Null(service.Exception); // the import window imports a file only while this is null
        Assert.True(service.ImportFileIsValid(files.Write("good.txt", "header", EcsRow("100", "12"))));
    }

    [Fact]
    public void SyrelinBulkLineReadsADollarPrice()
    {
        var fields = Enumerable.Repeat(string.Empty, 47).ToArray();
        (fields[0], fields[1], fields[7]) = ("100", "12", "$19.99");

        Assert.Equal(19.99m, SyrelinBulkNew.CreateFromImportLine(string.Join('\t', fields))!.CurrentPrice);
    }

    /// <summary>An ECS line: SKU, store and price as given, on hand 7, empty history.</summary>
    private static string EcsRow(string sku, string store, string price = "4.99") =>
        string.Join("|", [sku, "A-" + sku, store, "HW", "NAILS", "Box nails", "", "B4", price, "7", "V1", "V2", "1", .. Enumerable.Repeat("", 13), "2.10", "0", "0", "0", "0", "0", "A"]);

    /// <summary>The records the bulk import reads from the file, as SQLService reads them.</summary>
    private static List<object> Read(Type layout, string path, string? storeNumberLimit = null)
    {
        using var reader = new StreamReader(path);
        return FileHelpersHelper.ReadRecords(FileHelpersHelper.CreateFileHelperAsyncEngine(layout), reader, storeNumberLimit).ToList();
    }

    /// <summary>
    /// The service with its POS layout already resolved. Its constructor is skipped because it
    /// creates the layouts folder beside the running program, here the dotnet host.
    /// </summary>
    private static RSImportFileHelperService ServiceWithLayout(Type layout)
    {
        var service = (RSImportFileHelperService)RuntimeHelpers.GetUninitializedObject(typeof(RSImportFileHelperService));
        foreach (var (field, value) in new (string, object)[] { ("logger", NullLogger<RSImportFileHelperService>.Instance), ("assemblyType", layout), ("assemblyTypeProbed", true) })
            typeof(RSImportFileHelperService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(service, value);
        return service;
    }

    [Fact]
    public void BisTrackCsvReadsOptionallyQuotedText()
    {
        using var files = new TempFiles();
        var header = "Sku,Alt Sku,Store,Dept,Class,Description,Desc2,Location,Current Price,On Hand,Prime Vendor,AVendor,PG,OM,RU,"
                     + "H0,H1,H2,H3,H4,H5,H6,H7,H8,H9,H10,H11,H12,COST,Comp1,Comp2,Comp3,Comp4,Comp5,CompA,CompMemo,sVelocity";
        var path = files.Write("yard12.csv", header,
            "100,A-100,12,HW,\"Nails, common\",\"Box, 1 lb\",,B4,4.99,30,V1,V2,PG1,1,EA,,1,1,1,1,1,1,1,1,1,1,1,1,2.10,0,0,0,0,0,,,A");

        var engine = FileHelpersHelper.CreateFileHelperEngine(typeof(GarteLor.BisTrack));
        var row = (GarteLor.BisTrack)Assert.Single(engine.ReadFile(path));

        Assert.Equal("Nails, common", row.Class);
        Assert.Equal("Box, 1 lb", row.Description);
        Assert.Equal(4.99m, row.CurrentPrice);
        Assert.Equal(0m, row.H0);
        Assert.Equal(2.10m, row.COST);
    }

    [Fact]
    public void SpruceWareNetPipeFileRoundTripsThroughItsEngine()
    {
        using var files = new TempFiles();
        var path = files.PathOf("SpruceWareNet-3-Data.txt");
        var engine = new FileHelpers.FileHelperEngine<SpruceWareNet>();
        engine.HeaderText = engine.GetFileHeader();

        engine.WriteFile(path, [new SpruceWareNet { SKU = "77", STORE = "3", DESCRIPTION = "Saw\tblade 24in", RETAILPRICE = 19.99m }]);
        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        Assert.Contains("|77|", lines[1]);

        var row = Assert.Single(engine.ReadFile(path));
        Assert.Equal(("77", "3", 19.99m), (row.SKU, row.STORE, row.RETAILPRICE));
        Assert.Equal("Sawblade 24in", row.DESCRIPTION); // tabs are stripped on read
    }

    [Fact]
    public async Task BisTrackHandlersTellTheTwoFeedsApart()
    {
        using var files = new TempFiles();
        var standard = files.Write("std.csv",
            "Sku,\"Alt Sku\",Store,Dept,Class,Description,Desc2,Location,Current Price,On Hand,Prime Vendor,OM,H0,H1,Cost",
            "1,2,12,A,B,C,D,E,1,2,V,1,0,0,1");
        var draveza = files.Write("d6828.csv",
            "Sku,Alt_Sku,Whs,Dept,Class,Description,Desc2,Current_Price,Cur_On_Hnd,OM,H0,H1,H2,Cost,VendorName",
            "1,2,12,A,B,C,D,1,2,1,0,0,0,1,V");
        var tooFew = files.Write("other.csv", "Sku,Store,Price", "1,2,3");

        var standardHandler = new BisTrackDraveza1040Handler(NullLogger<BisTrackDraveza1040Handler>.Instance, null!);
        var dravezaHandler = new BisTrackDraveza6828Handler(NullLogger<BisTrackDraveza6828Handler>.Instance, null!);

        Assert.True(await standardHandler.CanHandleAsync([standard]));
        Assert.False(await dravezaHandler.CanHandleAsync([standard]));
        Assert.True(await dravezaHandler.CanHandleAsync([draveza]));
        Assert.False(await standardHandler.CanHandleAsync([tooFew]));
        Assert.False(await standardHandler.CanHandleAsync([Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid())]));
    }
}
