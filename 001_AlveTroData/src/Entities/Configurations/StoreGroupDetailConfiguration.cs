/*
 * Maps the StoreGroupDetail entity onto the StoreGroupDetail table for EF Core, renaming columns
 * to their database spellings and fixing string lengths and column types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class StoreGroupDetailConfiguration : IEntityTypeConfiguration<AlveTro.Data.Entities.Models.StoreGroupDetail>
{
    public void Configure(EntityTypeBuilder<AlveTro.Data.Entities.Models.StoreGroupDetail> entity)
    {
        entity.ToTable("StoreGroupDetail");

        entity.Property(e => e.Id).HasColumnName("ID");
        // Stored as a single fixed-length non-Unicode character with a case-sensitive,
        // accent-sensitive collation, so "a" and "A" compare as different values.
        entity.Property(e => e.EpicorStoreNumber).HasMaxLength(1).IsFixedLength().IsUnicode(false)
            .UseCollation("Latin1_General_CS_AS");
        // Pinned to the older datetime type rather than EF Core's default datetime2 for DateTime
        // properties.
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.PosstoreNumber).HasMaxLength(10).HasColumnName("POSStoreNumber");
        entity.Property(e => e.StoreGroupsId).HasColumnName("StoreGroups_ID");
        entity.Property(e => e.StoreNumber).HasMaxLength(50);
    }
}
