/*
 * Maps the catalog record entity onto the DRAVEZACatalogRecords table for Entity Framework Core.
 * It sets a two-part key, a separate index on RSCNum, and a width or SQL type for each listed
 * column. Entity Framework calls Configure once while it builds the model, so these rules shape
 * the generated SQL and migrations rather than running for each row. String lengths set column
 * widths, but Entity Framework does not check them on save, so an over-long value is refused by
 * the database at SaveChanges.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

/// <summary>
/// Entity Framework configuration for DRAVEZACatalogRecord entity
/// </summary>
public class DRAVEZACatalogRecordConfiguration : IEntityTypeConfiguration<DRAVEZACatalogRecord>
{
    /// <summary>
    /// Each entity.Property call returns a builder for one column, and the chained call sets its
    /// width or SQL type; properties not named here keep Entity Framework's conventional mapping.
    /// </summary>
    public void Configure(EntityTypeBuilder<DRAVEZACatalogRecord> entity)
    {
        // Primary Key
        entity.HasKey(e => new { e.SKUNum, e.RSCNum });

        // Table name
        entity.ToTable("DRAVEZACatalogRecords");

        // Indexes matching actual database
        entity.HasIndex(e => e.RSCNum, "IX_DRAVEZACatalogRecords_RSCNum");

        // String column lengths
        entity.Property(e => e.SKUNum)
            .HasMaxLength(6);

        // RSCNum is the second part of the key, so one SKUNum can appear once for each
        // two-character RSCNum value. The key index is ordered by SKUNum first, so the separate
        // RSCNum index serves lookups by RSCNum alone.
        entity.Property(e => e.RSCNum)
            .HasMaxLength(2);

        // Fourteen characters fits the longest GTIN form, and since no fixed length is set,
        // shorter codes are stored without padding.
        entity.Property(e => e.ProductCodeGTIN)
            .HasMaxLength(14);

        entity.Property(e => e.ManufacturerPart)
            .HasMaxLength(24);

        // DateTime columns
        entity.Property(e => e.CreateTimeStamp)
            .HasColumnType("datetime2");

        // LoadDate and the other datetime2 columns here have a wider range and finer precision
        // than datetime, so dates before 1753 are accepted.
        entity.Property(e => e.LoadDate)
            .HasColumnType("datetime2");

        entity.Property(e => e.Description)
            .HasMaxLength(30);

        entity.Property(e => e.VendorNum)
            .HasMaxLength(4);

        entity.Property(e => e.VendorName)
            .HasMaxLength(20);

        entity.Property(e => e.Department)
            .HasMaxLength(2);

        entity.Property(e => e.FineLineClassCode)
            .HasMaxLength(4);

        entity.Property(e => e.CatalogPage)
            .HasMaxLength(6);

        // Columns with a maximum length of 1 hold exactly one character or are empty; a longer
        // value fails at save time.
        entity.Property(e => e.MbrCostoption)
            .HasMaxLength(1);

        // Decimal columns with precision
        entity.Property(e => e.Classic3Cost)
            .HasColumnType("decimal(19,4)");

        // All cost and retail amounts share decimal(19,4), which allows up to 15 digits before the
        // point and 4 after, so a value such as 12.34567 loses its fifth decimal place when
        // stored.
        entity.Property(e => e.Classic2Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.Classic1Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.Vision3Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.Vision2Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.Vision1Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.PAR3Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.PAR2Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.PAR1Cost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.DropShipCost)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.RetailMember)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.SuggestedRetail)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.SuggAuxRetail)
            .HasColumnType("decimal(19,4)");

        entity.Property(e => e.Unit)
            .HasMaxLength(7);

        entity.Property(e => e.IMCSAuxSwithc)
            .HasMaxLength(1);

        entity.Property(e => e.AuxUnit)
            .HasMaxLength(2);

        // Margins use decimal(5,2), with three digits before the point and two after, so the
        // largest storable value is 999.99 and a margin of 1000 overflows on save.
        entity.Property(e => e.GrossMargin)
            .HasColumnType("decimal(5,2)");

        entity.Property(e => e.SuggAuxMargin)
            .HasColumnType("decimal(5,2)");

        entity.Property(e => e.SuggClassicMargin)
            .HasColumnType("decimal(5,2)");

        entity.Property(e => e.SuggVisionMargin)
            .HasColumnType("decimal(5,2)");

        entity.Property(e => e.SuggPARMargin)
            .HasColumnType("decimal(5,2)");

        entity.Property(e => e.MCSMarginCode)
            .HasMaxLength(3);

        // SubstituteItem and SubstituteItem2 are six characters wide, the same width as the SKUNum
        // key column.
        entity.Property(e => e.SubstituteItem)
            .HasMaxLength(6);

        entity.Property(e => e.SubstituteItem2)
            .HasMaxLength(6);

        entity.Property(e => e.ItemTypeSwitch)
            .HasMaxLength(1);

        entity.Property(e => e.NewItemIndicator)
            .HasMaxLength(1);

        entity.Property(e => e.StatusCode)
            .HasMaxLength(1);

        entity.Property(e => e.PromoStatusCode)
            .HasMaxLength(1);

        entity.Property(e => e.KeyItemCode)
            .HasMaxLength(1);

        entity.Property(e => e.IMCSDBLCCode)
            .HasMaxLength(1);

        entity.Property(e => e.GTINBarCodePkgSwitch)
            .HasMaxLength(1);

        entity.Property(e => e.CountryOfOrigin)
            .HasMaxLength(3);

        entity.Property(e => e.ReturnGoodsCode)
            .HasMaxLength(1);

        entity.Property(e => e.MbrSlowMovingItem)
            .HasMaxLength(1);

        entity.Property(e => e.UPSSwitch)
            .HasMaxLength(1);

        entity.Property(e => e.CentralStockSwitch)
            .HasMaxLength(1);

        // CSPrimaryRSC and CSSecondaryRSC are two characters wide, the same width as the RSCNum
        // key column.
        entity.Property(e => e.CSPrimaryRSC)
            .HasMaxLength(2);

        entity.Property(e => e.CSSecondaryRSC)
            .HasMaxLength(2);

        entity.Property(e => e.MaxQtySwitch)
            .HasMaxLength(1);

        entity.Property(e => e.LastUpdate)
            .HasColumnType("datetime2");

        entity.Property(e => e.CreateDate)
            .HasColumnType("datetime2");

        entity.Property(e => e.DiscontinuedDate)
            .HasColumnType("datetime2");

        entity.Property(e => e.LastPriceChange)
            .HasColumnType("datetime2");

        entity.Property(e => e.PrivateLabel)
            .HasMaxLength(1);

        entity.Property(e => e.PrivateLabelDesc)
            .HasMaxLength(25);

        entity.Property(e => e.ProductClassificationDept)
            .HasMaxLength(4);

        entity.Property(e => e.ProductGroup)
            .HasMaxLength(4);

        entity.Property(e => e.DRAVEZA404)
            .HasMaxLength(1);

        entity.Property(e => e.DRAVEZA405)
            .HasMaxLength(1);

        entity.Property(e => e.PriceCode)
            .HasMaxLength(1);

        entity.Property(e => e.DeleteDate)
            .HasColumnType("datetime2");

        // RowVersion maps to a fixed-length column of 8, and its database name is given explicitly
        // as ROWVERSION.
        entity.Property(e => e.RowVersion)
            .IsFixedLength()
            .HasMaxLength(8)
            .HasColumnName("ROWVERSION");
    }
}
