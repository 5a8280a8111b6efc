/*
 * Maps the range rules of a rounding scheme. Each rule is keyed by its own id, linked to one
 * scheme, and deleted with it.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    public class RoundingRangeRuleConfig : IEntityTypeConfiguration<RoundingRangeRule>
    {
        public void Configure(EntityTypeBuilder<RoundingRangeRule> builder)
        {
            builder.ToTable("Rounding_RangeRules");

            builder.HasKey(x => x.RoundingRangeRuleId);

            // The bounds here are costs rather than values, paired with a TargetRetail. All three
            // use scale 2, so amounts stop at cents.
            builder.Property(x => x.FromCost).HasPrecision(10, 2);
            builder.Property(x => x.ToCost).HasPrecision(10, 2);
            builder.Property(x => x.TargetRetail).HasPrecision(10, 2);

            builder.HasOne(x => x.RoundingScheme)
                .WithMany(s => s.RangeRules)
                .HasForeignKey(x => x.RoundingSchemeId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
