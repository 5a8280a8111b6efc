/*
 * Maps rounding schemes to Rounding_Schemes and attaches seven rule collections to each scheme.
 * Every collection is keyed by RoundingSchemeId with cascade delete, so deleting a scheme row
 * removes all of its rules in the database. Scalar columns get a length limit, a precision, or a
 * default value that SQL Server fills in on insert.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class RoundingSchemeConfig : IEntityTypeConfiguration<RoundingScheme>
{
    public void Configure(EntityTypeBuilder<RoundingScheme> builder)
    {
        builder.ToTable("Rounding_Schemes")
            .HasKey(x => x.RoundingSchemeId);
        builder.Property(x=>x.SchemeName)
            .HasMaxLength(100);
        // SQL Server runs GETDATE() only when an insert supplies no value. EF leaves the column
        // out while the property still holds default(DateTime), so a date set in code is kept.
        builder.Property(x=>x.CreateDate)
                .HasDefaultValueSql("GETDATE()");
        // As with CreateDate, this default fills only on insert, so later updates leave LastUpdate
        // unchanged unless code sets it.
        builder.Property(x=>x.LastUpdate)
            .HasDefaultValueSql("GETDATE()");
        builder.Property(x=>x.KnownRoundingScheme)
            .HasDefaultValue(false);
        builder.Property(x=>x.StaticScheme)
            .HasDefaultValue(false);
        // Optional, so a scheme may have no maximum retail value and the column then stores NULL.
        builder.Property(x=>x.MaximumRetail)
            .HasPrecision(10, 2)
            .IsRequired(false);
        builder.HasMany(x=>x.LeftRules)
            .WithOne(l=>l.RoundingScheme)
            .HasForeignKey(l=>l.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x=>x.RightRules)
            .WithOne(r=>r.RoundingScheme)
            .HasForeignKey(r=>r.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x=>x.IncrementRules)
            .WithOne(r=>r.RoundingScheme)
            .HasForeignKey(r=>r.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x=>x.RangeRules)
            .WithOne(r=>r.RoundingScheme)
            .HasForeignKey(r=>r.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x=>x.IgnoreWholeDollarRules)
            .WithOne(r=>r.RoundingScheme)
            .HasForeignKey(r=>r.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(x=>x.RoundingPoints)
            .WithOne(r=>r.RoundingScheme)
            .HasForeignKey(r=>r.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
        // Rollback rules are also configured from the rule side, with the same key and cascade
        // delete.
        builder.HasMany(x=>x.RollbackRules)
            .WithOne(r=>r.RoundingScheme)
            .HasForeignKey(r=>r.RoundingSchemeId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
