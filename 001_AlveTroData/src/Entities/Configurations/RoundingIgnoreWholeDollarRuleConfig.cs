/*
 * Maps ignore-whole-dollar rules. Each rule is a FromValue to ToValue band owned by one rounding
 * scheme and deleted with it.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    public class RoundingIgnoreWholeDollarRuleConfig : IEntityTypeConfiguration<RoundingIgnoreWholeDollarRule>
    {
        public void Configure(EntityTypeBuilder<RoundingIgnoreWholeDollarRule> builder)
        {
            builder.ToTable("Rounding_IgnoreWholeDollarRules");

            builder.HasKey(x => x.RoundingIgnoreWholeDollarRuleId);

            // Precision 10 with scale 2 allows values up to 99999999.99, so bounds keep cents but
            // nothing finer.
            builder.Property(x => x.FromValue).HasPrecision(10, 2);
            builder.Property(x => x.ToValue).HasPrecision(10, 2);

            builder.HasOne(x => x.RoundingScheme)
                .WithMany(s => s.IgnoreWholeDollarRules)
                .HasForeignKey(x => x.RoundingSchemeId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
