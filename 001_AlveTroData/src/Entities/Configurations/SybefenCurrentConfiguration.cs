/*
 * Maps SybefenCurrent to the Sybefen_Current table for Entity Framework Core, keyed on SKU and RSC
 * together, with capped string lengths, money columns for prices and date columns for most dates.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class SybefenCurrentConfiguration : IEntityTypeConfiguration<SybefenCurrent>
{
    public void Configure(EntityTypeBuilder<SybefenCurrent> entity)
    {
        // The same SKU may appear once per RSC. SKU 100 with RSC A01 and SKU 100 with RSC B02 are
        // two rows, but a second row for SKU 100 and A01 is a duplicate key.
        entity.HasKey(e => new { e.Sku, e.Rsc });
        entity.ToTable("Sybefen_Current");
        entity.Property(e => e.Sku).HasMaxLength(25).HasColumnName("SKU");
        // RSC allows three characters here, while ParentRSC allows five.
        entity.Property(e => e.Rsc).HasMaxLength(3).HasColumnName("RSC");
        entity.Property(e => e.Description).HasMaxLength(85);
        // money is SQL Server's fixed-point currency type with four decimal places.
        entity.Property(e => e.SybefenRetail).HasColumnType("money");
        entity.Property(e => e.Level1).HasColumnType("money");
        entity.Property(e => e.Level2).HasColumnType("money");
        entity.Property(e => e.VendorNumber).HasMaxLength(10);
        // Allows 60 characters, while VendorName in SybefenCatalogRecords allows 50.
        entity.Property(e => e.VendorName).HasMaxLength(60);
        entity.Property(e => e.Department).HasMaxLength(10).HasColumnName("Dept");
        entity.Property(e => e.MC).HasMaxLength(10);
        entity.Property(e => e.PG).HasMaxLength(5);
        entity.Property(e => e.PrivateLabel).HasMaxLength(1);
        entity.Property(e => e.PricingStrategy).HasMaxLength(5).HasColumnName("PS");
        entity.Property(e => e.VC).HasMaxLength(2);
        entity.Property(e => e.Conv).HasMaxLength(8);
        entity.Property(e => e.Nbr).HasMaxLength(8);
        entity.Property(e => e.Sup).HasMaxLength(8);
        entity.Property(e => e.Ult).HasMaxLength(8);
        entity.Property(e => e.MfgNumber).HasMaxLength(24);
        // date keeps only the calendar day, while DeleteDate uses datetime and also keeps the
        // time.
        entity.Property(e => e.CreateDate).HasColumnType("date");
        entity.Property(e => e.LastUpdate).HasColumnType("date");
        entity.Property(e => e.LastPriceChange).HasColumnType("date");
        entity.Property(e => e.ParentRSC).HasMaxLength(5);
        entity.Property(e => e.MSUChangeDate).HasColumnType("date");
        entity.Property(e => e.MSURetail).HasColumnType("money");
        entity.Property(e => e.MSURetailPrior).HasColumnType("money");
        // The New columns hold pending prices alongside the current SybefenRetail, Level1 and Level2.
        entity.Property(e => e.SybefenRetailNew).HasColumnType("money");
        entity.Property(e => e.Level1New).HasColumnType("money");
        entity.Property(e => e.Level2New).HasColumnType("money");
        entity.Property(e => e.DiscontinuedDate).HasColumnType("date");
        // Gives a fixed eight-byte column, as in SybefenCatalogRecords.
        entity.Property(e => e.RowVersion).IsFixedLength().HasMaxLength(8).HasColumnName("ROWVERSION");
        entity.Property(e => e.DeleteDate).HasColumnType("datetime");
    }
}
