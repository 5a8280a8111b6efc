using AlveTro.CloudSync.Models;
using AlveTro.Common.Enums;
using AlveTro.Common.Services.Sync;

namespace AlveTro.CloudSync.Tests;

public class AdditionalCatalogSyncTests
{
    [Fact]
    public void Create_BuildsARequestForEveryFamilyThePlanEmits()
    {
        var plan = VendorCatalogSyncPlan.For(VendorTypeEnum.Orgill, new[]
        {
            new VendorCatalogEntitlement(VendorTypeEnum.VelleRex, 1, 5, null),
            new VendorCatalogEntitlement(VendorTypeEnum.TorlaTec, 2, null, "R12"),
        });

        // Each entitlement yields one additional catalog, and each catalog's request must carry
        // one table to sync per catalog table.
        Assert.Equal(2, plan.AdditionalCatalogs.Count);
        foreach (var catalog in plan.AdditionalCatalogs)
        {
            var request = AdditionalCatalogSyncRequestFactory.Create(catalog);
            Assert.Equal(catalog.Tables.Count, request.TablesToSync.Count);
        }
    }
}
