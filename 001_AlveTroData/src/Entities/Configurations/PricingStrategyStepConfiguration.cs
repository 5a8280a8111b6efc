/*
 * Maps the ordered steps of a pricing strategy. Each step belongs to one strategy and is deleted
 * with it. Two indexes pair the strategy with either Sequence or Name, and both leave out rows
 * whose DeleteDate is set.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    public class PricingStrategyStepConfiguration : IEntityTypeConfiguration<PricingStrategyStep>
    {
        public void Configure(EntityTypeBuilder<PricingStrategyStep> entity)
        {
            entity.ToTable("PricingStrategySteps");

            entity.HasKey(e => e.PricingStrategyStepId);

            entity.Property(e => e.PricingStrategyStepId).HasColumnName("PricingStrategyStepId");
            entity.Property(e => e.PricingStrategyId).HasColumnName("PricingStrategyId");


            

            entity.Property(e => e.Name)
                  .IsRequired()
                  .HasMaxLength(100);
            // RuleText and Sql get a database default, which EF Core lets the server apply when an
            // insert leaves the property null.
            entity.Property(e => e.RuleText)
                  .IsRequired()
                  .HasMaxLength(-1)
                  .HasDefaultValue(string.Empty);
            entity.Property(e => e.Sql)
                  .HasMaxLength(-1)
                  .HasDefaultValue(string.Empty);

            entity.Property(e => e.Sequence)
                  .IsRequired();
            entity.Property(e => e.IsActive).IsRequired().ValueGeneratedNever();
            // Created defaults to the SQL Server clock through GETDATE(). The datetime columns
            // round to about 3 ms, so DateTime values read back can differ slightly from those
            // written.
            entity.Property(e => e.Created).HasColumnType("datetime").HasDefaultValueSql("GETDATE()");
            entity.Property(e => e.Updated).HasColumnType("datetime");
            entity.Property(e => e.LastExecution).HasColumnType("datetime");
            entity.Property(e => e.DeleteDate).HasColumnType("datetime");
            entity.Property(e => e.ChangeCount).HasDefaultValue(0);

            // Neither index is unique, so they speed lookups by strategy but do not stop two live
            // steps from sharing a Sequence or Name.
            entity.HasIndex(e => new { e.PricingStrategyId, e.Sequence })
                  .HasDatabaseName("IX_PricingStrategyStep_Strategy_Sequence")
                  .HasFilter("[DeleteDate] IS NULL");

            entity.HasIndex(e => new { e.PricingStrategyId, e.Name })
                  .HasDatabaseName("IX_PricingStrategyStep_Strategy_Name")
                  .HasFilter("[DeleteDate] IS NULL");

            entity.HasOne(e => e.PricingStrategy)
                  .WithMany(e => e.PricingStrategySteps)
                  .HasForeignKey(e => e.PricingStrategyId)
                  .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
