using System.Text;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Epicor.Infile.Tests;

public class EpicorINRecordTests
{
    /// <summary>
    /// The offsets passed to Put below count from the end of this spec's record header.
    /// </summary>
    private static readonly EagleFileSpecification LinuxIn = ExtractorFunctions.getFileSpecs("IN", "Linux").CurrentVersion;

    /// <summary>A Linux IN record: 15-byte header, then the fields at their offsets; the rest blank.</summary>
    private static byte[] Record(string store, byte firstSkuByte = (byte)'1')
    {
        var record = Enumerable.Repeat((byte)' ', LinuxIn.RecordLength).ToArray();
        new byte[] { 0x00, 0x00, 0x03, 0xc6, 0x00, 0x00, 0x03, 0xc6, 0x00 }.CopyTo(record, 0);
        void Put(int offset, byte[] bytes) => bytes.CopyTo(record, LinuxIn.RecordHeaderLength + offset);

        Put(0, Encoding.Latin1.GetBytes("12345678901234"));
        // Overwrites the first SKU byte, so a test can mark the record deleted with 0x04.
        record[LinuxIn.RecordHeaderLength] = firstSkuByte;
        Put(14, Encoding.Latin1.GetBytes(store));
        Put(16, Encoding.Latin1.GetBytes("07"));
        Put(217, Encoding.Latin1.GetBytes("HAMMER, CLAW 16OZ"));
        // Packed decimal, 11 digits and a sign bit: 00012490000 / 10^6 = 12.49.
        Put(346, new byte[] { 0x00, 0x01, 0x24, 0x90, 0x00, 0x02 });
        // 37 units sold this month, stored the same way without decimals.
        Put(636, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x03, 0x72 });
        return record;
    }

    private static EpicorINRecord Parse(byte[] record, List<string>? excluded = null, List<MySqlStoreConversion>? conversions = null) =>
        new(record, LinuxIn, excluded ?? [], conversions ?? []);

    [Fact]
    public void A_valid_record_yields_its_fields_and_store_row()
    {
        var record = Parse(Record("A"), conversions: [new MySqlStoreConversion { POSStoreNumber = "A", ConvertedStoreNumber = "101" }]);

        Assert.True(record.IsValid, record.InvalidReason);
        Assert.Equal("12345678901234", record.Sku);
        Assert.Equal("A", record.StoreNumber);
        Assert.Equal("07", record.Department);
        // The comma in the stored description comes back as a space.
        Assert.Equal("HAMMER  CLAW 16OZ", record.Description);
        Assert.Equal(12.49m, record.CurrentPrice);
        Assert.Equal(37, record.History0);
        // The on-hand field is left blank in the record and reads as zero.
        Assert.Equal(0m, record.OnHand);

        var row = record.StoreRecord;
        // StoreRecord carries the converted store number, 101. StoreNumber keeps the raw "A".
        Assert.Equal("101", row.StoreNumber);
        Assert.Equal(12.49m, row.CurrentPrice);
    }

    [Fact]
    public void Excluded_unmapped_deleted_and_blank_sku_records_are_rejected()
    {
        var excluded = Parse(Record("B"), excluded: ["B"]);
        Assert.False(excluded.IsValid);
        Assert.Contains("IsExcluded", excluded.InvalidReason);

        // Store C is not in the conversion list given, so it has no mapping.
        var unmapped = Parse(Record("C"), conversions: [new MySqlStoreConversion { POSStoreNumber = "A", ConvertedStoreNumber = "101" }]);
        Assert.False(unmapped.IsValid);
        Assert.Contains("no vendor store number mapping", unmapped.InvalidReason);

        // A deleted record carries 0x04 as its first data byte.
        Assert.False(Parse(Record("A", firstSkuByte: 0x04)).IsValid);

        var blankSku = Record("A");
        // Blanks all 14 SKU bytes after the header.
        Array.Fill(blankSku, (byte)' ', LinuxIn.RecordHeaderLength, 14);
        Assert.False(Parse(blankSku).IsValid);
    }
}
