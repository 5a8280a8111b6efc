using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Data
{
    public class AlveTroDbContext : DbContext
    {
        private readonly ISchemaConfig schemaConfig;

        /// <summary>
        /// schemaConfig decides which entities enter the model and must not be null, since
        /// OnModelCreating reads it.
        /// </summary>
        public AlveTroDbContext(
            DbContextOptions<AlveTroDbContext> options,
            ISchemaConfig schemaConfig)
            : base(options)
        {
            this.schemaConfig = schemaConfig;
        }

        /// <summary>
        /// Builds the model from configuration classes found in this assembly, filtered by the
        /// schema config allow-list.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Get all IEntityTypeConfiguration<T> implementations
            var configurationTypes = typeof(AlveTroDbContext).Assembly
                .GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract &&
                    t.GetInterfaces().Any(i =>
                        i.IsGenericType &&
                        i.GetGenericTypeDefinition() == typeof(IEntityTypeConfiguration<>)))
                .ToList();

            // Read once per model build; the model is cached per context type, so later changes to
            // the list are not seen.
            var includedEntitiesSet = schemaConfig.GetIncludedEntities();

            foreach (var configurationType in configurationTypes)
            {
                // Get the entity type from the configuration's interface
                var configInterface = configurationType
                    .GetInterfaces()
                    .First(i => i.IsGenericType &&
                           i.GetGenericTypeDefinition() == typeof(IEntityTypeConfiguration<>));

                // Matching uses the short type name, so two entities with the same name in
                // different namespaces cannot be told apart.
                var entityType = configInterface.GenericTypeArguments[0];

                if (includedEntitiesSet.Contains(entityType.Name))
                {
                    // entity allowed in this mode → apply its configuration
                    dynamic configuration = Activator.CreateInstance(configurationType)!;
                    modelBuilder.ApplyConfiguration(configuration);
                }
                else
                {
                    // Ignoring drops the entity and its relationships from the model, so no table
                    // or migration is produced for it.
                    modelBuilder.Ignore(entityType);
                }
            }
        }

        /// <summary>
        /// A DbSet for an entity left off the allow-list may still be discovered by convention;
        /// entities whose configuration class was ignored cannot be queried.
        /// </summary>
        public virtual DbSet<About> Abouts { get; set; }

        public virtual DbSet<ApplicationSetting> ApplicationSettings { get; set; }

        public virtual DbSet<SybefenCatalogRecord> SybefenCatalogRecords { get; set; }

        public virtual DbSet<SybefenPlanogramRecord> SybefenPlanogramRecords { get; set; }

        public virtual DbSet<SybefenZoneRecord> SybefenZoneRecords { get; set; }

        public virtual DbSet<SybefenStoreDepartmentZoneRecord> SybefenStoreDepartmentZoneRecords { get; set; }

        public virtual DbSet<SybefenTaxonomyRecord> SybefenTaxonomyRecords { get; set; }

        public virtual DbSet<SybefenMappPricingRecord> SybefenMappPricingRecords { get; set; }

        public virtual DbSet<CostBreak> CostBreaks { get; set; }

        public virtual DbSet<CostBreakDetail> CostBreakDetails { get; set; }

        public virtual DbSet<DRAVEZAMailboxItemPricing> DibmailBoxItemPricings { get; set; }

        public virtual DbSet<GlobalFileConfig> GlobalFileConfigs { get; set; }

        public virtual DbSet<ImportProcessing> ImportProcessings { get; set; }

        public virtual DbSet<MainTable> MainTables { get; set; }

        public virtual DbSet<MarginAnalysis> Marginalyses { get; set; }

        public virtual DbSet<MinimumMargin> MinimumMargins { get; set; }

        public virtual DbSet<MMVendorData> MmvendorData { get; set; }

        public virtual DbSet<PriceTable> PriceTables { get; set; }

        public virtual DbSet<PricingStrategy> PricingStrategies { get; set; }

        public virtual DbSet<PricingStrategyStep> PricingStrategySteps { get; set; }

        public virtual DbSet<PricingStrategySkuLevelException> PricingStrategySkuLevelExceptions { get; set; }

        public virtual DbSet<PricingStrategyCustomGroup> PricingStrategyCustomGroups { get; set; }

        public virtual DbSet<PricingStrategyCustomGroupSku> PricingStrategyCustomGroupSkus { get; set; }

        public virtual DbSet<RoundingIgnoreWholeDollarRule> RoundingIgnoreWholeDollarRules { get; set; }

        public virtual DbSet<RoundingIncrementRule> RoundingIncrementRules { get; set; }

        public virtual DbSet<RoundingLeftRule> RoundingLeftRules { get; set; }

        public virtual DbSet<RoundingLeftValue> RoundingLeftValues { get; set; }

        public virtual DbSet<RoundingPoint> RoundingPoints { get; set; }

        public virtual DbSet<RoundingRangeRule> RoundingRangeRules { get; set; }

        public virtual DbSet<RoundingRightRule> RoundingRightRules { get; set; }

        public virtual DbSet<RoundingRightValue> RoundingRightValues { get; set; }

        public virtual DbSet<RoundingRollbackRule> RoundingRollbackRules { get; set; }

        public virtual DbSet<RoundingScheme> RoundingSchemes { get; set; }

        public virtual DbSet<RoundingSchemeLegacy> RoundingSchemeLegacys { get; set; }

        public virtual DbSet<RoundingSchemeLegacyDetail> RoundingSchemeLegacyDetails { get; set; }

        public virtual DbSet<Rsc> Rscs { get; set; }

        public virtual DbSet<Vendor> Vendors { get; set; }

        public virtual DbSet<SelectionList> SelectionLists { get; set; }

        public virtual DbSet<SqlTimeout> SqlTimeouts { get; set; }

        public virtual DbSet<Store> Stores { get; set; }

        public virtual DbSet<StoreGroup> StoreGroups { get; set; }

        public virtual DbSet<StoreGroupDetail> StoreGroupDetails { get; set; }

        public virtual DbSet<VendorGTIN> VendorGTINs { get; set; }
    }
}
