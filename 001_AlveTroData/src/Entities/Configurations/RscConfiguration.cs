/*
 * Maps Rsc entities, each identified by a vendor plus a code. It sets required columns and length
 * limits and keeps two properties out of the database.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class RscConfiguration : IEntityTypeConfiguration<Rsc>
{
    public void Configure(EntityTypeBuilder<Rsc> entity)
    {
        // Composite key: the same Code may appear under different vendors, but only once per
        // VendorId.
        entity.HasKey(e => new { e.VendorId, e.Code });

        entity.Property(e => e.VendorId).IsRequired();

        // Inserts that leave Name out get "Unknown" from the database default.
        entity.Property(e => e.Name)
            .HasMaxLength(255)
            .IsRequired()
            .HasDefaultValue("Unknown");

        entity.Property(e => e.Code)
            .HasMaxLength(100)
            .IsRequired();

        entity.Property(e => e.AlternateCode)
            .HasMaxLength(10);

        entity.Property(e => e.CreateDate)
            .IsRequired();

        entity.Property(e => e.LastUpdate)
            .IsRequired();

        entity.Property(e => e.DeleteDate);

        // Ignored properties have no column, so LINQ queries cannot filter or sort on them in SQL.
        entity.Ignore(e => e.Deleted);
        entity.Ignore(e => e.DisplayName);
    }
}
