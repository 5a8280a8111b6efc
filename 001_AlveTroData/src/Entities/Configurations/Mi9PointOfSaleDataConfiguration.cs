/*
 * Maps the Mi9PointOfSaleData entity onto its database table through the Entity Framework Core
 * fluent API, and EF Core applies it while it builds the model. Configure sets a two-column
 * primary key and two named secondary indexes. It then gives each configured property a length
 * limit, an SQL type or an explicit column name. Any property not listed here keeps EF Core's
 * conventions for its type and name.
 */
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlveTro.Data.Entities.Configurations;

public class Mi9PointOfSaleDataConfiguration : IEntityTypeConfiguration<Mi9PointOfSaleData>
{
    public void Configure(EntityTypeBuilder<Mi9PointOfSaleData> entity)
    {
        // The key holds one row per store per SKU, so the same SKU in two stores gives two rows,
        // and saving a second row with the same pair fails. StoreNumber comes first in the key, so
        // the key index helps lookups by store but not lookups by SKU alone.
        entity.HasKey(e => new { e.StoreNumber, e.Sku });

        // Named index on SybefenSku for lookups by that code; the name is fixed so migrations stay
        // stable if the property is renamed.
        entity.HasIndex(e => e.SybefenSku, "IX_Mi9PointOfSaleData_SybefenSku");

        // Names the index on LastUpdate so that queries filtering or ordering rows by their update
        // time can use it.
        entity.HasIndex(e => e.LastUpdate, "IX_Mi9PointOfSaleData_LastUpdate");

        // EF Core does not check max lengths before saving; a longer value reaches the database
        // and the insert or update fails there. Bounded lengths also keep both key columns
        // indexable.
        entity.Property(e => e.StoreNumber).HasMaxLength(10);
        // The property is Sku but the column is named SKU. Its 25-character limit matches
        // SybefenSku and Upc.
        entity.Property(e => e.Sku)
            .HasMaxLength(25)
            .HasColumnName("SKU");
        entity.Property(e => e.SybefenDiscovery).HasMaxLength(50);
        entity.Property(e => e.SybefenSku).HasMaxLength(25);
        entity.Property(e => e.AltSku)
            .HasMaxLength(50)
            .HasColumnName("AltSKU");
        // HasColumnName is needed only where the stored name differs from the property name, here
        // in casing.
        entity.Property(e => e.Avendor)
            .HasMaxLength(50)
            .HasColumnName("AVendor");
        // decimal(18, 2) stores 18 digits, two of them after the point. That allows values up to
        // 9999999999999999.99, and every money and quantity column here uses the same type.
        entity.Property(e => e.Avgcost)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("AVGCost");
        entity.Property(e => e.Buyer).HasMaxLength(50);
        entity.Property(e => e.Class).HasMaxLength(50);
        entity.Property(e => e.Comp1).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp2).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp3).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp4).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp5).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.CompA).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.CompMemo).HasMaxLength(50);
        // The column name is all lowercase, unlike the property. The SQL datetime type cannot hold
        // dates before 1753 and stores times to about a 3 ms step.
        entity.Property(e => e.Createdate)
            .HasColumnType("datetime")
            .HasColumnName("createdate");
        entity.Property(e => e.CurrentPrice).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Department).HasMaxLength(50);
        entity.Property(e => e.Description).HasMaxLength(100);
        entity.Property(e => e.DiscontinuedDate).HasColumnType("datetime");
        entity.Property(e => e.DiscoveryC).HasMaxLength(50);
        entity.Property(e => e.DiscoveryN).HasMaxLength(50);
        entity.Property(e => e.DiscoveryS).HasMaxLength(50);
        entity.Property(e => e.DiscoveryU).HasMaxLength(50);
        entity.Property(e => e.FuturePrice).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.FuturePriceLevel2).HasColumnType("decimal(18, 2)");
        // Each future price level has its own datetime column next to its decimal amount.
        entity.Property(e => e.FuturePriceLevel2Date).HasColumnType("datetime");
        entity.Property(e => e.FuturePriceMain).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.FuturePriceMainDate).HasColumnType("datetime");
        entity.Property(e => e.Hdlchg)
            .HasMaxLength(50)
            .HasColumnName("HDLChg");
        // History1 to History12 are listed in text order, 1, 10, 11, 12, 2 and on, and the order
        // of these calls has no effect on the model.
        entity.Property(e => e.History1).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History10).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History11).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History12).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History2).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History3).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History4).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History5).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History6).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History7).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History8).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.History9).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.ItemWeight).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.LastPriceChange).HasColumnType("datetime");
        // The column name changes only the casing of the property name, LastSChange against
        // LastSchange.
        entity.Property(e => e.LastSchange)
            .HasColumnType("datetime")
            .HasColumnName("LastSChange");
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.LastVchange)
            .HasColumnType("datetime")
            .HasColumnName("LastVChange");
        // Level5 is configured on its own, next to Level5Zone, as its own decimal column.
        entity.Property(e => e.Level1Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level2Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level3Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level4Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level5).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level5Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Location).HasMaxLength(50);
        entity.Property(e => e.MemberMargin).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.MemberRetail).HasColumnType("decimal(18, 2)");
        // MfgNumber is limited to 24 characters, not the 25 or 50 used for most codes here.
        entity.Property(e => e.MfgNumber).HasMaxLength(24);
        entity.Property(e => e.Mi9Team).HasMaxLength(25);
        entity.Property(e => e.OnHand).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.OrderMultiple).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.OrderMultipleSku)
            .HasMaxLength(50)
            .HasColumnName("OrderMultipleSKU");
        // The stored name adds an underscore: property PVendor maps to column P_Vendor.
        entity.Property(e => e.PVendor)
            .HasMaxLength(50)
            .HasColumnName("P_Vendor");
        entity.Property(e => e.PersonalSku)
            .HasMaxLength(50)
            .HasColumnName("PersonalSKU");
        entity.Property(e => e.Planogram).HasMaxLength(50);
        // The short limits on PricingStrategy here and on VelocityCode and WeightUnit below mean
        // short codes only; longer text fails on save.
        entity.Property(e => e.PricingStrategy).HasMaxLength(5);
        entity.Property(e => e.PrimeVendor).HasMaxLength(50);
        entity.Property(e => e.ProductGroup).HasMaxLength(50);
        entity.Property(e => e.ProductStatus).HasMaxLength(50);
        entity.Property(e => e.Retail).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.RetailLevel1).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.RetailLevel2).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.RetailLevel3).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.RetailLevel4).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.RetailZone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.StoreType).HasMaxLength(25);
        // TaxRate uses two decimal places like the money columns, so a rate with more decimals
        // cannot be stored exactly.
        entity.Property(e => e.TaxRate).HasColumnType("decimal(18, 2)");
        // Upc is stored in a column named UPC with a 25-character limit.
        entity.Property(e => e.Upc)
            .HasMaxLength(25)
            .HasColumnName("UPC");
        // The user-defined text fields UserE1 to UserE5, UserO, UserP and UserS each allow 50
        // characters.
        entity.Property(e => e.UserE1).HasMaxLength(50);
        entity.Property(e => e.UserE2).HasMaxLength(50);
        entity.Property(e => e.UserE3).HasMaxLength(50);
        entity.Property(e => e.UserE4).HasMaxLength(50);
        entity.Property(e => e.UserE5).HasMaxLength(50);
        entity.Property(e => e.UserO).HasMaxLength(50);
        entity.Property(e => e.UserP).HasMaxLength(50);
        entity.Property(e => e.UserS).HasMaxLength(50);
        entity.Property(e => e.VelocityCode).HasMaxLength(2);
        entity.Property(e => e.Vendor).HasMaxLength(50);
        entity.Property(e => e.VendorName).HasMaxLength(50);
        // VendorNumber allows only 10 characters, while Vendor, VendorName and VendorOwner allow
        // 50.
        entity.Property(e => e.VendorNumber).HasMaxLength(10);
        entity.Property(e => e.VendorOwner).HasMaxLength(50);
        entity.Property(e => e.WeightUnit).HasMaxLength(5);
    }
}
