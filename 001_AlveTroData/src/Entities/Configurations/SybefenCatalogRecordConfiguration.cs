/*
 * Maps SybefenCatalogRecord to the SybefenCatalogRecords table for Entity Framework Core, with one
 * row per SKU, capped string lengths, some shorter column names and datetime dates.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SybefenCatalogRecordConfiguration : IEntityTypeConfiguration<SybefenCatalogRecord>
{
    public void Configure(EntityTypeBuilder<SybefenCatalogRecord> entity)
    {
        // The key is Sku alone, whereas Sybefen_Current pairs SKU with RSC, so one SKU can have
        // only one catalog record.
        entity.HasKey(e => e.Sku);
        entity.ToTable("SybefenCatalogRecords");
        // Sku, PricingStrategy, Department and RowVersion are stored under other column names, so
        // raw SQL must use SKU, PS, Dept and ROWVERSION.
        entity.Property(e => e.Sku).HasMaxLength(25).HasColumnName("SKU");
        entity.Property(e => e.Description).HasMaxLength(85);
        entity.Property(e => e.MC).HasMaxLength(10);
        entity.Property(e => e.PG).HasMaxLength(5);
        entity.Property(e => e.PricingStrategy).HasMaxLength(5).HasColumnName("PS");
        entity.Property(e => e.VendorNumber).HasMaxLength(10);
        entity.Property(e => e.VendorName).HasMaxLength(50);
        entity.Property(e => e.RDOM).HasMaxLength(10);
        entity.Property(e => e.DOM).HasMaxLength(10);
        entity.Property(e => e.VC).HasMaxLength(2);
        entity.Property(e => e.Conv).HasMaxLength(8);
        entity.Property(e => e.Nbr).HasMaxLength(8);
        entity.Property(e => e.Sup).HasMaxLength(8);
        entity.Property(e => e.Ult).HasMaxLength(8);
        entity.Property(e => e.ParentRSC).HasMaxLength(5);
        // Department maps to the "Dept" column, matching Sybefen_Current.
        entity.Property(e => e.Department).HasMaxLength(10).HasColumnName("Dept");
        // datetime keeps the time of day, whereas Sybefen_Current stores its CreateDate and
        // LastUpdate as date.
        entity.Property(e => e.CreateDate).HasColumnType("datetime");
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.ChangeDate).HasColumnType("datetime");
        entity.Property(e => e.DeleteDate).HasColumnType("datetime");
        // Gives a fixed eight-byte column, the size of a SQL Server rowversion value.
        entity.Property(e => e.RowVersion).IsFixedLength().HasMaxLength(8).HasColumnName("ROWVERSION");
    }
}
