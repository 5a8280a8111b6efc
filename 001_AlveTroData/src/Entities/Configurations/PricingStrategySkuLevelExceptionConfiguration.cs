/*
 * Maps SKU-level exceptions of a pricing strategy to their own table. Each row is tied to one
 * parent strategy and is deleted in cascade with it.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;


namespace AlveTro.Data.Entities.Configurations
{
    public class PricingStrategySkuLevelExceptionConfiguration : IEntityTypeConfiguration<PricingStrategySkuLevelException>
    {
        public void Configure(EntityTypeBuilder<PricingStrategySkuLevelException> entity)
        {
            entity.ToTable("PricingStrategySkuLevelExceptions");

            entity.HasKey(e => e.PricingStrategySkuLevelExceptionId);
                   

            // SKU text is capped at 50 characters, twice the 25 allowed for SKU in the IxvaTec
            // table.
            entity.Property(e => e.Sku).IsRequired().HasMaxLength(50);

            entity.Property(e => e.Description)
                  .HasMaxLength(255);

            // RuleText is required but has no length cap, so with SQL Server it maps by convention
            // to nvarchar(max). Sql is mapped by conventions alone.
            entity.Property(e => e.RuleText)
                  .IsRequired();
            
            entity.Property(e => e.Sql);
            // ValueGeneratedNever makes EF Core always send IsActive, false included. Created is
            // filled from the server clock through GETDATE() when an insert leaves it at its
            // default.
            entity.Property(e => e.IsActive).IsRequired().ValueGeneratedNever();
            entity.Property(e => e.Created).HasColumnType("datetime").HasDefaultValueSql("GETDATE()");
            entity.Property(e => e.Updated).HasColumnType("datetime");
            entity.Property(e => e.LastExecution).HasColumnType("datetime");
            entity.Property(e => e.DeleteDate).HasColumnType("datetime");

            entity.HasOne(e => e.PricingStrategy)
                  .WithMany(e => e.PricingStrategySkuLevelExceptions)
                  .HasForeignKey(e => e.PricingStrategyId)
                  .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
