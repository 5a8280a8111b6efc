/*
 * Maps the entity types to tables in the main database through EF Core: each DbSet exposes one
 * table, and OnModelCreating sets table names, column details and keys, most of them composite.
 * Provider and connection settings come in through the constructor options. Types that
 * OnModelCreating does not configure get their table names and keys from EF Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.EpicorCompass;

namespace AlveTro.DataContexts;
public class mainDBDataContext : DbContext {
    /// <summary>
    /// The options, including provider and connection string, are built by the caller, usually
    /// through dependency injection.
    /// </summary>
    public mainDBDataContext(DbContextOptions<mainDBDataContext> options)
        : base(options) { }

    /// <summary>
    /// This set, Compass_STs, CompassStores and StoreManagerInfo have no entry in OnModelCreating,
    /// so EF Core conventions decide their tables and keys.
    /// </summary>
    public DbSet<ST_EXT_Sql> Compass_ST_EXTs { get; set; }
    public DbSet<Compass_ST> Compass_STs { get; set; }
    public DbSet<CompassStore> CompassStores { get; set; }
    public DbSet<DRAVEZA_Cost> DRAVEZA_Costs { get; set; }
    public DbSet<LastStepTouch> LastStepTouches { get; set; }
    public DbSet<mainTable> mainTables { get; set; }
    public DbSet<MMVendorData> MMVendorData { get; set; }
    public DbSet<StoreManagerInfo> StoreManagerInfo { get; set; }
    public DbSet<PriceTable> PriceTables { get; set; }
    public DbSet<ReportOCLineItem> ReportOCLineItems { get; set; }
    public DbSet<ReportPCLineItem> ReportPCLineItems { get; set; }
    public DbSet<ReportPHLineItem> ReportPHLineItems { get; set; }
    public DbSet<Report> Reports { get; set; }
    public DbSet<RWException> RWExceptions { get; set; }
    public DbSet<SkuException> SkuExceptions { get; set; }
    public DbSet<Store> Stores { get; set; }
    public DbSet<VendorGTIN> VendorGTINs { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder) {

        // The composite key allows one row per SKU and store pair, so tracking a second entity
        // with the same pair throws.
        modelBuilder.Entity<LastStepTouch>()
            .ToTable("LastStepTouch")
            .HasKey(e => new { e.SKU, e.StoreNumber });

        modelBuilder.Entity<DRAVEZA_Cost>()
            .ToTable("DRAVEZA_Costs")
            .HasKey(e => new { e.SKU, e.StoreNumber });

        // With StrategyName in the key, the same SKU and store can hold one exception per
        // strategy.
        modelBuilder.Entity<SkuException>()
            .ToTable("SkuExceptions")
            .HasKey(e => new {
                e.StrategyName,
                e.SKU, e.StoreNumber
            });

        modelBuilder.Entity<RWException>()
            .ToTable("RWExceptions")
            .HasKey(e => new {
                e.StrategyName,
                e.SKU, e.StoreNumber
            });

        modelBuilder.Entity<Store>()
            .ToTable("Store")
            .HasKey(e => e.Id);

        modelBuilder.Entity<MMVendorData>()
            .ToTable("MMVendorData")
            .HasKey(e => new { e.Vendor, e.RSC, e.SKU });

        modelBuilder.Entity<VendorGTIN>()
            .ToTable("VendorGTIN")
            .HasKey(e => new { e.Vendor, e.Sku, e.GTIN });

        // No HasKey here, so convention makes Id the key, stored in the column "ID".
        modelBuilder.Entity<mainTable>()
            .ToTable("mainTable")
            .Property(e => e.Id)
            .HasColumnName("ID");

        // ChangeDate in the key keeps one price row per store, SKU and change date, giving a price
        // history.
        modelBuilder.Entity<PriceTable>()
            .ToTable("PriceTable")
            .HasKey(e => new { e.StoreNumber, e.SKU, e.ChangeDate });

        modelBuilder.Entity<PriceTable>()
            .Property(e => e.StoreNumber)
            .HasMaxLength(10);

        modelBuilder.Entity<PriceTable>()
            .Property(e => e.SKU)
            .HasMaxLength(25)
            .HasColumnName("SKU");

        // Stores CurrentPrice in the SQL Server money type.
        modelBuilder.Entity<PriceTable>()
            .Property(e => e.CurrentPrice)
            .HasColumnType("money");

        // An anonymous type with one member works the same as a simple key on filekey.
        modelBuilder.Entity<Report>()
            .ToTable("Reports")
            .HasKey(e => new {
                e.filekey,
            });

        modelBuilder.Entity<ReportOCLineItem>()
            .ToTable("ReportOCLineItem")
            .HasKey(e => new {
                e.lineitemkeyOC,
            });

        modelBuilder.Entity<ReportPCLineItem>()
            .ToTable("ReportPCLineItem")
            .HasKey(e => new {
                e.lineitemkeyPC,
            });

        modelBuilder.Entity<ReportPHLineItem>()
            .ToTable("ReportPHLineItem")
            .HasKey(e => new {
                e.lineitemkeyPH,
            });
    }
}
