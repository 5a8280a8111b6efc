/*
 * Maps the FalconPosRecord entity for Entity Framework Core onto the "Falcon" table, identifying
 * each row by stock number and store together and capping the length of every mapped column. EF
 * Core applies this class when the model is built, so changing it changes the expected schema.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class FalconPosRecordConfiguration : IEntityTypeConfiguration<FalconPosRecord>
{
    public void Configure(EntityTypeBuilder<FalconPosRecord> entity)
    {
        // Composite key: the same stock number may appear once per store, and two rows with the
        // same StockNumber and Store pair conflict.
        entity.HasKey(e => new { e.StockNumber, e.Store });

        entity.ToTable("Falcon");

        // StockNumber and Store are key columns, so their limits of 25 and 10 also bound the key
        // values.
        entity.Property(e => e.StockNumber).HasMaxLength(25);
        entity.Property(e => e.VendorStockNumber).HasMaxLength(25);
        entity.Property(e => e.PriceUM).HasMaxLength(50);
        entity.Property(e => e.Store).HasMaxLength(10);
        entity.Property(e => e.Department).HasMaxLength(50);
        entity.Property(e => e.Class).HasMaxLength(50);
        entity.Property(e => e.Description).HasMaxLength(100);
        entity.Property(e => e.Retail).HasMaxLength(50);
        entity.Property(e => e.Cost).HasMaxLength(50);
        entity.Property(e => e.OnHand).HasMaxLength(50);
        entity.Property(e => e.RU).HasMaxLength(50);
        // H0 through H12 form thirteen columns, each capped at 50 characters.
        entity.Property(e => e.H0).HasMaxLength(50);
        entity.Property(e => e.H1).HasMaxLength(50);
        entity.Property(e => e.H2).HasMaxLength(50);
        entity.Property(e => e.H3).HasMaxLength(50);
        entity.Property(e => e.H4).HasMaxLength(50);
        entity.Property(e => e.H5).HasMaxLength(50);
        entity.Property(e => e.H6).HasMaxLength(50);
        entity.Property(e => e.H7).HasMaxLength(50);
        entity.Property(e => e.H8).HasMaxLength(50);
        entity.Property(e => e.H9).HasMaxLength(50);
        entity.Property(e => e.H10).HasMaxLength(50);
        entity.Property(e => e.H11).HasMaxLength(50);
        entity.Property(e => e.H12).HasMaxLength(50);
    }
}
