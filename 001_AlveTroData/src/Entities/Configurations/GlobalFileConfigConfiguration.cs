/*
 * Maps GlobalFileConfig onto the "GlobalFileConfig" table, renaming the Id column and limiting
 * text lengths.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class GlobalFileConfigConfiguration : IEntityTypeConfiguration<GlobalFileConfig>
{
    public void Configure(EntityTypeBuilder<GlobalFileConfig> entity)
    {
        entity.ToTable("GlobalFileConfig");

        // By EF Core convention, the property named Id becomes the key; only its column name
        // changes here.
        entity.Property(e => e.Id).HasColumnName("ID");
        entity.Property(e => e.Key).HasMaxLength(200);
        entity.Property(e => e.Name).HasMaxLength(200);
        entity.Property(e => e.Section).HasMaxLength(50);
    }
}
