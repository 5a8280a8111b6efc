/*
 * Declares a single step that maps a field's SelectionList items to a normalized list.
 */
using System.Collections.Generic;
using AlveTro.Common.Models.EntitiesOld;

namespace AlveTro.Services
{
    public interface ISelectionListNormalizer
    {
        List<SelectionList> Normalize(string fieldName, List<SelectionList> items);
    }
}
