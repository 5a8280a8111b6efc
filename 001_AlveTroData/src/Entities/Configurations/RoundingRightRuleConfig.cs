/*
 * Maps the right rules of a rounding scheme. Each rule is keyed by its own id and tied to one
 * scheme.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    public class RoundingRightRuleConfig : IEntityTypeConfiguration<RoundingRightRule>
    {
        public void Configure(EntityTypeBuilder<RoundingRightRule> builder)
        {
            builder.ToTable("Rounding_RightRules")
                   .HasKey(x => x.RoundingRightRuleId);

            // No OnDelete is given, so EF Core's convention decides. It cascades if
            // RoundingSchemeId is non-nullable; otherwise the key is set to null on tracked rules.
            builder.HasOne(x => x.RoundingScheme)
                   .WithMany(s => s.RightRules)
                   .HasForeignKey(x => x.RoundingSchemeId);

            builder.Property(x => x.FromValue).HasPrecision(10,2);
            builder.Property(x => x.ToValue).HasPrecision(10,2);
        }
    }
}
