/*
 * Describes one built-in column view for a DefaultViewTypeEnum. The constructor stores its inputs,
 * then asks the factory delegate for one IViewFieldDetail per MainTableFieldTypeEnum value.
 * ViewName and Visible are worked out from the view type on every read. Visible also reads the
 * primary vendor type and point-of-sale type from ApplicationSettingsService each time, so it
 * follows later changes to those settings, while ColumnDetails, built once, does not.
 */
using AlveTro.Common.Services;
using AlveTro.Common.Enums;
using AlveTro.Services.ConfigurationServices;


namespace AlveTro.Helper.Views
{
    public class KnownColumnView
    {
        private readonly ViewFieldDetailFactoryDelegate viewFieldDetailFactory;
        private readonly ApplicationSettingsService applicationSettingsService;

        /// <summary>
        /// The three assignments must come before GetColumnDetails, which calls the stored delegate
        /// with DefaultViewType; called earlier, it would find the delegate still null.
        /// </summary>
        public KnownColumnView(DefaultViewTypeEnum knownColumnViewType, ViewFieldDetailFactoryDelegate viewFieldDetailFactory, ApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.viewFieldDetailFactory = viewFieldDetailFactory;
            DefaultViewType = knownColumnViewType;
            ColumnDetails = GetColumnDetails();
        }

        public List<IViewFieldDetail> ColumnDetails { get; set; }
        public DefaultViewTypeEnum DefaultViewType { get; private set; }

        public string ViewName
        {
            get
            {
                // Gives the same text as the static ViewNameFromType. For example, MM yields "MM
                // Default Column View", while SybefenBackAwayPriceRule yields "Sybefen Standard
                // Column View". Both differ from the selection-box name "MM Default Selections".
                return DefaultViewType switch
                {
                    DefaultViewTypeEnum.SybefenBackAwayPriceRule => "Sybefen Standard Column View",
                    DefaultViewTypeEnum.DRAVEZA_NoPos => "DRAVEZA No POS Column View",
                    _ => $"{DefaultViewType} Default Column View",
                };
            }
        }

        public virtual bool Visible
        {
            get
            {
                // Types outside these five supplier-specific ones, such as MM, are always visible;
                // only these five depend on the vendor settings.
                return DefaultViewType switch
                {
                    DefaultViewTypeEnum.Sybefen or DefaultViewTypeEnum.SybefenBackAwayPriceRule or
                    DefaultViewTypeEnum.DRAVEZA or DefaultViewTypeEnum.DRAVEZA_NoPos or
                    DefaultViewTypeEnum.MileRio => VendorVisible,
                    _ => true
                };
            }
        }

        /// <summary>
        /// With a vendor type not listed here every supplier-specific view stays visible, so Sybefen,
        /// DRAVEZA and MileRio views can all show at once.
        /// </summary>
        private bool VendorVisible
        {
            get
            {
                // TorlaTec and TorlaTec_IA share a single rule.
                return applicationSettingsService.PrimaryVendorType switch
                {
                    VendorTypeEnum.VelleRex => VendorVisible_VelleRex,
                    VendorTypeEnum.TorlaTec or VendorTypeEnum.TorlaTec_IA => VendorVisible_TorlaTec,
                    VendorTypeEnum.FenteBex => VendorVisible_FenteBex,
                    _ => true
                };
            }
        }

        /// <summary>
        /// With VelleRex as the primary vendor, only the two Sybefen views show.
        /// </summary>
        private bool VendorVisible_VelleRex
        {
            get
            {
                return DefaultViewType switch
                {
                    DefaultViewTypeEnum.Sybefen or DefaultViewTypeEnum.SybefenBackAwayPriceRule => true,
                    _ => false
                };
            }
        }

        /// <summary>
        /// DRAVEZA_NoPos appears only when the point-of-sale system is NoPOS, while DRAVEZA is shown
        /// regardless of it.
        /// </summary>
        private bool VendorVisible_TorlaTec
        {
            get
            {
                return DefaultViewType switch
                {
                    DefaultViewTypeEnum.DRAVEZA => true,
                    DefaultViewTypeEnum.DRAVEZA_NoPos => applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.NoPOS,
                    _ => false
                };
            }
        }

        /// <summary>
        /// With FenteBex as the primary vendor, only MileRio shows.
        /// </summary>
        private bool VendorVisible_FenteBex
        {
            get
            {
                return DefaultViewType == DefaultViewTypeEnum.MileRio;
            }
        }

        public static string ViewNameFromType(DefaultViewTypeEnum viewType)
        {
            return viewType switch
            {
                DefaultViewTypeEnum.SybefenBackAwayPriceRule => "Sybefen Standard Column View",
                DefaultViewTypeEnum.DRAVEZA_NoPos => "DRAVEZA No POS Column View",
                _ => $"{viewType} Default Column View",
            };
        }

        private List<IViewFieldDetail> GetColumnDetails()
        {
            var ret = new List<IViewFieldDetail>();
            // Includes NONE, so ColumnDetails has one entry for every enum member, in the order
            // Enum.GetValues returns them.
            foreach (var enumValue in Enum.GetValues<MainTableFieldTypeEnum>())
            {
                ret.Add(viewFieldDetailFactory(enumValue, DefaultViewType));
            }
            return ret;
        }
    }
}
