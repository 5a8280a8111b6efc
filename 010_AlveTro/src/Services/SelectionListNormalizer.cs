using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Helper;

namespace AlveTro.Services
{
    /// <summary>
    /// Puts a field's selection list in the form the selection boxes show: the empty-marker and
    /// blank-text rows dropped, yes/no fields as "Yes"/"No", each text once, and an all-numeric
    /// list in numeric order with "Blank" last.
    /// </summary>
    public class SelectionListNormalizer : ISelectionListNormalizer
    {
        private const string DummyItemText = "DUMMYITEMDONOTUSE";
        private const string BlankText = "Blank";

        /// <summary>Returns a new list; the items themselves are updated in place.</summary>
        public List<SelectionList> Normalize(string fieldName, List<SelectionList> items)
        {
            var result = (items ?? new List<SelectionList>())
                .Where(i => !string.IsNullOrEmpty(i.ItemText) && i.ItemText != DummyItemText)
                .ToList();

            var type = TypeConverterHelper.GetDataType(fieldName);
            if (type == typeof(bool) || type == typeof(bool?) || TypeConverterHelper.IsStringBooleanField(fieldName))
            {
                foreach (var item in result)
                {
                    var text = TypeConverterHelper.NormalizeBooleanValue(item.ItemText);
                    if (text is "Yes" or "No")
                    {
                        item.ItemText = text;
                        item.StoreItem = true;
                        item.VendorItem = true;
                    }
                }
            }

            result = result
                .GroupBy(i => i.ItemText, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            var values = result.Where(i => !i.ItemText.Equals(BlankText, StringComparison.OrdinalIgnoreCase)).ToList();
            if (values.Count > 0 && values.All(i => int.TryParse(i.ItemText, out _)))
            {
                var blank = result.FirstOrDefault(i => i.ItemText.Equals(BlankText, StringComparison.OrdinalIgnoreCase));
                result = values.OrderBy(i => i.ItemText, NumericStringComparer.Instance).ToList();
                if (blank is not null)
                    result.Add(blank);
            }

            return result;
        }
    }
}
