using AlveTro.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace AlveTro.Data.Tests;

public class RoundingSnapshotTests
{
    [Fact]
    public void RoundingSnapshotModelBuilds()
    {
        // The snapshot is found by its full type name, so renaming the class or its namespace
        // fails here with a type load error.
        var snapshotType = typeof(AlveTroDbContext).Assembly.GetType("AlveTro.Data.Migrations.RoundingDbContextModelSnapshot", throwOnError: true)!;
        // nonPublic allows a snapshot class without a public constructor.
        var snapshot = (ModelSnapshot)Activator.CreateInstance(snapshotType, nonPublic: true)!;

        var rule = snapshot.Model.FindEntityType("AlveTro.Data.Rounding.Models.RoundingIgnoreWholeDollarRule");
        Assert.NotNull(rule?.FindNavigation("RoundingScheme"));
    }
}
