/*
 * Declares an async store of SelectionList items keyed by field name: get, set, delete dummy
 * items, and ensure its table exists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models.EntitiesOld;

namespace AlveTro.Services
{
    public interface ISelectionListCache
    {
        Task<List<SelectionList>> GetAsync(string fieldName);
        Task<bool> SetAsync(string fieldName, List<SelectionList> items);
        Task<bool> DeleteDummyItemsAsync(string fieldName);
        Task EnsureTableExistsAsync();
    }
}
