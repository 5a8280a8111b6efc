/*
 * Maps the SKU-to-product-classification record onto its table for Entity Framework Core, with a
 * two-part key, column lengths, datetime2 date columns and a fixed-length row version of 8.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class DRAVEZASkuProductClassificationRecordConfiguration : IEntityTypeConfiguration<DRAVEZASkuProductClassificationRecord>
{
    public void Configure(EntityTypeBuilder<DRAVEZASkuProductClassificationRecord> entity)
    {
        // Composite key: the same SKU may appear under several classification IDs, but each SKU
        // and classification ID pair is stored once.
        entity.HasKey(e => new { e.Sku, e.ProductClassificationID });

        entity.ToTable("DRAVEZASkuProductClassificationRecords");

        entity.Property(e => e.Sku).HasMaxLength(6);
        entity.Property(e => e.ProductClassificationID).HasMaxLength(5);
        entity.Property(e => e.LoadDate).HasColumnType("datetime2");
        entity.Property(e => e.CreateDate).HasColumnType("datetime2");
        entity.Property(e => e.DeleteDate).HasColumnType("datetime2");

        entity.Property(e => e.RowVersion)
            .HasColumnName("ROWVERSION")
            .HasMaxLength(8)
            .IsFixedLength();
    }
}
