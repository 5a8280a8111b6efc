/*
 * Maps rollback rules to Rounding_RollbackRules, where each rule holds three two-decimal amounts
 * and belongs to one rounding scheme.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    public class RoundingRollbackRuleConfig : IEntityTypeConfiguration<RoundingRollbackRule>
    {
        public void Configure(EntityTypeBuilder<RoundingRollbackRule> builder)
        {
            builder.ToTable("Rounding_RollbackRules");
            builder.HasKey(x => x.RoundingRollbackRuleId);
            
            builder.Property(x => x.FromValue).HasPrecision(10, 2);
            builder.Property(x => x.ToValue).HasPrecision(10, 2);
            builder.Property(x => x.RollbackValue).HasPrecision(10, 2);

            // Deleting a scheme deletes its rollback rules. RoundingSchemeConfig declares the same
            // link from the scheme side, so both places must keep the same foreign key and delete
            // behaviour.
            builder.HasOne(x => x.RoundingScheme)
                .WithMany(s => s.RollbackRules)
                .HasForeignKey(x => x.RoundingSchemeId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
