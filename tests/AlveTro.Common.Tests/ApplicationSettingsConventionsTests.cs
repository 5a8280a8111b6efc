using AlveTro.Common.Services;

namespace AlveTro.Common.Tests;

public class ApplicationSettingsConventionsTests
{
    [Fact]
    public void A_value_that_needs_encryption_is_stored_with_the_encrypted_tag_on_its_data_type()
    {
        // The encrypted tag is a prefix on the data type, so "string" becomes "encrypted:string",
        // and IsEncrypted must recognise exactly that form.
        Assert.Equal("encrypted:string", ApplicationSettingsConventions.ValueTypeFor("string", needsEncryption: true));
        Assert.True(ApplicationSettingsConventions.IsEncrypted(ApplicationSettingsConventions.ValueTypeFor("string", needsEncryption: true)));
        Assert.Equal("string", ApplicationSettingsConventions.ValueTypeFor("string", needsEncryption: false));
    }

    [Fact]
    public void A_utc_datetime_reads_back_as_the_same_utc_instant()
    {
        var saved = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var (text, _) = ApplicationSettingsConventions.Serialize(saved);

        var read = ApplicationSettingsConventions.Convert(text, DateTime.MinValue);

        // DateTime equality compares ticks only, so this Kind check is what catches a value read
        // back as Local or Unspecified.
        Assert.Equal(DateTimeKind.Utc, read.Kind);
        Assert.Equal(saved, read);
    }
}
