/*
 * Maps the MarginAnalysis entity onto a keyless table using the Entity Framework Core fluent API,
 * with no behaviour beyond schema description. The mapping has four sets of decimal measures:
 * Sales, COGS, GrossProfit and InventoryOnHand. Each set has an unsuffixed column and fifteen
 * numbered variants. There are also fifteen numbered SkuCount columns and a few short text
 * columns. EF Core calls Configure once while building the model for a context that applies this
 * configuration, and the result is shared by every query against that model.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    /// <summary>
    /// Implementing IEntityTypeConfiguration keeps this mapping out of the DbContext. It takes
    /// effect only if the context applies it, either directly or through an assembly scan.
    /// </summary>
    public class MarginAnalysisConfiguration : IEntityTypeConfiguration<MarginAnalysis>
    {
        /// <summary>
        /// Each statement adds to the same builder, so their order does not matter. The numbered
        /// properties are listed in string order (1, 10–15, then 2–9), and reordering them changes
        /// nothing.
        /// </summary>
        public void Configure(EntityTypeBuilder<MarginAnalysis> entity)
        {
            // Without a key, EF Core can read these rows but cannot track them, so SaveChanges
            // cannot insert, update or delete them. Find is unavailable, and identical rows come
            // back as separate objects.
            entity.HasNoKey();

            // The table name is spelled differently from the entity name and must match the
            // database exactly. Renaming the class or property does not change it.
            entity.ToTable("Marginalysis");

            // A max length of 50 sizes the string column and its query parameters, for example
            // nvarchar(50) on SQL Server. EF Core does not trim or check longer values itself.
            entity.Property(e => e.Class).HasMaxLength(50);
            // With precision 18 and scale 2, a value keeps two decimal places and at most 16
            // digits before the point, so the largest is 9999999999999999.99. The explicit name
            // maps the property Cogs to the upper-case column COGS rather than the conventional
            // Cogs.
            entity.Property(e => e.Cogs)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS");
            // A C# identifier cannot contain a hyphen, so every numbered property needs
            // HasColumnName to reach its hyphenated column. For example, Cogs1 maps to "COGS-1".
            // EF Core quotes the identifier in SQL, so the hyphen is not read as subtraction.
            entity.Property(e => e.Cogs1)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-1");
            entity.Property(e => e.Cogs10)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-10");
            entity.Property(e => e.Cogs11)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-11");
            entity.Property(e => e.Cogs12)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-12");
            entity.Property(e => e.Cogs13)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-13");
            entity.Property(e => e.Cogs14)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-14");
            entity.Property(e => e.Cogs15)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-15");
            entity.Property(e => e.Cogs2)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-2");
            entity.Property(e => e.Cogs3)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-3");
            entity.Property(e => e.Cogs4)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-4");
            entity.Property(e => e.Cogs5)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-5");
            entity.Property(e => e.Cogs6)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-6");
            entity.Property(e => e.Cogs7)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-7");
            entity.Property(e => e.Cogs8)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-8");
            entity.Property(e => e.Cogs9)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("COGS-9");
            // Dept shares the 50-character limit with Class and ProductGroup.
            entity.Property(e => e.Dept).HasMaxLength(50);
            // With no HasColumnName, the column name falls back to the property name, GrossProfit.
            // Only the type is overridden.
            entity.Property(e => e.GrossProfit)
                .HasColumnType("decimal(18, 2)");
            // The numbered GrossProfit columns follow the same pattern as COGS: a property named
            // GrossProfitN maps to column "GrossProfit-N" for N from 1 to 15. Adding a sixteenth
            // column would need both a new property and a new mapping line here.
            entity.Property(e => e.GrossProfit1)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-1");
            entity.Property(e => e.GrossProfit10)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-10");
            entity.Property(e => e.GrossProfit11)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-11");
            entity.Property(e => e.GrossProfit12)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-12");
            entity.Property(e => e.GrossProfit13)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-13");
            entity.Property(e => e.GrossProfit14)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-14");
            entity.Property(e => e.GrossProfit15)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-15");
            entity.Property(e => e.GrossProfit2)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-2");
            entity.Property(e => e.GrossProfit3)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-3");
            entity.Property(e => e.GrossProfit4)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-4");
            entity.Property(e => e.GrossProfit5)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-5");
            entity.Property(e => e.GrossProfit6)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-6");
            entity.Property(e => e.GrossProfit7)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-7");
            entity.Property(e => e.GrossProfit8)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-8");
            entity.Property(e => e.GrossProfit9)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("GrossProfit-9");
            // InventoryOnHand is stored with the same decimal(18, 2) type as the money columns.
            // Any fraction beyond two places is therefore lost in storage, not just in display.
            entity.Property(e => e.InventoryOnHand)
                .HasColumnType("decimal(18, 2)");
            // The numbered InventoryOnHand columns repeat the same name mapping. Leaving out one
            // of these lines would make EF Core look for a column named, say, InventoryOnHand1
            // without the hyphen, and queries would fail if the table lacks it.
            entity.Property(e => e.InventoryOnHand1)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-1");
            entity.Property(e => e.InventoryOnHand10)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-10");
            entity.Property(e => e.InventoryOnHand11)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-11");
            entity.Property(e => e.InventoryOnHand12)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-12");
            entity.Property(e => e.InventoryOnHand13)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-13");
            entity.Property(e => e.InventoryOnHand14)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-14");
            entity.Property(e => e.InventoryOnHand15)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-15");
            entity.Property(e => e.InventoryOnHand2)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-2");
            entity.Property(e => e.InventoryOnHand3)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-3");
            entity.Property(e => e.InventoryOnHand4)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-4");
            entity.Property(e => e.InventoryOnHand5)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-5");
            entity.Property(e => e.InventoryOnHand6)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-6");
            entity.Property(e => e.InventoryOnHand7)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-7");
            entity.Property(e => e.InventoryOnHand8)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-8");
            entity.Property(e => e.InventoryOnHand9)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("InventoryOnHand-9");
            // ProductGroup is limited to 50 characters.
            entity.Property(e => e.ProductGroup).HasMaxLength(50);
            // Sales keeps its conventional column name and only gets the decimal type. Its
            // numbered variants below are mapped like COGS and GrossProfit.
            entity.Property(e => e.Sales)
                .HasColumnType("decimal(18, 2)");
            entity.Property(e => e.Sales1)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-1");
            entity.Property(e => e.Sales10)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-10");
            entity.Property(e => e.Sales11)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-11");
            entity.Property(e => e.Sales12)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-12");
            entity.Property(e => e.Sales13)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-13");
            entity.Property(e => e.Sales14)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-14");
            entity.Property(e => e.Sales15)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-15");
            entity.Property(e => e.Sales2)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-2");
            entity.Property(e => e.Sales3)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-3");
            entity.Property(e => e.Sales4)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-4");
            entity.Property(e => e.Sales5)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-5");
            entity.Property(e => e.Sales6)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-6");
            entity.Property(e => e.Sales7)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-7");
            entity.Property(e => e.Sales8)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-8");
            entity.Property(e => e.Sales9)
                .HasColumnType("decimal(18, 2)")
                .HasColumnName("Sales-9");
            // Only the names of the SkuCount columns are overridden. Their store type comes from
            // each property's CLR type by convention, not from a HasColumnType call as with the
            // decimal sets.
            entity.Property(e => e.SkuCount1).HasColumnName("SkuCount-1");
            entity.Property(e => e.SkuCount10).HasColumnName("SkuCount-10");
            entity.Property(e => e.SkuCount11).HasColumnName("SkuCount-11");
            entity.Property(e => e.SkuCount12).HasColumnName("SkuCount-12");
            entity.Property(e => e.SkuCount13).HasColumnName("SkuCount-13");
            entity.Property(e => e.SkuCount14).HasColumnName("SkuCount-14");
            entity.Property(e => e.SkuCount15).HasColumnName("SkuCount-15");
            entity.Property(e => e.SkuCount2).HasColumnName("SkuCount-2");
            entity.Property(e => e.SkuCount3).HasColumnName("SkuCount-3");
            entity.Property(e => e.SkuCount4).HasColumnName("SkuCount-4");
            entity.Property(e => e.SkuCount5).HasColumnName("SkuCount-5");
            entity.Property(e => e.SkuCount6).HasColumnName("SkuCount-6");
            entity.Property(e => e.SkuCount7).HasColumnName("SkuCount-7");
            entity.Property(e => e.SkuCount8).HasColumnName("SkuCount-8");
            entity.Property(e => e.SkuCount9).HasColumnName("SkuCount-9");
            // SourceTableName is the longest text column in this mapping, at 100 characters.
            entity.Property(e => e.SourceTableName).HasMaxLength(100);
            // StoreNumber is held as text of up to 10 characters, so it compares as a string. For
            // example, "0042" and "42" are different values, and sorting is by character rather
            // than by number.
            entity.Property(e => e.StoreNumber).HasMaxLength(10);
        }
    }
}
