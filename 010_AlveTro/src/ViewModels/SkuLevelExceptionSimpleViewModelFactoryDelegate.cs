using AlveTro.ViewModels;
using System.Collections.Generic;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Factory delegate for creating new instances of <see cref="SkuLevelExceptionSimpleViewModel"/> objects.
    /// </summary>
    public delegate SkuLevelExceptionSimpleViewModel SkuLevelExceptionSimpleViewModelFactoryDelegate(int id, string sku, string description, string ruleText, bool useStoreGrouping, List<string> storeList);
}
