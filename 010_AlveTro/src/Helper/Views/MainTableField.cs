/*
 * Names one main-table field both by string, which is serialized, and by enum, which JSON ignores.
 * Setting FieldName keeps the enum in step with the string.
 */
using AlveTro.Common.Enums;
using Newtonsoft.Json;


namespace AlveTro.Helper.Views
{
    public class MainTableField
    {
        private string _fieldName;

        public MainTableField()
        {
            MainTableFieldEnum = MainTableFieldTypeEnum.NONE;
            _fieldName = MainTableFieldEnum.ToString();
        }

        /// <summary>
        /// For example, new MainTableField("UPC") gets the enum UPC, while an unknown name keeps
        /// its text as FieldName with the enum set to NONE.
        /// </summary>
        public MainTableField(string fieldName)
        {
            FieldName = fieldName;
        }

        public MainTableField(MainTableFieldTypeEnum mainTableFieldTypeEnum)
        {
            MainTableFieldEnum = mainTableFieldTypeEnum;
            _fieldName = mainTableFieldTypeEnum.ToString();
        }

        public string FieldName
        {
            // _fieldName is null only after FieldName is set to null; the getter then falls back
            // to the enum name, "NONE".
            get { return _fieldName ?? MainTableFieldEnum.ToString(); }
            set
            {
                _fieldName = value;
                MainTableFieldEnum = string.IsNullOrEmpty(value) ? MainTableFieldTypeEnum.NONE : Enum.TryParse(value, out MainTableFieldTypeEnum result) ? result : MainTableFieldTypeEnum.NONE;
            }
        }

        [JsonIgnore]
        public MainTableFieldTypeEnum MainTableFieldEnum { get; set; }

        public int VisibleIndex { get; set; }
    }
}
