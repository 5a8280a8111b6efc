/*
 * Maps rounding points. Each point holds a FromValue, ToValue and SetToValue, belongs to one
 * rounding scheme, and is deleted with it.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    public class RoundingPointConfig : IEntityTypeConfiguration<RoundingPoint>
    {
        public void Configure(EntityTypeBuilder<RoundingPoint> builder)
        {
            builder.ToTable("Rounding_Points");

            builder.HasKey(p => p.RoundingPointId);

            builder.Property(p => p.FromValue)
                   .HasPrecision(10, 2)
                   .IsRequired();

            builder.Property(p => p.ToValue)
                   .HasPrecision(10, 2)
                   .IsRequired();

            // All three amounts are required at precision 10 and scale 2. None may be null, and
            // each holds at most eight digits before the point, for example 12345678.99.
            builder.Property(p => p.SetToValue)
                   .HasPrecision(10, 2)
                   .IsRequired();

            // EXPLICIT FK configuration
            builder.HasOne(p => p.RoundingScheme)
                   .WithMany(s => s.RoundingPoints)
                   .HasForeignKey(p => p.RoundingSchemeId)
                   .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
