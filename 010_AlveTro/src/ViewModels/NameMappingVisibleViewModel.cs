/*
 * Wraps a field name mapping for the sort pickers and is created through ViewModelSource.
 * ViewVisible keeps the column's visibility in the grid view, while Visible is what the
 * fields-to-show option changes.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class NameMappingVisibleViewModel : ViewModelBase
    {
        public static NameMappingVisibleViewModel Create(FieldNameMapping nameMapping, bool visble)
        {
            return ViewModelSource.Create(() => new NameMappingVisibleViewModel(nameMapping, visble));
        }

        protected NameMappingVisibleViewModel(FieldNameMapping nameMapping, bool visble)
        {
            FieldName = nameMapping.FieldName;
            // KeyName and FieldName both take the mapping's FieldName.
            KeyName = nameMapping.FieldName;
            LongName = nameMapping.DisplayText;
            ShortName = nameMapping.DisplayTextShort;
            Visible = visble;
            ViewVisible = visble;
        }
        public string FieldName { get; set; }
        public string KeyName { get; set; }
        public string LongName { get; set; }
        public string ShortName { get; set; }
        public bool ViewVisible { get; set; }
        public bool Visible { get; set; }
    }
}
