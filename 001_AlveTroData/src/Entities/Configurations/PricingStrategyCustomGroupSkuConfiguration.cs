/*
 * Maps the SKU rows of a custom group. Each row has a required SKU of up to 50 characters, an
 * optional description, an active flag and audit dates. A row is removed with its custom group, so
 * deleting a strategy reaches these rows through its groups.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class PricingStrategyCustomGroupSkuConfiguration : IEntityTypeConfiguration<PricingStrategyCustomGroupSku>
{
    public void Configure(EntityTypeBuilder<PricingStrategyCustomGroupSku> entity)
    {
        entity.ToTable("PricingStrategyCustomGroupSkus");

        entity.HasKey(e => e.PricingStrategyCustomGroupSkuId);

        entity.Property(e => e.Sku)
            .IsRequired()
            .HasMaxLength(50);

        entity.Property(e => e.Description)
            .HasMaxLength(255);

        // As with custom groups, IsActive is always sent on insert, so a false value is stored
        // rather than left to a database default.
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

        entity.HasOne(e => e.PricingStrategyCustomGroup)
            .WithMany(cg => cg.PricingStrategyCustomGroupSkus)
            .HasForeignKey(e => e.PricingStrategyCustomGroupId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
