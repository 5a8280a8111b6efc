using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SybefenMappPricingRecordConfiguration : IEntityTypeConfiguration<SybefenMappPricingRecord>
{
    public void Configure(EntityTypeBuilder<SybefenMappPricingRecord> entity)
    {
        entity.HasKey(e => e.SybefenStockNum);
        // Fixed length 8 matches SQL Server's 8-byte rowversion, stored in a column named
        // ROWVERSION in upper case.
        entity.Property(e => e.RowVersion).IsFixedLength().HasMaxLength(8).HasColumnName("ROWVERSION");
    }
}
