/*
 * Maps stored SQL texts that are keyed by a hash code string and carry datetime timestamps.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SqlTimeoutConfiguration : IEntityTypeConfiguration<SqlTimeout>
{
    public void Configure(EntityTypeBuilder<SqlTimeout> entity)
    {
        // The key is the hash string itself, up to 254 characters, so there is one row per
        // distinct hash value.
        entity.HasKey(e => e.HashCode);

        entity.Property(e => e.HashCode).HasMaxLength(254);
        entity.Property(e => e.CreateDate).HasColumnType("datetime");
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.Sql).HasColumnName("SQL");
    }
}
