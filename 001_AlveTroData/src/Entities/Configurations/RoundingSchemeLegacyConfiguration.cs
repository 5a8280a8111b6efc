/*
 * Maps the legacy rounding scheme to the existing RoundingScheme table. Column names and SQL types
 * are set explicitly here rather than left to conventions.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class RoundingSchemeLegacyConfiguration : IEntityTypeConfiguration<RoundingSchemeLegacy>
{
    public void Configure(EntityTypeBuilder<RoundingSchemeLegacy> entity)
    {
        entity.ToTable("RoundingScheme");

        // There is no HasKey call, so EF takes Id as the key by convention and stores it in column
        // ID.
        entity.Property(e => e.Id).HasColumnName("ID");
        entity.Property(e => e.CreateDate).HasColumnType("datetime");
        // The amount columns use decimal(18, 2), which holds sixteen digits before the point and
        // two after.
        entity.Property(e => e.FromSum).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.SchemeName).HasMaxLength(100);
        entity.Property(e => e.SetSum).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.ToSum).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.UpperLimit).HasColumnType("decimal(18, 2)");
    }
}
