using AlveTro.ViewModels;
using System;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Factory delegate for creating new instances of <see cref="StoreManagerViewModel"/> objects.
    /// </summary>
    public delegate System.Threading.Tasks.Task<StoreManagerViewModel> StoreManagerViewModelFactoryDelegate(
        System.Action<int, string> progressCallback = null);
}
