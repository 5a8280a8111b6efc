/*
 * Maps the PaladinPosRecord entity onto the existing Paladin table for EF Core when the model is
 * built. It sets the composite key, caps string column lengths and pins decimal precision so that
 * queries and migrations match the table. Two properties map to columns whose names differ from
 * the property names.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class PaladinPosRecordConfiguration : IEntityTypeConfiguration<PaladinPosRecord>
{
    public void Configure(EntityTypeBuilder<PaladinPosRecord> entity)
    {
        // The key is Sku plus Store, so there is one row per SKU per store. Saving the same pair
        // twice fails, and EF tracks only one instance for each pair.
        entity.HasKey(e => new { e.Sku, e.Store });

        entity.ToTable("Paladin");

        // These lengths set the column sizes that EF uses for parameters and migrations, so they
        // must match the table.
        entity.Property(e => e.Sku).HasMaxLength(25);
        entity.Property(e => e.AltSku).HasMaxLength(250);
        entity.Property(e => e.Store).HasMaxLength(10);
        entity.Property(e => e.Dept).HasMaxLength(50);
        entity.Property(e => e.Class).HasMaxLength(50);
        entity.Property(e => e.Description).HasMaxLength(100);
        entity.Property(e => e.Desc2).HasMaxLength(100);
        entity.Property(e => e.Location).HasMaxLength(50);

        // decimal(19,4) keeps four places after the point and up to 15 digits before it, so
        // 123456789012345.6789 fits.
        entity.Property(e => e.CurrentPrice).HasColumnType("decimal(19,4)");
        entity.Property(e => e.OnHand).HasColumnType("decimal(19,4)");

        entity.Property(e => e.PrimeVendor).HasMaxLength(50);
        entity.Property(e => e.AVendor).HasMaxLength(50);
        entity.Property(e => e.PG).HasMaxLength(50);
        entity.Property(e => e.OM).HasMaxLength(50);
        entity.Property(e => e.RU).HasMaxLength(30);

        // The H0 to H12 columns use decimal(18,4), one digit less than the other numeric columns.
        // That leaves 14 digits before the point, so 99999999999999.9999 is the largest value.
        entity.Property(e => e.H0).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H1).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H2).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H3).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H4).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H5).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H6).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H7).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H8).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H9).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H10).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H11).HasColumnType("decimal(18,4)");
        entity.Property(e => e.H12).HasColumnType("decimal(18,4)");

        // Cost reads and writes the upper-case COST column, and renaming the property does not
        // rename the column.
        entity.Property(e => e.Cost).HasColumnType("decimal(19,4)").HasColumnName("COST");
        entity.Property(e => e.Comp1).HasColumnType("decimal(19,4)");
        entity.Property(e => e.Comp2).HasColumnType("decimal(19,4)");
        entity.Property(e => e.Comp3).HasColumnType("decimal(19,4)");
        entity.Property(e => e.Comp4).HasColumnType("decimal(19,4)");
        entity.Property(e => e.Comp5).HasColumnType("decimal(19,4)");
        entity.Property(e => e.CompA).HasColumnType("decimal(19,4)");
        entity.Property(e => e.CompMemo).HasMaxLength(255);
        // Velocity is stored in the SVelocity column and is limited to 5 characters.
        entity.Property(e => e.Velocity).HasMaxLength(5).HasColumnName("SVelocity");
        entity.Property(e => e.Last52).HasColumnType("decimal(19,4)");
    }
}
