/*
 * Maps the Store entity onto a relational table through EF Core's fluent API. Configure receives
 * the entity's builder and sets the table name, column names, string lengths and SQL column types.
 * Properties it does not mention keep EF Core's conventions. The settings take effect only once
 * this configuration is applied while the model is built. Each call only records metadata on the
 * builder it is given and keeps no state of its own.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class StoreConfiguration : IEntityTypeConfiguration<Store>
{
    /// <summary>
    /// Each statement configures one property, so the order of the calls does not change the
    /// result.
    /// </summary>
    public void Configure(EntityTypeBuilder<Store> entity)
    {
        // The table is named explicitly, so renaming the entity class does not change the table it
        // maps to.
        entity.ToTable("Store");

        // Only the column name changes here; Id stays the primary key by EF Core's naming
        // convention and is stored in a column called ID.
        entity.Property(e => e.Id).HasColumnName("ID");
        // EF Core does not check max lengths before saving, so a longer value is rejected only by
        // the database, and only when the column really has that length.
        entity.Property(e => e.AltSku).HasMaxLength(50);
        entity.Property(e => e.Avendor)
            .HasMaxLength(50)
            .HasColumnName("AVendor");
        // decimal(18, 2) keeps two places after the point and at most 16 digits before it, so a
        // value of 12.345 does not keep its third decimal.
        entity.Property(e => e.AverageCost).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Class).HasMaxLength(50);
        // money is the SQL Server type with four decimal places, so 1.2345 keeps all four places
        // here but would lose two in a decimal(18, 2) column such as AverageCost.
        entity.Property(e => e.Comp1).HasColumnType("money");
        entity.Property(e => e.Comp2).HasColumnType("money");
        entity.Property(e => e.Comp3).HasColumnType("money");
        entity.Property(e => e.Comp4).HasColumnType("money");
        entity.Property(e => e.Comp5).HasColumnType("money");
        entity.Property(e => e.CompA).HasMaxLength(50);
        entity.Property(e => e.CompMemo).HasMaxLength(50);
        // Only the column name is set here, as on LypromoU, Lyunits, PsruleHistory and YtdpromoU,
        // so these SQL types follow the properties' CLR types by convention.
        entity.Property(e => e.Cost).HasColumnName("COST");
        // SQL Server datetime starts in the year 1753 and rounds to steps of about 3 ms, so
        // DateTime.MinValue cannot be saved and finer ticks are lost.
        entity.Property(e => e.Created).HasColumnType("datetime");
        entity.Property(e => e.CurrentPrice).HasColumnType("money");
        entity.Property(e => e.Dept).HasMaxLength(50);
        entity.Property(e => e.Description).HasMaxLength(100);
        entity.Property(e => e.Description2).HasMaxLength(100);
        entity.Property(e => e.FuturePrice).HasColumnType("money");
        entity.Property(e => e.History0).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History1).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History10).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History11).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History12).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History2).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History3).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History4).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History5).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History6).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History7).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History8).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History9).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.Level1Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level2Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level3Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level4Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level5Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Location).HasMaxLength(50);
        entity.Property(e => e.LypromoU).HasColumnName("LYPromoU");
        entity.Property(e => e.Lyunits).HasColumnName("LYUnits");
        entity.Property(e => e.ManufacturerCost).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.OnHand).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.OrderMultiple).HasMaxLength(50);
        entity.Property(e => e.OrderMultipleSku)
            .HasMaxLength(50)
            .HasColumnName("OrderMultipleSKU");
        // Migrations create these columns under the lowercase names given here, not under the
        // property names.
        entity.Property(e => e.P10)
            .HasColumnType("money")
            .HasColumnName("p10");
        entity.Property(e => e.P2)
            .HasColumnType("money")
            .HasColumnName("p2");
        entity.Property(e => e.P3)
            .HasColumnType("money")
            .HasColumnName("p3");
        entity.Property(e => e.P4)
            .HasColumnType("money")
            .HasColumnName("p4");
        entity.Property(e => e.P5)
            .HasColumnType("money")
            .HasColumnName("p5");
        entity.Property(e => e.P6)
            .HasColumnType("money")
            .HasColumnName("p6");
        entity.Property(e => e.P7)
            .HasColumnType("money")
            .HasColumnName("p7");
        entity.Property(e => e.P8)
            .HasColumnType("money")
            .HasColumnName("p8");
        entity.Property(e => e.P9)
            .HasColumnType("money")
            .HasColumnName("p9");
        entity.Property(e => e.Pl)
            .HasMaxLength(50)
            .HasColumnName("PL");
        entity.Property(e => e.PlugAmount).HasMaxLength(50);
        entity.Property(e => e.Plv)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("PLV");
        entity.Property(e => e.PrimeVendor).HasMaxLength(50);
        entity.Property(e => e.ProductGroup).HasMaxLength(50);
        entity.Property(e => e.Psrule)
            .HasMaxLength(50)
            .HasColumnName("PSRule");
        entity.Property(e => e.PsruleHistory).HasColumnName("PSRuleHistory");
        entity.Property(e => e.ReplacementCost).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.RetailZone).HasColumnType("decimal(18, 2)");
        // Text limits vary by column (5, 10, 25, 50 or 100 characters), so check this list before
        // widening the values a property holds.
        entity.Property(e => e.SVelocity)
            .HasMaxLength(5)
            .HasColumnName("sVelocity");
        // Sku and Upc share a 25-character limit and both map to uppercase column names.
        entity.Property(e => e.Sku)
            .HasMaxLength(25)
            .HasColumnName("SKU");
        entity.Property(e => e.StartPrice).HasColumnType("money");
        entity.Property(e => e.StoreNumber).HasMaxLength(10);
        entity.Property(e => e.TaxOver1).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.TaxRate).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Upc)
            .HasMaxLength(25)
            .HasColumnName("UPC");
        entity.Property(e => e.User1).HasMaxLength(50);
        entity.Property(e => e.User2).HasMaxLength(50);
        entity.Property(e => e.User3).HasMaxLength(50);
        entity.Property(e => e.User4).HasMaxLength(50);
        entity.Property(e => e.User5).HasMaxLength(50);
        entity.Property(e => e.UserE1).HasMaxLength(50);
        entity.Property(e => e.UserE2).HasMaxLength(50);
        entity.Property(e => e.UserE3).HasMaxLength(50);
        entity.Property(e => e.UserE4).HasMaxLength(50);
        entity.Property(e => e.UserE5).HasMaxLength(50);
        entity.Property(e => e.UserM).HasMaxLength(50);
        entity.Property(e => e.UserO).HasMaxLength(50);
        entity.Property(e => e.UserP).HasMaxLength(50);
        entity.Property(e => e.UserS).HasMaxLength(50);
        entity.Property(e => e.YtdpromoD)
            .HasColumnType("money")
            .HasColumnName("YTDPromoD");
        entity.Property(e => e.YtdpromoU).HasColumnName("YTDPromoU");
    }
}
