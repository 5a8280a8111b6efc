/*
 * Holds the field item list and the field name mapping list. It also offers resets, an
 * asynchronous refresh, a reverse long-name lookup and the addition of a custom mapping that
 * returns a FieldNameMapping.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Provides the field items and field name mappings used across the application.
    /// </summary>
    public interface IFieldSettingsService
    {
        bool ResetFieldItemList();
        string GetReverseMappingLongName(string longMapName);
        /// <summary>
        /// Looks a mapping up by field type; the next overload looks one up by field name string.
        /// </summary>
        FieldNameMapping NameMapping(MainTableFieldTypeEnum mainTableFieldType);
        FieldNameMapping NameMapping(string fieldName);
        void ResetNameMappingList();
        Task RefreshFieldMappingsAsync();
        List<IFieldItem> FieldItemList { get; }
        List<FieldNameMapping> FieldNameMappingList { get; }
        FieldNameMapping AddCustomFieldNameMapping(FieldNameMapping fieldNameMapping);
    }
}
