/*
 * Configures the StoreGroup entity's column names, SQL types and one string length through EF
 * Core's fluent API. No table name is set, so the table follows EF Core's default naming.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class StoreGroupConfiguration : IEntityTypeConfiguration<StoreGroup>
{
    public void Configure(EntityTypeBuilder<StoreGroup> entity)
    {
        entity.Property(e => e.Id).HasColumnName("ID");
        entity.Property(e => e.CreateDate).HasColumnType("datetime");
        entity.Property(e => e.FromMmdataExtractorService).HasColumnName("FromMMDataExtractorService");
        entity.Property(e => e.GroupName).HasMaxLength(10);
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
    }
}
