/*
 * Maps ImportProcessing onto the "ImportProcessing" table. It renames columns whose database
 * spelling differs from the property names, and it fixes text lengths and the date column type.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class ImportProcessingConfiguration : IEntityTypeConfiguration<ImportProcessing>
{
    public void Configure(EntityTypeBuilder<ImportProcessing> entity)
    {
        entity.ToTable("ImportProcessing");

        entity.Property(e => e.Id).HasColumnName("ID");
        entity.Property(e => e.BaseImportFileName).HasMaxLength(100);
        // The explicit "datetime" type overrides the provider's default type for the date column.
        entity.Property(e => e.CreateDate).HasColumnType("datetime");
        // The column spellings differ in capitals, so HasColumnName is needed for names to match.
        entity.Property(e => e.Dllname)
            .HasMaxLength(100)
            .HasColumnName("DLLName");
        entity.Property(e => e.Posname)
            .HasMaxLength(100)
            .HasColumnName("POSName");
        entity.Property(e => e.PosstoreNumber)
            .HasMaxLength(10)
            .HasColumnName("POSStoreNumber");
    }
}
