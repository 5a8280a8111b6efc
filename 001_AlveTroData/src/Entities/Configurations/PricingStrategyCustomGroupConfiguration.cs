/*
 * Maps custom groups, each owned by one pricing strategy, with a required Name, RuleText and
 * Sequence and nullable audit dates. The link to the strategy repeats the one configured on
 * PricingStrategy, so both must agree on the key and on cascade.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class PricingStrategyCustomGroupConfiguration : IEntityTypeConfiguration<PricingStrategyCustomGroup>
{
    public void Configure(EntityTypeBuilder<PricingStrategyCustomGroup> entity)
    {
        entity.ToTable("PricingStrategyCustomGroups");

        entity.HasKey(e => e.PricingStrategyCustomGroupId);

        entity.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(100);

        entity.Property(e => e.RuleText)
            .IsRequired();

        // Sql has no length or required setting, so it follows the property's own nullability and
        // the default string mapping.
        entity.Property(e => e.Sql);

        entity.Property(e => e.Sequence)
            .IsRequired();

        // ValueGeneratedNever makes EF always send IsActive on insert, so false is written as
        // given instead of being treated as unset.
        entity.Property(e => e.IsActive)
            .IsRequired()
            .ValueGeneratedNever();

        entity.Property(e => e.Created)
            .HasColumnType("datetime")
            .HasDefaultValueSql("GETDATE()");

        entity.Property(e => e.Updated)
            .HasColumnType("datetime");

        entity.Property(e => e.LastExecution)
            .HasColumnType("datetime");

        entity.Property(e => e.DeleteDate)
            .HasColumnType("datetime");

        entity.Property(e => e.ChangeCount);

        entity.HasOne(e => e.PricingStrategy)
            .WithMany(s => s.PricingStrategyCustomGroups)
            .HasForeignKey(e => e.PricingStrategyId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
