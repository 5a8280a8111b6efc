/*
 * Maps the MainTable entity onto a relational table named mainTable using the EF Core Fluent API.
 * It names the table, adds one non-unique index on StoreNumber, and then sets each property's
 * column name, maximum string length or exact store type. EF Core runs Configure once while it
 * builds the model, so these settings shape migrations, generated SQL and query translation but
 * run no code per row. The calls are independent of each other and their order does not matter.
 * Any mapping not stated here falls back to EF conventions or to attributes on the model class.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Data.Entities.Configurations;

/// <summary>
/// As an IEntityTypeConfiguration&lt;MainTable&gt;, the class only takes effect once the context
/// applies it, for example through ApplyConfiguration or ApplyConfigurationsFromAssembly in
/// OnModelCreating; without that, none of these names, lengths or types reach the model.
/// </summary>
public class MainTableConfiguration : IEntityTypeConfiguration<MainTable>
{
    /// <summary>
    /// Each entity.Property call returns the builder for one property, so calling it again for the
    /// same property adds to or overrides that property's earlier settings rather than creating a
    /// second column.
    /// </summary>
    public void Configure(EntityTypeBuilder<MainTable> entity)
    {
        // The explicit name replaces the convention, which would otherwise take the table name
        // from the DbSet property or the class name; queries and migrations depend on the exact
        // spelling mainTable.
        entity.ToTable("mainTable");

        // Only an index name is given and IsUnique is not called, so many rows may share a store
        // number. Migrations use this name to create, rename or drop the index, so changing it
        // alters the schema.
        entity.HasIndex(e => e.StoreNumber, "RSIX_mainTable_StoreNumber");

        // Only the column name is set here. No HasKey call appears, so whether Id is the key comes
        // from EF convention or the model class, and its store type follows the property's CLR
        // type.
        entity.Property(e => e.Id).HasColumnName("ID");
        // decimal(18, 2) keeps 18 significant digits with two after the point. The largest
        // magnitude is therefore 9999999999999999.99, and an amount such as 4.125 cannot be stored
        // exactly. The same type recurs for many columns below.
        entity.Property(e => e.SybefenSybefenRetailNew)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("Sybefen_SybefenRetailNew");
        // HasMaxLength(8) sets the string column's length in the schema. EF does not shorten
        // longer values itself, so a value over eight characters is sent to the database unchanged
        // on save.
        entity.Property(e => e.SybefenConv)
            .HasMaxLength(8)
            .HasColumnName("Sybefen_Conv");
        // No store type is given for these two, so their column types come from the properties'
        // CLR types by convention; only the column names are pinned.
        entity.Property(e => e.SybefenKvcsku).HasColumnName("Sybefen_KVCSku");
        entity.Property(e => e.SybefenKvisku).HasColumnName("Sybefen_KVISku");
        // The datetime store type is named explicitly rather than left to the provider's default
        // mapping for the property's CLR type, so the model and migrations use datetime for this
        // column.
        entity.Property(e => e.SybefenMsuchangeDate)
            .HasColumnType("datetime")
            .HasColumnName("Sybefen_MSUChangeDate");
        entity.Property(e => e.SybefenMsuretail)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("Sybefen_MSURetail");
        entity.Property(e => e.SybefenMsuretailPrior)
            .HasColumnType("decimal(18, 2)")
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
        entity.Property(e => e.AltSku)
            .HasMaxLength(50)
            .HasColumnName("AltSKU");
        entity.Property(e => e.Avendor)
            .HasMaxLength(50)
            .HasColumnName("AVendor");
        entity.Property(e => e.AverageCost).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.AverageCostGmroi)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("AverageCostGMROI");
        entity.Property(e => e.AverageCostInventoryValue).HasColumnType("decimal(18, 2)");
        // decimal(18, 4) keeps four fraction digits and 14 before the point, so 0.1235 can be
        // stored but 0.12345 cannot be stored exactly. The C1 to C5 pairs and the other Var, Dif
        // and margin columns marked decimal(18, 4) share this scale.
        entity.Property(e => e.C1cpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C1CPVar");
        entity.Property(e => e.C1fpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C1FPVar");
        entity.Property(e => e.C2cpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C2CPVar");
        entity.Property(e => e.C2fpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C2FPVar");
        entity.Property(e => e.C3cpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C3CPVar");
        entity.Property(e => e.C3fpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C3FPVar");
        entity.Property(e => e.C4cpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C4CPVar");
        entity.Property(e => e.C4fpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C4FPVar");
        entity.Property(e => e.C5cpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C5CPVar");
        entity.Property(e => e.C5fpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("C5FPVar");
        entity.Property(e => e.CexTaxRate)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("CExTaxRate");
        entity.Property(e => e.Class).HasMaxLength(50);
        entity.Property(e => e.Class2).HasMaxLength(50);
        entity.Property(e => e.Cmargin)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("CMargin");
        entity.Property(e => e.Comp1).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp2).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp3).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp4).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Comp5).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.CompA).HasMaxLength(50);
        entity.Property(e => e.CompMemo).HasMaxLength(50);
        entity.Property(e => e.CostCode)
            .HasMaxLength(20)
            .HasColumnName("costCode");
        // The column name differs from the property name in more than casing. Raw SQL must use
        // CPSybefenRetailVar while LINQ uses CpaceRetailVar, and renaming one side without the
        // other breaks the mapping.
        entity.Property(e => e.CpaceRetailVar)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("CPSybefenRetailVar");
        entity.Property(e => e.Cpfpdif)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("CPFPDif");
        entity.Property(e => e.Cpfpvar)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("CPFPVar");
        entity.Property(e => e.Cpl1var)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("CPL1Var");
        entity.Property(e => e.Cpl2var)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("CPL2Var");
        entity.Property(e => e.CreateDate).HasColumnType("datetime");
        entity.Property(e => e.CurrentPrice).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Dept).HasMaxLength(50);
        entity.Property(e => e.Dept2).HasMaxLength(50);
        entity.Property(e => e.Description).HasMaxLength(100);
        entity.Property(e => e.Description2).HasMaxLength(100);
        entity.Property(e => e.DravezaClassic3Cost)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("DRAVEZA_Classic3Cost");
        entity.Property(e => e.DravezaPar1cost)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("DRAVEZA_PAR1Cost");
        // A maximum length of 1 allows only a single character, while the two substitute-item
        // columns below allow six.
        entity.Property(e => e.DravezaStatusCode)
            .HasMaxLength(1)
            .HasColumnName("DRAVEZA_StatusCode");
        entity.Property(e => e.DravezaSubstituteItem)
            .HasMaxLength(6)
            .HasColumnName("DRAVEZA_SubstituteItem");
        entity.Property(e => e.DravezaSubstituteItem2)
            .HasMaxLength(6)
            .HasColumnName("DRAVEZA_SubstituteItem2");
        entity.Property(e => e.DravezaSuggClassicMargin)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("DRAVEZA_SuggClassicMargin");
        entity.Property(e => e.DravezaSuggParmargin)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("DRAVEZA_SuggPARMargin");
        entity.Property(e => e.DravezaSuggVisionMargin)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("DRAVEZA_SuggVisionMargin");
        entity.Property(e => e.DravezaSuggestedRetail)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("DRAVEZA_SuggestedRetail");
        // HasColumnName repeats the property name here, so it changes nothing now but keeps the
        // column name fixed if the property is later renamed.
        entity.Property(e => e.ListPrice)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("ListPrice");
        entity.Property(e => e.MfgCost)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("MfgCost");
        // The four taxonomy code columns allow five characters each and their description columns
        // fifty. Each code and description is mapped separately, so changing one leaves its
        // partner as it is.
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
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("DRAVEZA_Vision1Cost");
        entity.Property(e => e.DiscontinuedDate).HasColumnType("datetime");
        entity.Property(e => e.DiscoveryC).HasMaxLength(50);
        entity.Property(e => e.DiscoveryN).HasMaxLength(50);
        entity.Property(e => e.DiscoveryS).HasMaxLength(50);
        entity.Property(e => e.DiscoveryU).HasMaxLength(50);
        entity.Property(e => e.Dom).HasColumnName("DOM");
        entity.Property(e => e.FexTaxRate)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("FExTaxRate");
        // Migrations create this column with the exact lower-case spelling filekey; whether case
        // matters in hand-written queries depends on the database collation.
        entity.Property(e => e.Filekey).HasColumnName("filekey");
        entity.Property(e => e.Fmargin)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("FMargin");
        // Like the CP column above, this column name differs from the property name:
        // FPSybefenRetailVar in SQL, FpaceRetailVar in LINQ.
        entity.Property(e => e.FpaceRetailVar)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("FPSybefenRetailVar");
        entity.Property(e => e.Fpl1var)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("FPL1Var");
        entity.Property(e => e.Fpl2var)
            .HasColumnType("decimal(18, 4)")
            .HasColumnName("FPL2Var");
        entity.Property(e => e.FuturePrice).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.HasZonePricing).HasMaxLength(1);
        entity.Property(e => e.Hdlchg)
            .HasMaxLength(50)
            .HasColumnName("HDLChg");
        // The History calls appear in text order (0, 1, 10, 11, 12, 2 and so on) rather than
        // numeric order. Each call configures only its own property, so the order has no effect,
        // and all thirteen share decimal(18, 2).
        entity.Property(e => e.History0).HasColumnType("decimal(18, 2)");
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
        entity.Property(e => e.Impact).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.InvChg).HasMaxLength(50);
        entity.Property(e => e.ItemWeight).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Last12).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.LastPriceChange).HasColumnType("datetime");
        entity.Property(e => e.LastSchange)
            .HasMaxLength(50)
            .HasColumnName("LastSChange");
        entity.Property(e => e.LastUpdate).HasColumnType("datetime");
        entity.Property(e => e.LastVchange)
            .HasMaxLength(50)
            .HasColumnName("LastVChange");
        // Each Level property has a matching Zone property with the same decimal(18, 2) type, so
        // each pair has the same range and scale.
        entity.Property(e => e.Level1).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level1Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level2).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level2Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level3).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level3Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level4).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level4Zone).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level5).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Level5Zone).HasColumnType("decimal(18, 2)");
        // The column name lineitemkeyPH differs from the property LineitemkeyPh only in casing.
        // Only the name is set, so the type follows the CLR type.
        entity.Property(e => e.LineitemkeyPh).HasColumnName("lineitemkeyPH");
        entity.Property(e => e.Location).HasMaxLength(50);
        entity.Property(e => e.Lock).HasMaxLength(1);
        entity.Property(e => e.MemberMargin).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.MemberRetail).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.MfgNumber).HasMaxLength(24);
        entity.Property(e => e.OnHand).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.OrderMultiple).HasMaxLength(50);
        entity.Property(e => e.OrderMultipleSku)
            .HasMaxLength(50)
            .HasColumnName("OrderMultipleSKU");
        entity.Property(e => e.PersonalSku)
            .HasMaxLength(50)
            .HasColumnName("PersonalSKU");
        entity.Property(e => e.Pl)
            .HasMaxLength(50)
            .HasColumnName("PL");
        entity.Property(e => e.Plv)
            .HasColumnType("decimal(18, 2)")
            .HasColumnName("PLV");
        entity.Property(e => e.PricingStrategy).HasMaxLength(5);
        entity.Property(e => e.PrimeVendor).HasMaxLength(50);
        entity.Property(e => e.PrivateLabel).HasMaxLength(1);
        entity.Property(e => e.ProductCode).HasMaxLength(10);
        entity.Property(e => e.ProductGroup).HasMaxLength(50);
        entity.Property(e => e.ProductGroup2).HasMaxLength(50);
        // PSRule allows up to 200 characters, while PsruleHistory below has neither a length nor a
        // type set, so its column type comes from convention.
        entity.Property(e => e.Psrule)
            .HasMaxLength(200)
            .HasColumnName("PSRule");
        entity.Property(e => e.PsruleHistory).HasColumnName("PSRuleHistory");
        entity.Property(e => e.Rdom).HasColumnName("RDOM");
        entity.Property(e => e.Retail).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.RetailZone).HasColumnType("decimal(18, 2)");
        // The column name starts with a lower-case s while the property is SVelocity; the separate
        // VelocityCode column further down allows only two characters.
        entity.Property(e => e.SVelocity)
            .HasMaxLength(5)
            .HasColumnName("sVelocity");
        entity.Property(e => e.Sku)
            .HasMaxLength(25)
            .HasColumnName("SKU");
        entity.Property(e => e.StoreGroup).HasMaxLength(10);
        // This is the column indexed at the top. Its ten-character limit also bounds the index
        // key, and placing this call after HasIndex has no effect on the index.
        entity.Property(e => e.StoreNumber).HasMaxLength(10);
        // The 384-character limit is only a maximum length; IsFixedLength is not called, so the
        // column is not configured as fixed-width.
        entity.Property(e => e.Tablememberpurchases)
            .HasMaxLength(384)
            .HasColumnName("tablememberpurchases");
        entity.Property(e => e.TaxRate).HasColumnType("decimal(18, 2)");
        entity.Property(e => e.Upc)
            .HasMaxLength(25)
            .HasColumnName("UPC");
        // User1 to User5, UserE1 to UserE5 and UserM, UserO, UserP and UserS all map to
        // 50-character columns. No column name override is set, so each column takes its
        // property's name by convention.
        entity.Property(e => e.User1).HasMaxLength(50);
        entity.Property(e => e.User2).HasMaxLength(50);
        entity.Property(e => e.User3).HasMaxLength(50);
        entity.Property(e => e.User4).HasMaxLength(50);
        entity.Property(e => e.User5).HasMaxLength(50);
        entity.Property(e => e.UserE1).HasMaxLength(50);
        entity.Property(e => e.UserE2).HasMaxLength(50);
        entity.Property(e => e.UserE3).HasMaxLength(50);
        entity.Property(e => e.UserE4).HasMaxLength(50);
        entity.Property(e => e.UserE5).HasMaxLength(50);
        entity.Property(e => e.UserM).HasMaxLength(50);
        entity.Property(e => e.UserO).HasMaxLength(50);
        entity.Property(e => e.UserP).HasMaxLength(50);
        entity.Property(e => e.UserS).HasMaxLength(50);
        entity.Property(e => e.VelocityCode).HasMaxLength(2);
        entity.Property(e => e.Vendor).HasMaxLength(50);
        entity.Property(e => e.VendorName).HasMaxLength(50);
        // VendorNumber allows ten characters while Vendor, VendorName and PrimeVendor allow fifty,
        // so a value copied from those columns into this one can exceed its limit.
        entity.Property(e => e.VendorNumber).HasMaxLength(10);
        entity.Property(e => e.VendorOwned).HasMaxLength(5);
        // The method configures no key, relationship or value conversion, so those aspects of
        // MainTable come only from conventions or the model class.
        entity.Property(e => e.WeightUnit).HasMaxLength(5);
    }
}
