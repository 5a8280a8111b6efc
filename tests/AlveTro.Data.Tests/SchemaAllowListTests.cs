using AlveTro.Data;
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;

namespace AlveTro.Data.Tests;

public class SchemaAllowListTests
{
    /// <summary>
    /// The allow list is the design-time one minus PriceTable, and both overloads return it.
    /// </summary>
    private sealed class WithoutPriceTable : ISchemaConfig
    {
        public HashSet<string> GetIncludedEntities()
        {
            var set = new DesignTimeSchemaConfig().GetIncludedEntities();
            set.Remove("PriceTable");
            return set;
        }

        public HashSet<string> GetIncludedEntities(string vendorType, string posType) => GetIncludedEntities();
    }

    [Fact]
    public void EntityLeftOffTheListIsNotInTheModel()
    {
        // The server is never contacted, since building the model needs no open connection.
        var options = new DbContextOptionsBuilder<AlveTroDbContext>()
            .UseSqlServer("Server=unreachable.invalid;Database=none;")
            .Options;
        using var context = new AlveTroDbContext(options, new WithoutPriceTable());

        Assert.Null(context.Model.FindEntityType(typeof(PriceTable)));
        // MainTable and RoundingScheme remain, so leaving one entity off the list does not drop
        // the others.
        Assert.NotNull(context.Model.FindEntityType(typeof(MainTable)));
        Assert.NotNull(context.Model.FindEntityType(typeof(RoundingScheme)));
    }
}
