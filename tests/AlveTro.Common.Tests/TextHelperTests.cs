using AlveTro.Common.Helper;
using AlveTro.Common.Models;

namespace AlveTro.Common.Tests;

public class TextHelperTests
{
    [Fact]
    public void ConnectionShare_round_trips_and_rejects_a_tampered_block()
    {
        var share = new SqlConnectionShare { HostMachine = "HOST1", LoginName = "mm", Password = "secret", Databases = ["AlveTro3"] };
        var block = ConnectionShareCodec.Encode(share);

        // The decoder must find the block inside pasted text that has a leading line, CRLF endings
        // and indented lines.
        var decoded = ConnectionShareCodec.Decode("pasted:\r\n" + block.Replace("\n", "\n  ") + "\r\n");
        Assert.True(decoded.Success);
        Assert.Equal("HOST1", decoded.Share.HostMachine);
        Assert.Equal(["AlveTro3"], decoded.Share.Databases);

        var lines = block.Split('\n');
        var body = lines[1].ToCharArray();
        // Flipping one character of the body must fail with the damage message rather than decode
        // to a different share.
        body[20] = body[20] == 'A' ? 'B' : 'A';
        lines[1] = new string(body);
        var tampered = ConnectionShareCodec.Decode(string.Join('\n', lines));
        Assert.False(tampered.Success);
        Assert.Equal(ConnectionShareCodec.DamagedMessage, tampered.Error);

        // A block with no end marker is refused.
        Assert.False(ConnectionShareCodec.Decode(block.Replace(ConnectionShareCodec.EndMarker, string.Empty)).Success);
    }

    [Theory]
    [InlineData("Between~1-1-2020~2-1-2020", "Between", "1-1-2020", "2-1-2020")]
    [InlineData("Equal To~7-26-2013", "Equal To", "7-26-2013", "")]
    [InlineData(null, "", "", "")]
    public void SavedSelection_date_parts_are_padded(string? raw, string option, string value1, string value2)
    {
        // Missing parts come back as empty strings, and null input gives three empties.
        Assert.Equal((option, value1, value2), SavedSelectionValueParser.ParseDateSelection(raw));
    }

    [Fact]
    public void DatabaseNameBuilder_builds_checks_and_parses_store_names()
    {
        var name = DatabaseNameBuilder.BuildStoreDatabaseName("DIB", "0042", "BIG MART #2", "Epicor");
        // BIG MART #2 becomes Big_Mart_2: title case, # dropped and spaces turned into
        // underscores.
        Assert.Equal("DIB_0042_Big_Mart_2_Epicor", name);
        Assert.True(DatabaseNameBuilder.TryParseStoreDatabaseName(name, out var vendor, out var store));
        Assert.Equal(("DIB", "0042"), (vendor, store));

        // A store name with nothing usable left gives an empty database name.
        Assert.Equal(string.Empty, DatabaseNameBuilder.BuildStoreDatabaseName("DIB", "42", "###", "Epicor"));
        // Names are compared ignoring case: "store" blocks Store and Store-1 is taken, so the
        // first free suffix is -2.
        Assert.Equal("Store-2", DatabaseNameBuilder.MakeUnique("Store", ["store", "Store-1"]));
        // A system database name and a name with a leading space are both described as invalid.
        Assert.NotNull(DatabaseNameBuilder.DescribeInvalidName("master"));
        Assert.NotNull(DatabaseNameBuilder.DescribeInvalidName(" Lead"));
        // A generic name with a date-time suffix is recognised, but a bare generic name does not
        // parse as a store name.
        Assert.True(DatabaseNameBuilder.IsGenericDatabaseName("AlveTro3_20240101_120000"));
        Assert.False(DatabaseNameBuilder.TryParseStoreDatabaseName("AlveTro3", out _, out _));
    }

    [Fact]
    public void StoreScopeTokens_are_rewritten_whole_and_ignoring_leading_zeros()
    {
        const string rule = "StoreNumber~007|StoreNumber~70|Dept~07|storenumber~7";

        // Tokens match by whole number, ignoring leading zeros and the case of the key: 007 and
        // storenumber~7 change, while 70 and Dept~07 do not.
        Assert.Equal("StoreNumber~12|StoreNumber~70|Dept~07|storenumber~12", StoreScopeTokenRewriter.Rewrite(rule, "7", "12"));
        // 0007 counts the two StoreNumber tokens that are store 7, and the Dept token is not
        // counted.
        Assert.Equal(2, StoreScopeTokenRewriter.CountTokensFor(rule, "0007"));
        // 07 and 7 are the same store, so nothing changes and the same string instance comes back.
        Assert.Same(rule, StoreScopeTokenRewriter.Rewrite(rule, "07", "7"));
        Assert.False(StoreScopeTokenRewriter.ContainsStore(rule, "8"));
    }
}
