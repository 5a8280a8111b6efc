/*
 * Maps PriceTable with a three-part key, so each store and SKU can hold one row per change date,
 * and stores CurrentPrice as SQL Server money.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class PriceTableConfiguration : IEntityTypeConfiguration<PriceTable>
{
    public void Configure(EntityTypeBuilder<PriceTable> entity)
    {
        // Composite PK: StoreNumber + Sku + ChangeDate
        entity.HasKey(e => new { e.StoreNumber, e.Sku, e.ChangeDate });

        entity.ToTable("PriceTable");

        entity.Property(e => e.StoreNumber).HasMaxLength(5);
        // This property maps to the upper-case SKU column and is capped at 6 characters.
        entity.Property(e => e.Sku).HasColumnName("SKU").HasMaxLength(6);
        entity.Property(e => e.CurrentPrice).HasColumnType("money");
    }
}
