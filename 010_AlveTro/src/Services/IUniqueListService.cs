using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Services.DravezaTaxonomy;

namespace AlveTro.Services
{
    public interface IUniqueListService
    {
        Task<List<DravezaTaxonomyPath>> GetDravezaTaxonomyPathsAsync(List<string> mainTableNames);
        /// <summary>
        /// By default the field list comes from the cache; forceMainTableQuery rescans the main
        /// tables. blankValuesAtTop puts the entries with no text first.
        /// </summary>
        Task<List<SelectionList>> CreateUniqueFieldListFromMainTableAsync(string inFieldName, List<string> mainTableNames, System.Action<string> SetSplashScreenState, System.Action<double, double> SetSplashScreenProgress, 
bool forceMainTableQuery = false, bool blankValuesAtTop = false);
        /// <summary>
        /// Returns objects rather than strings, so callers must cast the store numbers.
        /// </summary>
        Task<List<object>> CreateUniqueStoreNumberListStoreTableAsync();

    }
}
