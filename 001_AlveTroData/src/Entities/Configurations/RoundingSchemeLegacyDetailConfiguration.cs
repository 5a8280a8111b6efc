/*
 * Maps legacy scheme detail rows to RoundingSchemeDetail, and each row points to a legacy scheme
 * through RoundingSchemeId.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class RoundingSchemeLegacyDetailConfiguration : IEntityTypeConfiguration<RoundingSchemeLegacyDetail>
{
    public void Configure(EntityTypeBuilder<RoundingSchemeLegacyDetail> entity)
    {
        // Gives the primary key a fixed constraint name instead of the name EF would generate.
        entity.HasKey(e => e.Id).HasName("PK__Rounding__3214EC27431EA467");

        entity.ToTable("RoundingSchemeDetail");

        entity.Property(e => e.Id).HasColumnName("ID");
        entity.Property(e => e.FromAmount).HasColumnType("decimal(18, 2)");
        // The column is named RoundingScheme_ID. No relationship is declared here, so only the
        // value is mapped.
        entity.Property(e => e.RoundingSchemeId).HasColumnName("RoundingScheme_ID");
        entity.Property(e => e.SetAmount).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.ToAmount).HasColumnType("decimal(18, 2)");
    }
}
