using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SybefenPlanogramRecordConfiguration : IEntityTypeConfiguration<SybefenPlanogramRecord>
{
    public void Configure(EntityTypeBuilder<SybefenPlanogramRecord> entity)
    {
        entity.HasKey(e => new { e.PlanogramType, e.PlanogramCode });
        // Composite key: a planogram is identified by type and code together, so one code may
        // repeat under several types.
        entity.Property(e => e.RowVersion).IsFixedLength().HasMaxLength(8).HasColumnName("ROWVERSION");
    }
}
