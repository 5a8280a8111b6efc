/*
 * Maps Mi9StoreManager onto the Mi9StoreManager table for EF Core, fixing the primary key's
 * constraint name, string lengths and datetime column types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Data.Entities.Configurations;

public class Mi9StoreManagerConfiguration : IEntityTypeConfiguration<Mi9StoreManager>
{
    public void Configure(EntityTypeBuilder<Mi9StoreManager> entity)
    {
        // HasName pins the constraint name, so generated schema and migrations use this name
        // instead of the conventional PK_Mi9StoreManager.
        entity.HasKey(e => e.Mi9StoreManagerId).HasName("PK__Mi9Store__8F8011B758F06150");

        entity.ToTable("Mi9StoreManager");

        entity.Property(e => e.BranchCode).HasMaxLength(10);
        // datetime is coarser than a .NET DateTime, so fractional seconds are rounded when saved.
        entity.Property(e => e.CreateDate).HasColumnType("datetime");
        entity.Property(e => e.DeleteDate).HasColumnType("datetime");
        entity.Property(e => e.GroupName).HasMaxLength(10);
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.Name).HasMaxLength(100);
        entity.Property(e => e.Rsccode)
            .HasMaxLength(2)
            .HasColumnName("RSCCode");
        entity.Property(e => e.VendorStoreNumber).HasMaxLength(10);
    }
}
