using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SybefenZoneRecordConfiguration : IEntityTypeConfiguration<SybefenZoneRecord>
{
    public void Configure(EntityTypeBuilder<SybefenZoneRecord> entity)
    {
        // Composite key of zone and SKU: one row per SKU in each zone.
        entity.HasKey(e => new { e.Zone, e.Sku });
        entity.Property(e => e.RowVersion).IsFixedLength().HasMaxLength(8).HasColumnName("ROWVERSION");
    }
}
