using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SybefenStoreDepartmentZoneRecordConfiguration : IEntityTypeConfiguration<SybefenStoreDepartmentZoneRecord>
{
    public void Configure(EntityTypeBuilder<SybefenStoreDepartmentZoneRecord> entity)
    {
        // Composite key: one row per store and department, so the same department repeats across
        // stores.
        entity.HasKey(e => new { e.StoreNumber, e.Department });
        entity.Property(e => e.RowVersion).IsFixedLength().HasMaxLength(8).HasColumnName("ROWVERSION");
    }
}
