/*
 * Maps Mi9VendorSkuLookup onto its table for EF Core; the key is Mi9ItemNumber alone, so each item
 * number maps to at most one VendorSku, and both are capped at 25 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Data.Entities.Configurations;

public class Mi9VendorSkuLookupConfiguration : IEntityTypeConfiguration<Mi9VendorSkuLookup>
{
    public void Configure(EntityTypeBuilder<Mi9VendorSkuLookup> entity)
    {
        entity.HasKey(e => e.Mi9ItemNumber);

        entity.ToTable("Mi9VendorSkuLookup");

        entity.Property(e => e.Mi9ItemNumber).HasMaxLength(25);
        entity.Property(e => e.VendorSku).HasMaxLength(25);
    }
}
