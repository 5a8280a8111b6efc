using AlveTro.Common.Services.ObriTo;

namespace AlveTro.Common.Tests;

public class CyrevoLeversTests
{
    [Fact]
    public void BlindItemsAreOfferedLeversWhenTheProfileLacksTheStoreBase()
    {
        var levers = CyrevoLevers.Allowed(CyrevoAwarenessGroup.Blind, lowPrice: true, CyrevoCandidate.TvLevel15, StoreAssessmentProfile.Sybefen);

        // Only the last allowed lever is asserted; the entries before it are not checked here.
        Assert.Equal(CyrevoLever.TvLevel2Plus10, levers[^1]);
    }
}
