/*
 * Maps classification records to DRAVEZAProductClassificationRecords, using a string key ID of up
 * to five characters and datetime2 date columns.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

/// <summary>
/// Entity Framework configuration for DRAVEZAProductClassificationRecord entity
/// </summary>
public class DRAVEZAProductClassificationRecordConfiguration : IEntityTypeConfiguration<DRAVEZAProductClassificationRecord>
{
    public void Configure(EntityTypeBuilder<DRAVEZAProductClassificationRecord> entity)
    {
        // Primary Key
        entity.HasKey(e => e.ID);

        // Table name
        entity.ToTable("DRAVEZAProductClassificationRecords");

        // String column lengths matching actual database
        entity.Property(e => e.ID)
            .HasMaxLength(5);

        // ParentID is five characters wide, the same as ID, so it can store any record's ID value.
        entity.Property(e => e.ParentID)
            .HasMaxLength(5);

        entity.Property(e => e.Description)
            .HasMaxLength(50);

        // ClassificationType allows up to 20 characters and Description up to 50; longer values
        // are refused by the database at save time.
        entity.Property(e => e.ClassificationType)
            .HasMaxLength(20);

        // DateTime columns
        entity.Property(e => e.LoadDate)
            .HasColumnType("datetime2");

        // LoadDate, CreateDate and DeleteDate use datetime2 with no database default, so the row
        // gets whatever value the entity holds.
        entity.Property(e => e.CreateDate)
            .HasColumnType("datetime2");

        entity.Property(e => e.DeleteDate)
            .HasColumnType("datetime2");

        // RowVersion maps to a fixed-length column of 8 named ROWVERSION, as in the other
        // configurations here.
        entity.Property(e => e.RowVersion)
            .IsFixedLength()
            .HasMaxLength(8)
            .HasColumnName("ROWVERSION");
    }
}
