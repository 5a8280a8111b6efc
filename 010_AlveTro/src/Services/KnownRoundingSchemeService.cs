/*
 * Builds a fixed set of named price-rounding schemes and gives each one a name that depends on the
 * vendor. KnownRoundingScheme picks a builder for the requested KnownSchemeType, replaces the
 * builder's own name with the result of KnownRoundingSchemeName, and marks the model as known.
 * Each builder fills a new RoundingSchemeModel with price bands in RoundingRight and RoundingLeft.
 * The top band of each list ends at the MaximumRetailValue setting. The settings service is the
 * only shared state: the vendor type, the ObriTo-levels flag and the maximum retail value are read
 * from it on each call, and nothing is cached here.
 */
using AlveTro.ClassLibraries.DALREVORounding;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;


namespace AlveTro.Services
{
    public class KnownRoundingSchemeService : IKnownRoundingSchemeService
    {
        /// <summary>
        /// Read on every build and every name lookup; no settings value is copied into a field of
        /// this class.
        /// </summary>
        readonly ApplicationSettingsService applicationSettingsService;
        /// <summary>
        /// The logger is accepted but not stored; only the settings service is kept.
        /// </summary>
        public KnownRoundingSchemeService(ILogger<KnownRoundingSchemeService> logger, ApplicationSettingsService applicationSettingsService) 
        { 
            this.applicationSettingsService = applicationSettingsService;
        }

        /// <summary>
        /// The builders in this class each create a new model and new band lists, so a caller may
        /// change the result without affecting later calls. A scheme the vendor does not get is
        /// still built in full. For example, DRAVEZA2 for a vendor outside the DRAVEZA catalog
        /// returns all the DRAVEZA-2 bands but with an empty SchemeName.
        /// </summary>
        public RoundingSchemeModel KnownRoundingScheme(KnownSchemeType type)
        {
            // null! only silences the nullable warning. Null stays the marker for "no case
            // matched", and the check after the switch depends on it.
            RoundingSchemeModel schemeModel = null!;

            // Each case builds first and renames second. The builders set their own SchemeName, so
            // doing the rename before the build would leave the builder's name in place.
            switch (type)
            {
                case KnownSchemeType.DRAVEZA1:
                    schemeModel = DRAVEZA1();
                    // This replaces the name set inside the builder with the vendor-dependent
                    // name. For example, DRAVEZA-1 gets an empty name when the primary vendor does not
                    // use the DRAVEZA catalog.
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
                case KnownSchemeType.DRAVEZA2:
                    schemeModel = DRAVEZA2();
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
                case KnownSchemeType.SYBEFEN1:
                    // SYBEFEN1 is built by SYBEFEN2003, and its name is set from the SYBEFEN1 case below.
                    schemeModel = SYBEFEN2003();
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
                case KnownSchemeType.AF1:
                    schemeModel = AF1();
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
                case KnownSchemeType.AF2:
                    schemeModel = AF2();
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
                case KnownSchemeType.MM1:
                    schemeModel = MM1();
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
                case KnownSchemeType.MM2016:
                    schemeModel = MM2016();
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
                case KnownSchemeType.TV1:
                    // ObriTo bands are built outside this class, and only the maximum retail
                    // value is passed in as the ceiling.
                    schemeModel = ObriToRoundingScheme.Create(applicationSettingsService.MaximumRetailValue);
                    schemeModel.SchemeName = KnownRoundingSchemeName(type);
                    break;
            }

            // Null here means type matched no case, for example an integer cast to the enum that
            // is outside its values. A failed vendor check does not reach this throw, because the
            // model has already been built.
            if (schemeModel == null)
            {
                throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown rounding scheme type.");
                
            }
            // Set after renaming, so every model that reaches the return carries the flag,
            // whichever case built it.
            schemeModel.KnownRoundingScheme = true;
            
            return schemeModel;
        }
        /// <summary>
        /// Returns an empty string both for an enum value not handled below and for a scheme the
        /// current vendor does not get, so the result alone cannot tell these two cases apart.
        /// </summary>
        public string KnownRoundingSchemeName(KnownSchemeType type)
        {
            // Empty is the value that stays when a vendor check below fails.
            string schemeName= string.Empty;
            
            switch (type)
            {
                case KnownSchemeType.DRAVEZA1:
                    // Only vendors that use the DRAVEZA catalog use the DRAVEZA rounding schemes
                    if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                    {
                        schemeName = "DRAVEZA-1";
                    }
                    break;
                case KnownSchemeType.DRAVEZA2:
                    if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                    {
                        schemeName = "DRAVEZA-2";
                    }
                    break;
                case KnownSchemeType.SYBEFEN1:
                    // Only Sybefen uses Sybefen-1
                    if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                    {
                        schemeName = "Sybefen-1";
                    }
                    break;
                case KnownSchemeType.AF1:
                    // AF-1 is available for all vendors
                    schemeName = "AF-1";
                    break;
                case KnownSchemeType.AF2:
                    // AF-2 is available for all vendors
                    schemeName = "AF-2";
                    break;
                case KnownSchemeType.MM1:
                    // MM-1 is not used for Sybefen (which uses Sybefen-1) or DRAVEZA vendors
                    if (applicationSettingsService.PrimaryVendorType != VendorTypeEnum.Sybefen
                        && !applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                    {
                        schemeName = "MM-1";
                    }
                    break;
                case KnownSchemeType.MM2016:
                    // MM 2016 is available for all vendors
                    schemeName = "MM 2016";
                    break;
                case KnownSchemeType.TV1:
                    // TV-1 is only used when ObriTo levels are in use
                    if (applicationSettingsService.UsesObriToLevels())
                    {
                        schemeName = "TV-1";
                    }
                    break;
            }

            return schemeName;
        }
        /// <summary>
        /// Builds the Sybefen 2003 bands, which the SYBEFEN1 case and MM1 both use. The right-hand
        /// bands run without gaps: .01–.19, .20–4.99, 5.00–19.99, then 20.00 up to the maximum. The
        /// left-hand bands start at 70.00, so a price below that has no left-hand band in this
        /// scheme.
        /// </summary>
        RoundingSchemeModel SYBEFEN2003()
        {

            RoundingSchemeModel model = new RoundingSchemeModel
            {
                SchemeName = "Sybefen 2003"
            };

            // First Level
            if (true)
            {
                // The if (true) block only scopes rv, so each band can declare its own list under
                // the same name. Every band in this class uses the same pattern.
                List<decimal> rv = [.05m, .07m, .09m, .11m, .13m, .15m, .17m, .19m];

                // The third constructor argument is 0m for every band built in this class.
                model.RoundingRight.Add(new RoundingLevel(.01m, .19m, 0m, rv));
            }
            // second level
            if (true)
            {
                // For example, a price of 3.40 falls in this band, whose values are .29, .49, .79
                // and .99.
                List<decimal> rv = [.29m, .49m, .79m, .99m];

                model.RoundingRight.Add(new RoundingLevel(.2m, 4.99m, 0m, rv));
            }
            // third level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.49m, 0.99m };

                model.RoundingRight.Add(new RoundingLevel(5.00m, 19.99m, 0m, rv));
            }
            // fourth level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.99m };

                // The last band's upper bound is read from settings when the scheme is built. A
                // scheme built before the maximum changes keeps the old ceiling.
                model.RoundingRight.Add(new RoundingLevel(20.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            // left to right
            // first level
            if (true)
            {
                // The left-hand lists hold whole numbers, while the right-hand lists hold values
                // below 1. The two sets of bands overlap: a price of 120.00 lies in both the
                // fourth right-hand band and this first left-hand band.
                List<decimal> rv = [4m, 9m];
                model.RoundingLeft.Add(new RoundingLevel(70.0m, 199.99m, 0m, rv));
            }
            // second level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 9m };

                model.RoundingLeft.Add(new RoundingLevel(200.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            return model;
        }

        /// <summary>
        /// AF-1 right-hand bands: .01–.99, 1.00–1.99, 2.00–7.99, then 8.00 up to the maximum. Its
        /// four left-hand bands start at 10.00, and their value lists shrink from six entries to
        /// one as the price rises.
        /// </summary>
        RoundingSchemeModel AF1()
        {

            RoundingSchemeModel model = new RoundingSchemeModel
            {
                SchemeName = "AF-1"
            };

            // First Level
            if (true)
            {
                List<decimal> rv = [.09m, .19m, .29m, .49m, .69m, .79m, .99m];

                model.RoundingRight.Add(new RoundingLevel(.01m, .99m, 0m, rv));
            }
            if (true)
            {
                List<decimal> rv = new List<decimal> { .29m, .49m, .79m, .99m };

                model.RoundingRight.Add(new RoundingLevel(1.00m, 1.99m, 0m, rv));
            }
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.49m, 0.99m };

                model.RoundingRight.Add(new RoundingLevel(2.00m, 7.99m, 0m, rv));
            }
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.99m };

                model.RoundingRight.Add(new RoundingLevel(8.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 1m, 2m, 4m, 6m, 7m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(10.00m, 19.99m, 0m, rv));
            }

            if (true)
            {
                // The only change from the 10.00–19.99 list is that 7 is dropped.
                List<decimal> rv = new List<decimal> { 1m, 2m, 4m, 6m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(20m, 29.99m, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 4m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(30m, 79.99m, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 9m };

                model.RoundingLeft.Add(new RoundingLevel(80.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            return model;
        }
        /// <summary>
        /// AF-2 differs from AF-1 in four places. Its first right-hand band also offers .39. Its
        /// third right-hand band ends at 4.99 instead of 7.99, so the single .99 value applies from
        /// 5.00. Its 80.00 left-hand band stops at 99.99. A fifth left-hand band starts at 100.00.
        /// </summary>
        RoundingSchemeModel AF2()
        {

            RoundingSchemeModel model = new RoundingSchemeModel
            {
                SchemeName = "AF-2"
            };

            // First Level
            if (true)
            {
                List<decimal> rv = [.09m, .19m, .29m, .39m, .49m, .69m, .79m, .99m];

                model.RoundingRight.Add(new RoundingLevel(.01m, .99m, 0m, rv));
            }
            // second level
            if (true)
            {
                List<decimal> rv = new List<decimal> { .29m, .49m, .79m, .99m };

                model.RoundingRight.Add(new RoundingLevel(1.00m, 1.99m, 0m, rv));
            }
            // third level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.49m, 0.99m };

                model.RoundingRight.Add(new RoundingLevel(2.00m, 4.99m, 0m, rv));
            }
            // fourth level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.99m };

                model.RoundingRight.Add(new RoundingLevel(5.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 1m, 2m, 4m, 6m, 7m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(10.00m, 19.99m, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 1m, 2m, 4m, 6m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(20m, 29.99m, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 4m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(30m, 79.99m, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 9m };

                model.RoundingLeft.Add(new RoundingLevel(80.00m, 99.99m, 0m, rv));
            }
            if (true)
            {
                // The lower left-hand bands use single digits, but these values run from 19 to 99,
                // so from 100.00 up the left-hand values have two digits.
                List<decimal> rv = [19m, 29m, 39m, 49m, 69m, 79m, 99m];

                model.RoundingLeft.Add(new RoundingLevel(100.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            return model;
        }

        /// <summary>
        /// DRAVEZA-1 has six right-hand bands and four left-hand bands, the most of any builder
        /// here. Its left-hand bands start at 20.00.
        /// </summary>
        RoundingSchemeModel DRAVEZA1()
        {

            RoundingSchemeModel model = new RoundingSchemeModel
            {
                SchemeName = "DRAVEZA-1"
            };

            // First Level
            if (true)
            {
                List<decimal> rv = [.03m, .05m, .07m, .09m, .11m, .13m, .15m, .19m];

                model.RoundingRight.Add(new RoundingLevel(.01m, .19m, 0m, rv));
            }
            // second level
            if (true)
            {
                List<decimal> rv = [];
                // Decimal arithmetic keeps the .1 step exact, so m takes .2, .3 and so on through
                // .9, and the loop runs eight times. It adds .29, .39 through .99. With double,
                // repeated .1 steps could drift and drop or add the last value.
                for (decimal m = .2m; m <= .9m; m += .1m)
                {
                    rv.Add(m + .09m);
                }

                // This band starts at .2, directly after the first band ends at .19, so the
                // right-hand bands leave no gap below 1.00.
                model.RoundingRight.Add(new RoundingLevel(.2m, .99m, 0m, rv));
            }
            // third level
            if (true)
            {
                List<decimal> rv = new List<decimal> { .29m, .49m, .79m, .99m };

                model.RoundingRight.Add(new RoundingLevel(1.00m, 9.99m, 0m, rv));
            }
            // fourth level
            if (true)
            {
                List<decimal> rv = [.49m, .79m, .99m];

                model.RoundingRight.Add(new RoundingLevel(10.00m, 19.99m, 0m, rv));
            }

            // fifth level
            if (true)
            {
                List<decimal> rv = [.49m, .99m];

                model.RoundingRight.Add(new RoundingLevel(20.00m, 49.99m, 0m, rv));
            }
            // sixth level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.99m };

                model.RoundingRight.Add(new RoundingLevel(50.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            // left to right 
            // first level
            if (true)
            {
                List<decimal> rv = [];
                // Adds the whole numbers 1 through 9, each converted implicitly from int to
                // decimal, giving nine values.
                for (int m = 1; m <= 9; m++)
                {
                    rv.Add(m);
                }
                model.RoundingLeft.Add(new RoundingLevel(20.0m, 49.99m, 0m, rv));
            }

            // second level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 2m, 4m, 7m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(50.00m, 99.99m, 0m, rv));
            }

            // third level
            if (true)
            {
                List<decimal> rv = [4m, 9m];

                model.RoundingLeft.Add(new RoundingLevel(100.00m, 999.99m, 0m, rv));
            }
            // Fourth Level
            if (true)
            {
                List<decimal> rv = [9m];

                // From 1000.00 up to the maximum, only 9 remains.
                model.RoundingLeft.Add(new RoundingLevel(1000.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            return model;
        }
        /// <summary>
        /// DRAVEZA-2 puts .01–4.99 into one right-hand band whose nine values all end in 9. Its
        /// left-hand bands start at 10.00, lower than DRAVEZA-1's 20.00.
        /// </summary>
        RoundingSchemeModel DRAVEZA2()
        {

            RoundingSchemeModel model = new RoundingSchemeModel
            {
                SchemeName = "DRAVEZA-2"
            };

            // First Level
            if (true)
            {
                List<decimal> rv = [.19m, .29m, .39m, .49m, .59m, .69m, .79m, .89m, .99m];

                model.RoundingRight.Add(new RoundingLevel(.01m, 4.99m, 0m, rv));
            }
            // second level
            if (true)
            {
                List<decimal> rv = new List<decimal> { .29m, .49m, .79m, .99m };

                // For example, a price of 7.25 falls in this band and has .29, .49, .79 and .99 to
                // choose from.
                model.RoundingRight.Add(new RoundingLevel(5.00m, 9.99m, 0m, rv));
            }
            // third level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.49m, 0.99m };

                model.RoundingRight.Add(new RoundingLevel(10.00m, 19.99m, 0m, rv));
            }
            // fourth level
            if (true)
            {
                List<decimal> rv = [.99m];

                model.RoundingRight.Add(new RoundingLevel(20.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            // left to right 
            // first level
            if (true)
            {
                List<decimal> rv = [];
                for (int m = 1; m <= 9; m++)
                {
                    rv.Add(m);
                }
                // The 10.00–19.99 band and the next band hold the same nine values. They stay as
                // separate entries, which keeps a band edge at 20.00.
                model.RoundingLeft.Add(new RoundingLevel(10.0m, 19.99m, 0m, rv));
            }
            if (true)
            {
                List<decimal> rv = [];
                for (int m = 1; m <= 9; m++)
                {
                    rv.Add(m);
                }
                model.RoundingLeft.Add(new RoundingLevel(20.0m, 49.99m, 0m, rv));
            }

            // third level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 2m, 4m, 7m, 9m };

                model.RoundingLeft.Add(new RoundingLevel(50.00m, 99.99m, 0m, rv));
            }

            // fourth level
            if (true)
            {
                List<decimal> rv = [4m, 9m];

                model.RoundingLeft.Add(new RoundingLevel(100.00m, 199.99m, 0m, rv));
            }
            // Fifth Level
            if (true)
            {
                List<decimal> rv = [9m];

                model.RoundingLeft.Add(new RoundingLevel(200.00m, 999.99m, 0m, rv));
            }

            // sixth Level
            if (true)
            {
                // From 1000.00 the values are 49 and 99, two-digit values like those in AF-2's top
                // band.
                List<decimal> rv = [49m, 99m];

                model.RoundingLeft.Add(new RoundingLevel(1000.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            return model;
        }
        /// <summary>
        /// MM-1 has the same bands as Sybefen 2003. The name set here is later replaced by the name
        /// from KnownRoundingSchemeName.
        /// </summary>
        RoundingSchemeModel MM1()
        {

            // SYBEFEN2003 returns a new model, so renaming it here leaves no shared Sybefen instance
            // changed.
            RoundingSchemeModel model = SYBEFEN2003();
            model.SchemeName = "MM1";

            return model;
        }

        /// <summary>
        /// MM 2016 right-hand bands: .01–.29, .30–2.99, 3.00–9.99, then 10.00 up to the maximum.
        /// Its left-hand bands start at 10.00 and allow all nine digits up to 39.99.
        /// </summary>
        RoundingSchemeModel MM2016()
        {

            RoundingSchemeModel model = new RoundingSchemeModel
            {
                SchemeName = "MM 2016"
            };

            // First Level
            if (true)
            {
                // Six values for a band only 29 hundredths wide. The last value, .29, equals the
                // band's upper bound.
                List<decimal> rv = [.07m, .11m, .15m, .19m, .23m, .29m];

                model.RoundingRight.Add(new RoundingLevel(.01m, .29m, 0m, rv));
            }
            // second level
            if (true)
            {
                List<decimal> rv = new List<decimal> { .39m, .59m, .79m, .99m };

                model.RoundingRight.Add(new RoundingLevel(.30m, 2.99m, 0m, rv));
            }
            // third level
            if (true)
            {
                List<decimal> rv = new List<decimal> { .59m, .99m };

                model.RoundingRight.Add(new RoundingLevel(3.00m, 9.99m, 0m, rv));
            }
            // fourth level
            if (true)
            {
                List<decimal> rv = new List<decimal> { 0.99m };

                model.RoundingRight.Add(new RoundingLevel(10.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            // Left to right
            if (true)
            {
                List<decimal> rv = [];
                for (int m = 1; m <= 9; m++)
                {
                    rv.Add(m);
                }
                // One band covers 10.00–39.99 with all nine values, where AF-1 and AF-2 split that
                // range at 20.00 and 30.00.
                model.RoundingLeft.Add(new RoundingLevel(10.0m, 39.99m, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = [4m, 9m];

                model.RoundingLeft.Add(new RoundingLevel(40.0m, 79.99m, 0m, rv));
            }

            if (true)
            {
                List<decimal> rv = new List<decimal> { 9m };

                model.RoundingLeft.Add(new RoundingLevel(80.00m, applicationSettingsService.MaximumRetailValue, 0m, rv));
            }

            return model;
        }
        

        /// <summary>
        /// Gives the name of the scheme that a store with this primary vendor starts with. It can
        /// be empty when the vendor check inside KnownRoundingSchemeName fails, for example TV-1
        /// when ObriTo levels are not in use.
        /// </summary>
        public string VendorDefaultRoundingSchemeName
        {
            // Computed on each read from the current settings. For example, a Sybefen primary
            // vendor gets "Sybefen-1". An ObriTo vendor gets "TV-1" only when UsesObriToLevels is
            // true, and an empty string otherwise. DallasIntlBldrs gets "DRAVEZA-1" only if that
            // vendor type uses the DRAVEZA catalog.
            get
            {
                // Mixed and any vendor not listed here default to MM-1. For a vendor that uses the
                // DRAVEZA catalog, that name comes back empty.
                return applicationSettingsService.PrimaryVendorType switch
                {
                    VendorTypeEnum.Sybefen => KnownRoundingSchemeName(KnownSchemeType.SYBEFEN1),
                    VendorTypeEnum.ObriTo => KnownRoundingSchemeName(KnownSchemeType.TV1),
                    VendorTypeEnum.DallasIntlBldrs => KnownRoundingSchemeName(KnownSchemeType.DRAVEZA1),
                    VendorTypeEnum.Mixed => KnownRoundingSchemeName(KnownSchemeType.MM1),
                    _ => KnownRoundingSchemeName(KnownSchemeType.MM1),
                };
            }
        }
    }
}
