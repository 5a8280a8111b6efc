using AlveTro.ComponentLicensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.ComponentLicensing.Tests;

public class ComponentLicensingTests
{
    [Fact]
    public async Task FailingValidatorIsReportedWithItsMessage()
    {
        // An empty configuration is enough, because the validators below decide each result.
        var checker = new LicenseChecker(new ConfigurationBuilder().Build(), NullLogger<LicenseChecker>.Instance);

        // A validator returns null for success or an error message for failure, and a thrown
        // exception's message is reported the same way.
        var refused = await checker.ValidateAndNotifyAsync("Maps", () => "key expired");
        var thrown = await checker.ValidateAndNotifyAsync("Maps", () => throw new InvalidOperationException("no key"));
        var passed = await checker.ValidateAndNotifyAsync("Maps", () => null);

        Assert.False(refused.IsValid);
        Assert.Equal("key expired", refused.ErrorMessage);
        Assert.False(thrown.IsValid);
        Assert.Equal("no key", thrown.ErrorMessage);
        Assert.True(passed.IsValid);
    }

    [Fact]
    public void CacheRoundTripAndUnreadableFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var cache = new ComponentLicenseCache(NullLogger<ComponentLicenseCache>.Instance, dir);
            var entry = new ComponentLicenseEntry(new() { ["Key"] = "abc" }, DateTimeOffset.UtcNow);

            cache.Set("Maps", entry);
            Assert.Equal("abc", cache.Get("Maps")!.Values["Key"]);
            // After Invalidate, Get returns null instead of the earlier entry.
            cache.Invalidate("Maps");
            Assert.Null(cache.Get("Maps"));

            // A cache file that cannot be decrypted is discarded and the cache starts empty.
            var file = Path.Combine(dir, "component_licenses.enc");
            // Three bytes cannot be a valid encrypted cache, and loading must discard the file
            // rather than throw.
            File.WriteAllBytes(file, [1, 2, 3]);
            var reloaded = new ComponentLicenseCache(NullLogger<ComponentLicenseCache>.Instance, dir);
            Assert.Null(reloaded.Get("Maps"));
            // The unreadable file is deleted, not just ignored.
            Assert.False(File.Exists(file));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
