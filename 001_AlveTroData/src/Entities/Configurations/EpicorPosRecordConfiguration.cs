/*
 * Maps the point-of-sale record onto the "Epicor" table for Entity Framework Core, keyed by SKU
 * and store number. Most length-limited properties get 50, and the two descriptions get 150.
 * Prices, costs, quantities, history, zone and rate values are stored as decimal(18,4). A few
 * properties are mapped to column names that differ from their property names, mostly only in
 * letter case.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class EpicorPosRecordConfiguration : IEntityTypeConfiguration<EpicorPosRecord>
{
    public void Configure(EntityTypeBuilder<EpicorPosRecord> entity)
    {
        // Composite key: one row per SKU per store, so the same SKU in two stores is two rows,
        // while a repeated SKU and store pair conflicts with the key.
        entity.HasKey(e => new { e.SKU, e.StoreNumber });
        // The table name is set explicitly because it does not match the entity class name.
        entity.ToTable("Epicor");

        // HasMaxLength sets the column size when EF Core builds the schema, for example
        // nvarchar(50) for a string on SQL Server. It does not shorten values in memory, so a
        // longer value reaches the database as is.
        entity.Property(e => e.SKU).HasMaxLength(50);
        entity.Property(e => e.StoreNumber).HasMaxLength(50);
        entity.Property(e => e.Dept).HasMaxLength(50);
        entity.Property(e => e.Class).HasMaxLength(50);
        // Both description columns get 150, three times the 50 used by the other length-limited
        // properties.
        entity.Property(e => e.Description).HasMaxLength(150);
        entity.Property(e => e.UPC).HasMaxLength(50);
        entity.Property(e => e.Location).HasMaxLength(50);

        // decimal(18,4) holds up to 14 digits before the point and 4 after it, so the largest
        // value is 99999999999999.9999.
        entity.Property(e => e.CurrentPrice).HasColumnType("decimal(18,4)");
        entity.Property(e => e.FuturePrice).HasColumnType("decimal(18,4)");
        entity.Property(e => e.OnHand).HasColumnType("decimal(18,4)");
        entity.Property(e => e.ProductGroup).HasMaxLength(50);
        entity.Property(e => e.OrderMultiple).HasMaxLength(50);
        entity.Property(e => e.RetailUnits).HasMaxLength(50);

        // Thirteen history columns, History0 through History12, all share the same decimal type.
        entity.Property(e => e.History0).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History1).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History2).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History3).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History4).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History5).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History6).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History7).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History8).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History9).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History10).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History11).HasColumnType("decimal(18,4)");
        entity.Property(e => e.History12).HasColumnType("decimal(18,4)");

        // The Velocity property reads and writes the column sVelocity. Renaming the column means
        // changing this string, not the property.
        entity.Property(e => e.Velocity).HasColumnName("sVelocity").HasMaxLength(50);
        entity.Property(e => e.Locked).HasMaxLength(50);
        entity.Property(e => e.StartPrice).HasColumnType("decimal(18,4)");
        // The column name COST is given in upper case, while the property is named Cost.
        entity.Property(e => e.Cost).HasColumnName("COST").HasColumnType("decimal(18,4)");
        entity.Property(e => e.Comp1).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Comp2).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Comp3).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Comp4).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Comp5).HasColumnType("decimal(18,4)");
        entity.Property(e => e.YTDPromoU).HasColumnType("decimal(18,4)");
        entity.Property(e => e.YTDPromoD).HasColumnType("decimal(18,4)");
        entity.Property(e => e.LYPromoU).HasColumnType("decimal(18,4)");
        entity.Property(e => e.LYUnits).HasColumnType("decimal(18,4)");
        entity.Property(e => e.PrimeVendor).HasMaxLength(50);
        entity.Property(e => e.AVendor).HasMaxLength(50);
        entity.Property(e => e.CompA).HasMaxLength(50);
        entity.Property(e => e.Description2).HasMaxLength(150);
        entity.Property(e => e.InUpdate).HasMaxLength(50);
        entity.Property(e => e.CompMemo).HasMaxLength(50);
        entity.Property(e => e.Plugged).HasMaxLength(50);
        entity.Property(e => e.PL).HasMaxLength(50);
        entity.Property(e => e.PLV).HasMaxLength(50);
        entity.Property(e => e.PSRule).HasMaxLength(50);
        entity.Property(e => e.PSRuleHistory).HasMaxLength(50);
        entity.Property(e => e.AltSku).HasMaxLength(50);
        // This block configures P2 through P10 only, each mapped to a lower-case column name (p2
        // to p10) with the shared decimal type.
        entity.Property(e => e.P2).HasColumnType("decimal(18,4)").HasColumnName("p2");
        entity.Property(e => e.P3).HasColumnType("decimal(18,4)").HasColumnName("p3");
        entity.Property(e => e.P4).HasColumnType("decimal(18,4)").HasColumnName("p4");
        entity.Property(e => e.P5).HasColumnType("decimal(18,4)").HasColumnName("p5");
        entity.Property(e => e.P6).HasColumnType("decimal(18,4)").HasColumnName("p6");
        entity.Property(e => e.P7).HasColumnType("decimal(18,4)").HasColumnName("p7");
        entity.Property(e => e.P8).HasColumnType("decimal(18,4)").HasColumnName("p8");
        entity.Property(e => e.P9).HasColumnType("decimal(18,4)").HasColumnName("p9");
        entity.Property(e => e.P10).HasColumnType("decimal(18,4)").HasColumnName("p10");
        // PlugAmount, like LastUpdate and Created below, is given a length limit rather than a
        // decimal or date column type.
        entity.Property(e => e.PlugAmount).HasMaxLength(50);
        entity.Property(e => e.TaxOver1).HasColumnType("decimal(18,4)");
        entity.Property(e => e.LastUpdate).HasMaxLength(50);
        entity.Property(e => e.Created).HasMaxLength(50);
        entity.Property(e => e.OrderMultipleSKU).HasMaxLength(50);
        entity.Property(e => e.TaxRate).HasColumnType("decimal(18,4)");
        entity.Property(e => e.ReplacementCost).HasColumnType("decimal(18,4)");
        entity.Property(e => e.ManufacturerCost).HasColumnType("decimal(18,4)");
        entity.Property(e => e.AverageCost).HasColumnType("decimal(18,4)");
        // Fourteen user columns (User1 to User5, UserM, UserS, UserO, UserP and UserE1 to UserE5)
        // are each limited to 50.
        entity.Property(e => e.User1).HasMaxLength(50);
        entity.Property(e => e.User2).HasMaxLength(50);
        entity.Property(e => e.User3).HasMaxLength(50);
        entity.Property(e => e.User4).HasMaxLength(50);
        entity.Property(e => e.User5).HasMaxLength(50);
        entity.Property(e => e.UserM).HasMaxLength(50);
        entity.Property(e => e.UserS).HasMaxLength(50);
        entity.Property(e => e.UserO).HasMaxLength(50);
        entity.Property(e => e.UserP).HasMaxLength(50);
        entity.Property(e => e.UserE1).HasMaxLength(50);
        entity.Property(e => e.UserE2).HasMaxLength(50);
        entity.Property(e => e.UserE3).HasMaxLength(50);
        entity.Property(e => e.UserE4).HasMaxLength(50);
        entity.Property(e => e.UserE5).HasMaxLength(50);
        // The six zone columns, retail plus levels 1 to 5, share decimal(18,4).
        entity.Property(e => e.RetailZone).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Level1Zone).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Level2Zone).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Level3Zone).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Level4Zone).HasColumnType("decimal(18,4)");
        entity.Property(e => e.Level5Zone).HasColumnType("decimal(18,4)");
    }
}
