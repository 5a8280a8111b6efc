/*
 * Tells EF Core how the point-of-sale stock entity is stored in SQL Server. It sets a composite
 * key, renames a few columns, caps text lengths, and gives each money, quantity and history figure
 * one fixed decimal type. EF Core reads this while building its model, so any change here alters
 * the schema that migrations produce.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations
{
    /// <summary>
    /// Maps imported point-of-sale stock rows to the IxvaTec table, one row per SKU per store.
    /// </summary>
    public class IxvaTecPosRecordConfiguration : IEntityTypeConfiguration<IxvaTecPosRecord>
    {
        public void Configure(EntityTypeBuilder<IxvaTecPosRecord> entity)
        {
            // The key is the SKU and store pair, so a SKU may appear once per store but never
            // twice for the same store. EF Core needs both parts to find or update a row.
            entity.HasKey(e => new { e.SKU, e.StoreNumber });
            entity.ToTable("IxvaTec");

            // decimal precision etc
            entity.Property(e => e.SKU).HasMaxLength(25);
            entity.Property(e => e.StoreNumber).HasMaxLength(10);
            entity.Property(e => e.Dept).HasMaxLength(5);
            entity.Property(e => e.Class).HasMaxLength(50);
            entity.Property(e => e.Description).HasMaxLength(25);
            entity.Property(e => e.Location).HasMaxLength(8);
            // decimal(19,4) keeps up to 15 digits before the point and 4 after, so 12.3456 fits
            // but a fifth decimal place cannot be kept.
            entity.Property(e => e.CurrentPrice).HasColumnType("decimal(19,4)");
            entity.Property(e => e.OnHand).HasColumnType("decimal(19,4)");
            // Cost, Velocity and AltSku use column names that differ from their property names, so
            // renaming one of these properties does not rename its column.
            entity.Property(e => e.Cost).HasColumnType("decimal(19,4)").HasColumnName("COST");
            entity.Property(e => e.ProductGroup).HasMaxLength(50);
            entity.Property(e => e.Velocity).HasMaxLength(5).HasColumnName("sVelocity");
            entity.Property(e => e.AltSku).HasMaxLength(250).HasColumnName("AltSKU");
            entity.Property(e => e.History0).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History1).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History2).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History3).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History4).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History5).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History6).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History7).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History8).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History9).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History10).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History11).HasColumnType("decimal(19,4)");
            entity.Property(e => e.History12).HasColumnType("decimal(19,4)");
        }
    }
}
