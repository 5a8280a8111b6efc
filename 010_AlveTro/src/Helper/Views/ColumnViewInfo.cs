/*
 * Holds one grid column's persisted settings and derives its display text and format from them.
 * The mapping constructor takes the field name and type from a FieldNameMapping and keeps it to
 * supply display text. The JSON constructor has no mapping, so display text falls back to the
 * field name. The mapping and the display helpers are excluded from JSON.
 */
using Newtonsoft.Json;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.Helper.Views
{
    /// <summary>
    /// Represents a single column entry within a ColumnView.
    /// </summary>
    public class ColumnViewInfo
    {
        /// <param name="map">The FieldNameMapping that backs this column.</param>
        public ColumnViewInfo(FieldNameMapping map)
        {
            // A null map is accepted: the name becomes empty, the type Unknown, and the display
            // text empty.
            NameMapping          = map;
            FieldName            = map?.FieldName   ?? string.Empty;
            MainTableFieldType   = map?.MainTableFieldType ?? MainTableFieldTypeEnum.Unknown;
        }

        /// <summary>JSON deserialisation constructor.</summary>
        [JsonConstructor]
        public ColumnViewInfo(
            string fieldName,
            double columnWidth,
            bool visible,
            int visibleIndex,
            MainTableFieldTypeEnum? mainTableFieldType = null)
        {
            FieldName    = fieldName ?? string.Empty;
            ColumnWidth  = columnWidth;
            Visible      = visible;
            VisibleIndex = visibleIndex;

            // A field name that parses as an enum member, ignoring case, wins over the stored
            // type. Only when it doesn't parse is mainTableFieldType used, and Unknown when that
            // is absent too.
            if (!string.IsNullOrEmpty(fieldName) &&
                Enum.TryParse<MainTableFieldTypeEnum>(fieldName, true, out var parsed))
            {
                MainTableFieldType = parsed;
            }
            else if (mainTableFieldType.HasValue)
            {
                MainTableFieldType = mainTableFieldType.Value;
            }
            else
            {
                MainTableFieldType = MainTableFieldTypeEnum.Unknown;
            }
        }

        // ── Serialised properties ─────────────────────────────────────────

        [JsonIgnore]
        public FieldNameMapping NameMapping { get; }

        public string FieldName            { get; set; } = string.Empty;
        public double ColumnWidth          { get; set; }
        public MainTableFieldTypeEnum MainTableFieldType { get; set; }
        public bool Visible                { get; set; }
        public int  VisibleIndex           { get; set; }

        // ── Derived / UI helpers ──────────────────────────────────────────

        [JsonIgnore]
        public string DisplayFormat => FieldDefaultHelper.DisplayFormat(MainTableFieldType);

        /// <summary>
        /// A deserialised column has no mapping, so this shows FieldName.
        /// </summary>
        [JsonIgnore]
        public string DisplayText => NameMapping?.DisplayText ?? FieldName;

        [JsonIgnore]
        public string DisplayTextShort => NameMapping?.DisplayTextShort ?? FieldName;

        /// <summary>
        /// This carries no JsonIgnore, so it is written out on serialisation. Having no setter, it
        /// is not read back.
        /// </summary>
        public bool IsBoundColumn =>
            GridColumnDetail.IsBoundColumn(MainTableFieldType);
    }
}
