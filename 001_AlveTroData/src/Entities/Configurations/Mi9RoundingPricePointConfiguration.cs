/*
 * Maps Mi9RoundingPricePoint for EF Core with PricePointId as its key and lowercase column names;
 * no table name is set, so EF Core's naming convention picks it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Data.Entities.Configurations;

public class Mi9RoundingPricePointConfiguration : IEntityTypeConfiguration<Mi9RoundingPricePoint>
{
    public void Configure(EntityTypeBuilder<Mi9RoundingPricePoint> entity)
    {
        entity.HasKey(e => e.PricePointId);

        entity.Property(e => e.PricePointId).HasColumnName("PricePointID");
        entity.Property(e => e.Currency).HasMaxLength(255).HasColumnName("currency");
        // Price and Pricetable each keep two decimal places and up to sixteen digits before the
        // point.
        entity.Property(e => e.Price)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("price");
        entity.Property(e => e.Pricetable)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("pricetable");
    }
}
