using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class RoundingLeftRuleConfig : IEntityTypeConfiguration<RoundingLeftRule>
{
    /// <summary>
    /// Maps left rules to Rounding_LeftRules; deleting a scheme removes its left rules in the
    /// database.
    /// </summary>
    public void Configure(EntityTypeBuilder<RoundingLeftRule> builder)
    {
        builder.ToTable("Rounding_LeftRules");

        builder.HasKey(x => x.RoundingLeftRuleId);

        // Configure decimal precision for FromValue and ToValue
        builder.Property(x => x.FromValue)
            .HasPrecision(10, 2);

        // Same precision as FromValue, so a range bound compares exactly against its partner;
        // values beyond 99,999,999.99 do not fit a decimal(10,2) column.
        builder.Property(x => x.ToValue)
            .HasPrecision(10, 2);

        // Foreign key to RoundingScheme with cascade delete
        builder.HasOne(x => x.RoundingScheme)
            .WithMany(s => s.LeftRules)
            .HasForeignKey(x => x.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
