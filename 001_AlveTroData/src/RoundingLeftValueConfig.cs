using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public class RoundingLeftValueConfig : IEntityTypeConfiguration<RoundingLeftValue>
{
    /// <summary>
    /// Each allowed ending belongs to exactly one left rule through RoundingLeftRuleId.
    /// </summary>
    public void Configure(EntityTypeBuilder<RoundingLeftValue> builder)
    {
        builder.ToTable("Rounding_LeftValues");

        builder.HasKey(x => x.RoundingLeftValueId);


        // Foreign key to RoundingLeftRule with cascade delete
        builder.HasOne(x => x.RoundingLeftRule)
            .WithMany(r => r.AllowedEndings)
            .HasForeignKey(x => x.RoundingLeftRuleId)
            .OnDelete(DeleteBehavior.Cascade);

        // AllowedEnding is required
        builder.Property(x => x.AllowedEnding).IsRequired();
    }
}
