using AlveTro.Common.Services.ObriTo;

namespace AlveTro.Common.Tests;

public class CyrevoRoundingSchemeTests
{
    [Fact]
    public void ABandAtTheUpperLimitPricesTheBaseEvenBelowTheCurrentPrice()
    {
        var scheme = new CyrevoRoundingScheme("Cap", new[] { new CyrevoRoundingBand(0, 10000, 650) }, UpperLimit: 600);

        // A base of 600 at the upper limit prices at 600, even though the current price is 700 and
        // decreases are off.
        Assert.Equal(600m, scheme.Apply(600, 700, noDecreases: true));
    }

    [Fact]
    public void APriceNoBandCoversStaysUnpricedWithNoDecreases()
    {
        var scheme = new CyrevoRoundingScheme("Low", new[] { new CyrevoRoundingBand(0, 10, 9.99m) });

        // 20 lies outside the 0 to 10 band, so the result is 0 (unpriced) rather than the current
        // 15.
        Assert.Equal(0m, scheme.Apply(20, 15, noDecreases: true));
    }
}
