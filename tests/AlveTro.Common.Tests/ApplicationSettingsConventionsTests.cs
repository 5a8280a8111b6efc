using AlveTro.Common.Services;

namespace AlveTro.Common.Tests;

public class ApplicationSettingsConventionsTests
{
    [Fact]
    public void A_value_that_needs_encryption_is_stored_with_the_encrypted_tag_on_its_data_type()
    {
        Assert.Equal("encrypted:string", ApplicationSettingsConventions.ValueTypeFor("string", needsEncryption: true));
        Assert.True(ApplicationSettingsConventions.IsEncrypted(ApplicationSettingsConventions.ValueTypeFor("string", needsEncryption: true)));
        Assert.Equal("string", ApplicationSettingsConventions.ValueTypeFor("string", needsEncryption: false));
    }
}
