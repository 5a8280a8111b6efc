/*
 * Maps the TransactPosRecord entity onto the Transact table for EF Core, setting its composite
 * key, string lengths, decimal precision and the column names that differ from property names.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class TransactPosRecordConfiguration : IEntityTypeConfiguration<AlveTro.Data.Entities.Models.TransactPosRecord>
{
    public void Configure(EntityTypeBuilder<AlveTro.Data.Entities.Models.TransactPosRecord> entity)
    {
        // Composite key: one row per SKU per store, so the same SKU may appear once in each store,
        // and a second tracked record with the same pair is rejected.
        entity.HasKey(e => new { e.SKU, e.StoreNumber });

        entity.ToTable("Transact");

        entity.Property(e => e.SKU).HasMaxLength(25);
        entity.Property(e => e.StoreNumber).HasMaxLength(10);
        entity.Property(e => e.Dept).HasMaxLength(50);
        entity.Property(e => e.Class).HasMaxLength(50);
        entity.Property(e => e.Description).HasMaxLength(100);
        entity.Property(e => e.Description2).HasMaxLength(100);
        entity.Property(e => e.Location).HasMaxLength(8);
        // decimal(19,4) holds up to 15 digits before the point and 4 after, so 12.34567 is stored
        // as 12.3457; the same type is used for every money and quantity column below.
        entity.Property(e => e.CurrentPrice).HasColumnType("decimal(19,4)");
        entity.Property(e => e.OnHand).HasColumnType("decimal(19,4)");
        entity.Property(e => e.PrimeVendor).HasMaxLength(10);
        entity.Property(e => e.AVendor).HasMaxLength(10);
        entity.Property(e => e.ProductGroup).HasMaxLength(30);
        // History0 through History12 are thirteen separate columns sharing one numeric type, so
        // adding or removing one means changing both the model and this mapping.
        entity.Property(e => e.History0).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History1).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History2).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History3).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History4).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History5).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History6).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History7).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History8).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History9).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History10).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History11).HasColumnType("decimal(19,4)");
        entity.Property(e => e.History12).HasColumnType("decimal(19,4)");
        entity.Property(e => e.Cost).HasColumnType("decimal(19,4)").HasColumnName("COST");
        // The property Velocity reads and writes the column sVelocity, so queries written in SQL
        // must use the column name.
        entity.Property(e => e.Velocity).HasMaxLength(5).HasColumnName("sVelocity");
        entity.Property(e => e.AltSku).HasMaxLength(25).HasColumnName("AltSKU");
    }
}
