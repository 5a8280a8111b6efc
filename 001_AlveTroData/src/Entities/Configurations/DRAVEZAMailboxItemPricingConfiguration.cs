/*
 * Maps item price changes to the DRAVEZAMailBox_ItemPricing table, keyed by member number, item
 * number and change date.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

/// <summary>
/// Entity Framework configuration for DRAVEZAMailboxItemPricing entity
/// </summary>
public class DRAVEZAMailboxItemPricingConfiguration : IEntityTypeConfiguration<DRAVEZAMailboxItemPricing>
{
    /// <summary>
    /// ChangeDate is a key part stored as datetime, which SQL Server rounds to steps of about 3
    /// milliseconds, so two changes for the same member and item inside one step collide as
    /// duplicate keys. CurrentPrice uses money, which keeps four decimals.
    /// </summary>
    public void Configure(EntityTypeBuilder<DRAVEZAMailboxItemPricing> entity)
    {
        // Primary Key
        entity.HasKey(e => new { e.MemberNumber, e.ItemNumber, e.ChangeDate });

        // Table name
        entity.ToTable("DRAVEZAMailBox_ItemPricing");

        // String column lengths
        entity.Property(e => e.MemberNumber)
            .HasMaxLength(5);

        entity.Property(e => e.ItemNumber)
            .HasMaxLength(6);

        // DateTime columns
        entity.Property(e => e.ChangeDate)
            .HasColumnType("datetime");

        // Decimal columns
        entity.Property(e => e.CurrentPrice)
            .HasColumnType("money");
    }
}
