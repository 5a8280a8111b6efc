/*
 * Configures PricingStrategy as the root of a soft-deletable group of rows. Rows with a DeleteDate
 * are hidden from queries, and names are unique only among live rows. Steps, SKU-level exceptions
 * and custom groups belong to a strategy through PricingStrategyId and are deleted along with it.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class PricingStrategyConfiguration : IEntityTypeConfiguration<PricingStrategy>
{
    public void Configure(EntityTypeBuilder<PricingStrategy> entity)
    {
        entity.ToTable("PricingStrategies");

        entity.HasKey(e => e.PricingStrategyId);

        entity.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(100);

        // When an insert leaves Created to the database, SQL Server fills in the server's current
        // time.
        entity.Property(e => e.Created)
            .HasColumnType("datetime")
            .HasDefaultValueSql("GETDATE()");

        entity.Property(e => e.Updated)
            .HasColumnType("datetime");

        entity.Property(e => e.DeleteDate)
            .HasColumnType("datetime");

        // Global query filter for soft deletes
        entity.HasQueryFilter(e => e.DeleteDate == null);

        // Unique name index for non-deleted strategies
        entity.HasIndex(e => e.Name)
            .IsUnique()
            .HasDatabaseName("IX_PricingStrategy_Name")
            .HasFilter("[DeleteDate] IS NULL");

        // Navigation properties with CASCADE delete behavior
        entity.HasMany(e => e.PricingStrategySteps)
            .WithOne(s => s.PricingStrategy)
            .HasForeignKey(s => s.PricingStrategyId)
            .OnDelete(DeleteBehavior.Cascade);

        // Cascade applies only to a real delete. Setting DeleteDate is an update, so the child
        // rows of a soft-deleted strategy stay in place.
        entity.HasMany(e => e.PricingStrategySkuLevelExceptions)
            .WithOne(se => se.PricingStrategy)
            .HasForeignKey(se => se.PricingStrategyId)
            .OnDelete(DeleteBehavior.Cascade);

        entity.HasMany(e => e.PricingStrategyCustomGroups)
            .WithOne(cg => cg.PricingStrategy)
            .HasForeignKey(cg => cg.PricingStrategyId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
