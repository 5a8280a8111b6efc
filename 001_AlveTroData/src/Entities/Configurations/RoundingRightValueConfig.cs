/*
 * Maps the allowed values of a rounding right rule to Rounding_RightValues, with each row tied to
 * one rule by RoundingRightRuleId.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{

    public class RoundingRightValueConfig : IEntityTypeConfiguration<RoundingRightValue>
    {
        public void Configure(EntityTypeBuilder<RoundingRightValue> builder)
        {
            builder.ToTable("Rounding_RightValues")
                .HasKey(x => x.RoundingRightValueId);
            builder.HasOne(x => x.RoundingRightRule)
                .WithMany(r => r.AllowedValues)
                .HasForeignKey(x => x.RoundingRightRuleId);
            // Precision 10 and scale 2 leave eight digits before the point, so 99999999.99 is the
            // largest value that fits.
            builder.Property(x => x.AllowedValue)
                .HasPrecision(10, 2);

        }
    }
}
