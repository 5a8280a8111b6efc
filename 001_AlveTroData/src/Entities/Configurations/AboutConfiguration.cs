/*
 * Maps the About entity to the About table for Entity Framework Core, keyed by the Setting string
 * so each setting name appears once.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class AboutConfiguration : IEntityTypeConfiguration<About>
{
    public void Configure(EntityTypeBuilder<About> entity)
    {
        entity.HasKey(e => e.Setting);
        entity.ToTable("About");
        entity.Property(e => e.Setting).HasMaxLength(200);
        entity.Property(e => e.ComputerName).HasMaxLength(255);
    }
}
