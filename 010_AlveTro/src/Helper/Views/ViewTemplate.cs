/*
 * Names a view template that pairs a column view with a selection-box view, stored through
 * Json.NET.
 */
using AlveTro.Common.Enums;
using Newtonsoft.Json;

namespace AlveTro.Helper.Views
{
    public class ViewTemplate
    {
        /// <summary>
        /// Leaves every name empty.
        /// </summary>
        public ViewTemplate()
        {
        }

        public ViewTemplate(DefaultViewTypeEnum viewTypeEnum)
        {
            // For example, a view type named Grid gives "Grid View Template".
            TemplateName = $"{viewTypeEnum} View Template";
            // The view names are looked up from the same view type.
            ColumnViewName = KnownColumnView.ViewNameFromType(viewTypeEnum);
            SelectionBoxViewName = SelectionBoxView.ViewNameFromType(viewTypeEnum);
            Default = true;
        }

        public string ColumnViewName { get; set; } = string.Empty;
        public string SelectionBoxViewName { get; set; } = string.Empty;
        public string TemplateName { get; set; } = string.Empty;

        /// <summary>
        /// Not written to JSON, so a template read back from JSON has Default false.
        /// </summary>
        [JsonIgnore]
        public bool Default { get; set; }
    }
}
