/*
 * Describes one field as it appears in one known view. The display-name mapping is looked up once,
 * at construction, from the application settings, so DisplayText and DisplayTextShort keep the
 * values of that moment. Visibility, position, width, format and data type are asked of
 * FieldDefaultHelper on every read.
 */
using AlveTro.Common.Services;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Services.ConfigurationServices;


namespace AlveTro.Helper.Views
{
    public class ViewFieldDetail : IViewFieldDetail
    {
        private readonly FieldNameMapping fieldNameMapping;
        private readonly DefaultViewTypeEnum knownViewType;

        public ViewFieldDetail(MainTableFieldTypeEnum mainTableFieldType, DefaultViewTypeEnum viewType, ApplicationSettingsService applicationSettingsService)
        {
            MainTableFieldType = mainTableFieldType;
            knownViewType = viewType;
            fieldNameMapping = FieldDefaultHelper.DefaultFieldMapping(MainTableFieldType, applicationSettingsService);
        }

        /// <summary>
        /// Only visibility and index depend on the view type; width, format and data type depend on
        /// the field alone.
        /// </summary>
        public bool DefaultVisible => FieldDefaultHelper.DefaultColumnViewIsVisible(MainTableFieldType, knownViewType);
        public int DefaultVisibleIndex => FieldDefaultHelper.DefaultColumnVisibleIndex(MainTableFieldType, knownViewType);
        public double DefaultWidth => FieldDefaultHelper.DefaultColumnDefaultWidth(MainTableFieldType);
        public string DisplayFormat => FieldDefaultHelper.DisplayFormat(MainTableFieldType);
        public string DisplayText => fieldNameMapping.DisplayText;
        public string DisplayTextShort => fieldNameMapping.DisplayTextShort;
        public SQlDataTypeEnum FieldDataType => FieldDefaultHelper.SqlDataType(MainTableFieldType);
        /// <summary>
        /// The constructor does not set it, so it stays 0 until assigned.
        /// </summary>
        public int FieldMaximumLength { get; set; }
        /// <summary>
        /// Follows MainTableFieldType, so changing that property also changes the name, but not the
        /// display mapping fixed at construction.
        /// </summary>
        public string FieldName => MainTableFieldType.ToString();
        public MainTableFieldTypeEnum MainTableFieldType { get; set; }
    }
}
