/*
 * Maps MinimumMargin for EF Core, leaving the table name to convention.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Data.Entities.Configurations;

public class MinimumMarginConfiguration : IEntityTypeConfiguration<MinimumMargin>
{
    public void Configure(EntityTypeBuilder<MinimumMargin> entity)
    {
        // Sku and StoreNumber form the composite key, so there is at most one SkuMinMargin per SKU
        // per store.
        entity.HasKey(e => new { e.Sku, e.StoreNumber });

        entity.Property(e => e.Sku)
            .HasMaxLength(25)
            .HasColumnName("SKU");
        entity.Property(e => e.StoreNumber).HasMaxLength(10);
        entity.Property(e => e.SkuMinMargin).HasMaxLength(10);
    }
}
