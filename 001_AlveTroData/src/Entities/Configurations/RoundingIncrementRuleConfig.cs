/*
 * Maps the increment rules of a rounding scheme. Each rule is tied to one scheme and deleted in
 * cascade with it.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    public class RoundingIncrementRuleConfig : IEntityTypeConfiguration<RoundingIncrementRule>
    {
        public void Configure(EntityTypeBuilder<RoundingIncrementRule> builder)
        {
            builder.ToTable("Rounding_IncrementRules");

            builder.HasKey(x => x.RoundingIncrementRuleId);

            builder.Property(x => x.FromValue).HasPrecision(10, 2);
            builder.Property(x => x.ToValue).HasPrecision(10, 2);
            // Increment keeps four decimal places while the bounds keep two. A step such as 0.0025
            // therefore fits, but FromValue and ToValue stop at cents.
            builder.Property(x => x.Increment).HasPrecision(10, 4);

            builder.HasOne(x => x.RoundingScheme)
                .WithMany(s => s.IncrementRules)
                .HasForeignKey(x => x.RoundingSchemeId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
