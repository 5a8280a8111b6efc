/*
 * Maps the MMVendorData entity onto the MMVendorData table for Entity Framework Core, which calls
 * Configure when this configuration is applied while building the model. Configure sets the key,
 * the table name and per-column facets: string lengths, SQL Server types such as money and
 * decimal, and column names where the database name differs from the property name. Properties it
 * does not mention keep EF Core's conventional name and type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Data.Entities.Configurations;

public class MMVendorDataConfiguration : IEntityTypeConfiguration<MMVendorData>
{
    public void Configure(EntityTypeBuilder<MMVendorData> entity)
    {
        // The key is composite, so a row is identified by Vendor, Rsc and Sku together and the
        // same SKU may appear once for each vendor and RSC pair; the order inside the anonymous
        // type sets the column order of the primary key, so reordering it changes the generated
        // key.
        entity.HasKey(e => new { e.Vendor, e.Rsc, e.Sku });

        entity.ToTable("MMVendorData");

        // Rsc and Sku are key columns, so these lengths also bound the key; the database rejects a
        // value longer than 3 or 25 characters on save rather than storing part of it.
        entity.Property(e => e.Rsc)
            .HasMaxLength(3)
            .HasColumnName("RSC");
        entity.Property(e => e.Sku)
            .HasMaxLength(25)
            .HasColumnName("SKU");
        // money columns keep four decimal places, so a price such as 19.99 is stored exactly while
        // a computed 3.33333 is held as 3.3333.
        entity.Property(e => e.SybefenSybefenRetailNew)
            .HasColumnType("money")
            .HasColumnName("Sybefen_SybefenRetailNew");
        entity.Property(e => e.SybefenConv)
            .HasMaxLength(8)
            .HasColumnName("Sybefen_Conv");
        // No length or type is given for these three, so their SQL types come from the provider's
        // defaults for the property's CLR type and only the column name is fixed here.
        entity.Property(e => e.SybefenKvcsku).HasColumnName("Sybefen_KVCSku");
        entity.Property(e => e.SybefenKvisku).HasColumnName("Sybefen_KVISku");
        entity.Property(e => e.SybefenMsuchangeDate).HasColumnName("Sybefen_MSUChangeDate");
        entity.Property(e => e.SybefenMsuretail)
            .HasColumnType("money")
            .HasColumnName("Sybefen_MSURetail");
        entity.Property(e => e.SybefenMsuretailPrior)
            .HasColumnType("money")
            .HasColumnName("Sybefen_MSURetailPrior");
        entity.Property(e => e.SybefenNbr)
            .HasMaxLength(8)
            .HasColumnName("Sybefen_Nbr");
        entity.Property(e => e.SybefenSup)
            .HasMaxLength(8)
            .HasColumnName("Sybefen_Sup");
        entity.Property(e => e.SybefenUlt)
            .HasMaxLength(8)
            .HasColumnName("Sybefen_Ult");
        // Without HasColumnName, Class, Dept and Description keep column names equal to their
        // property names.
        entity.Property(e => e.Class).HasMaxLength(10);
        entity.Property(e => e.Dept).HasMaxLength(10);
        entity.Property(e => e.Description).HasMaxLength(85);
        entity.Property(e => e.DravezaClassic3Cost)
            .HasColumnType("money")
            .HasColumnName("DRAVEZA_Classic3Cost");
        // The three multipliers get only a column name; their types follow convention.
        entity.Property(e => e.DravezaMult1).HasColumnName("DRAVEZA_Mult1");
        entity.Property(e => e.DravezaMult2).HasColumnName("DRAVEZA_Mult2");
        entity.Property(e => e.DravezaMult3).HasColumnName("DRAVEZA_Mult3");
        entity.Property(e => e.DravezaPar1cost)
            .HasColumnType("money")
            .HasColumnName("DRAVEZA_PAR1Cost");
        // A single-character column, so every status code must be one character; the two
        // substitute-item columns below allow six.
        entity.Property(e => e.DravezaStatusCode)
            .HasMaxLength(1)
            .HasColumnName("DRAVEZA_StatusCode");
        entity.Property(e => e.DravezaSubstituteItem)
            .HasMaxLength(6)
            .HasColumnName("DRAVEZA_SubstituteItem");
        entity.Property(e => e.DravezaSubstituteItem2)
            .HasMaxLength(6)
            .HasColumnName("DRAVEZA_SubstituteItem2");
        // decimal(3, 1) holds three digits with one after the point, so these margins fit between
        // -99.9 and 99.9, and a value of 100 or more does not fit the column.
        entity.Property(e => e.DravezaSuggClassicMargin)
            .HasColumnType("decimal(3, 1)")
            .HasColumnName("DRAVEZA_SuggClassicMargin");
        entity.Property(e => e.DravezaSuggParmargin)
            .HasColumnType("decimal(3, 1)")
            .HasColumnName("DRAVEZA_SuggPARMargin");
        entity.Property(e => e.DravezaSuggVisionMargin)
            .HasColumnType("decimal(3, 1)")
            .HasColumnName("DRAVEZA_SuggVisionMargin");
        entity.Property(e => e.DravezaSuggestedRetail)
            .HasColumnType("money")
            .HasColumnName("DRAVEZA_SuggestedRetail");
        // Each taxonomy code is capped at five characters and its description at fifty.
        entity.Property(e => e.DravezaTaxonomy1)
            .HasMaxLength(5)
            .HasColumnName("DRAVEZA_Taxonomy1");
        entity.Property(e => e.DravezaTaxonomy1Desc)
            .HasMaxLength(50)
            .HasColumnName("DRAVEZA_Taxonomy1Desc");
        entity.Property(e => e.DravezaTaxonomy2)
            .HasMaxLength(5)
            .HasColumnName("DRAVEZA_Taxonomy2");
        entity.Property(e => e.DravezaTaxonomy2Desc)
            .HasMaxLength(50)
            .HasColumnName("DRAVEZA_Taxonomy2Desc");
        entity.Property(e => e.DravezaTaxonomy3)
            .HasMaxLength(5)
            .HasColumnName("DRAVEZA_Taxonomy3");
        entity.Property(e => e.DravezaTaxonomy3Desc)
            .HasMaxLength(50)
            .HasColumnName("DRAVEZA_Taxonomy3Desc");
        entity.Property(e => e.DravezaTaxonomy4)
            .HasMaxLength(5)
            .HasColumnName("DRAVEZA_Taxonomy4");
        entity.Property(e => e.DravezaTaxonomy4Desc)
            .HasMaxLength(50)
            .HasColumnName("DRAVEZA_Taxonomy4Desc");
        entity.Property(e => e.DravezaVision1Cost)
            .HasColumnType("money")
            .HasColumnName("DRAVEZA_Vision1Cost");
        // Dom, Rdom and Ru map to all-uppercase column names, with types left to convention.
        entity.Property(e => e.Dom).HasColumnName("DOM");
        // Level1 through Level5 are money columns whose names match their properties.
        entity.Property(e => e.Level1).HasColumnType("money");
        entity.Property(e => e.Level2).HasColumnType("money");
        entity.Property(e => e.Level3).HasColumnType("money");
        entity.Property(e => e.Level4).HasColumnType("money");
        entity.Property(e => e.Level5).HasColumnType("money");
        entity.Property(e => e.MfgNumber).HasMaxLength(35);
        entity.Property(e => e.PricingStrategy).HasMaxLength(5);
        entity.Property(e => e.PrivateLabel).HasMaxLength(1);
        entity.Property(e => e.ProductGroup).HasMaxLength(5);
        entity.Property(e => e.Rdom).HasColumnName("RDOM");
        entity.Property(e => e.Retail).HasColumnType("money");
        entity.Property(e => e.Ru).HasColumnName("RU");
        entity.Property(e => e.VelocityCode).HasMaxLength(2);
        entity.Property(e => e.VendorName).HasMaxLength(50);
        // VendorNumber is a separate ten-character column, distinct from the Vendor key column.
        entity.Property(e => e.VendorNumber).HasMaxLength(10);
    }
}
