/*
 * Maps rounding detail rows to DRAVEZAPriceLevelRoundingDetails, with a RangeFrom and RangeTo
 * band, a Rounded value, a SchemeId and a CreateDate filled in by the database.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

/// <summary>
/// Entity Framework configuration for DRAVEZAPriceLevelRoundingDetail entity
/// </summary>
public class DRAVEZAPriceLevelRoundingDetailConfiguration : IEntityTypeConfiguration<DRAVEZAPriceLevelRoundingDetail>
{
    public void Configure(EntityTypeBuilder<DRAVEZAPriceLevelRoundingDetail> entity)
    {
        // Primary Key
        entity.HasKey(e => e.Id);

        // Table name
        entity.ToTable("DRAVEZAPriceLevelRoundingDetails");

        // Property configurations matching actual database
        entity.Property(e => e.Id)
            .HasColumnName("ID");

        // Id and SchemeId get explicit column names with the uppercase ID spelling, instead of the
        // property names.
        entity.Property(e => e.SchemeId)
            .HasColumnName("SchemeID");

        // RangeFrom, RangeTo and Rounded use decimal(7,2), so values go up to 99999.99 with two
        // decimals.
        entity.Property(e => e.RangeFrom)
            .HasColumnType("decimal(7,2)");

        entity.Property(e => e.RangeTo)
            .HasColumnType("decimal(7,2)");

        entity.Property(e => e.Rounded)
            .HasColumnType("decimal(7,2)");

        // When an insert sends no CreateDate, the database fills it from getdate(), the server's
        // local time. Entity Framework leaves the value out while the property still holds its CLR
        // default.
        entity.Property(e => e.CreateDate)
            .HasColumnType("datetime2")
            .HasDefaultValueSql("(getdate())");

        entity.Property(e => e.DeleteDate)
            .HasColumnType("datetime2");

        // RowVersion maps to a fixed-length column of 8 named ROWVERSION.
        entity.Property(e => e.RowVersion)
            .IsFixedLength()
            .HasMaxLength(8)
            .HasColumnName("ROWVERSION");
    }
}
