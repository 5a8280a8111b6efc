using AlveTro.Common.Services;
using Newtonsoft.Json;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;

namespace AlveTro.Helper.Views
{
    /// <summary>
    /// A complete grid column layout (one view).
    /// </summary>
    public class ColumnView : IColumnView
    {
        public string ViewName { get; set; } = string.Empty;

        /// <summary>
        /// JSON deserialisation constructor – leaves all properties at their
        /// default values so they can be populated by the deserialiser.
        /// </summary>
        [JsonConstructor]
        public ColumnView() { Columns = new List<ColumnViewInfo>(); }

        /// <summary>
        /// Build a column view from one of the built-in known views.
        /// In Animal mode only the carcass label printing field is kept among the static fields.
        /// </summary>
        public ColumnView(
            DefaultViewTypeEnum viewType,
            ViewFieldDetailFactoryDelegate viewFieldDetailFactory,
            IFieldSettingsService fieldSettingsService,
            ApplicationSettingsService applicationSettingsService,
            KnownColumnViewFactoryDelegate knownColumnViewFactory)
        {
            // Template name and visibility are copied, and IsDefault marks the view as built from
            // a template rather than restored from JSON.
            var knownView = knownColumnViewFactory(viewType);
            ViewName   = knownView.ViewName;
            Visible    = knownView.Visible;
            IsDefault  = true;
            Columns    = new List<ColumnViewInfo>();

            // Positions start at 1 and count only columns actually added, so skipped fields leave
            // no gaps.
            int visibleIndex = 1;

            // Only template columns visible by default are taken, so every added column is
            // visible.
            foreach (ViewFieldDetail col in knownView.ColumnDetails.Where(x => x.DefaultVisible))
            {
                bool isValidToAdd = true;

                // Only carcass label printing remains of the static fields in Animal mode
                if (col.MainTableFieldType.ToString().StartsWith("Static") &&
                    applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Animal)
                {
                    // Matches on the enum name prefix "Static": any new static field type is
                    // dropped in Animal mode unless it is carcass label printing.
                    isValidToAdd = col.MainTableFieldType == MainTableFieldTypeEnum.StaticCarcassLabelPrinting;
                }

                if (!isValidToAdd) continue;

                var mapping = fieldSettingsService.NameMapping(col.MainTableFieldType);
                // A field type without a name mapping is skipped and does not consume a position.
                if (mapping is null) continue;

                Columns.Add(new ColumnViewInfo(mapping)
                {
                    ColumnWidth  = col.DefaultWidth,
                    Visible      = col.DefaultVisible,
                    VisibleIndex = visibleIndex++
                });
            }
        }

        public List<ColumnViewInfo> Columns { get; set; }
        public bool IsDefault { get; set; }
        public bool Visible   { get; set; }

        /// <summary>
        /// Insert a column at the correct index, shifting all columns that follow it.
        /// </summary>
        public void InsertNewColumnViewInfo(ColumnViewInfo newColumn)
        {
            // Shift first so the new column takes the requested position; inserting at 3 into
            // 1,2,3,4 gives 1,2,3(new),4,5.
            foreach (var col in Columns.Where(c => c.VisibleIndex >= newColumn.VisibleIndex))
                col.VisibleIndex++;

            Columns.Add(newColumn);
            // Reassigns a new sorted list, so callers holding the old Columns reference do not see
            // the insertion.
            Columns = Columns.OrderBy(c => c.VisibleIndex).ToList();
        }
    }
}
