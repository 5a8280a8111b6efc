/*
 * Maps the VendorGTIN entity onto the VendorGTIN table for EF Core, with a three-part key and
 * column names and lengths set for the GTIN and row version.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class VendorGTINConfiguration : IEntityTypeConfiguration<AlveTro.Data.Entities.Models.VendorGTIN>
{
    public void Configure(EntityTypeBuilder<AlveTro.Data.Entities.Models.VendorGTIN> entity)
    {
        // A row is unique only across Vendor, Sku and Gtin together.
        entity.HasKey(e => new { e.Vendor, e.Sku, e.Gtin });

        entity.ToTable("VendorGTIN");

        entity.Property(e => e.Sku).HasMaxLength(25);
        entity.Property(e => e.Gtin).HasMaxLength(14).IsUnicode(false).HasColumnName("GTIN");
        entity.Property(e => e.Rowversion).HasMaxLength(8).IsFixedLength().HasColumnName("ROWVERSION");
    }
}
