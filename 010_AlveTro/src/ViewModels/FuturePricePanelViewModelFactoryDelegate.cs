using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Creates a themed MVVM <see cref="FuturePricePanelViewModel"/> (sync, placeholder form grid sources).
    /// Use <see cref="FuturePricePanelViewModelFullFactoryAsyncDelegate"/> when product-heading sources must be loaded.
    /// </summary>
    public delegate FuturePricePanelViewModel FuturePricePanelViewModelFactoryDelegate();

    /// <summary>
    /// Creates a themed <see cref="FuturePricePanelViewModel"/> including product grid sources and headings load.
    /// </summary>
    public delegate Task<FuturePricePanelViewModel> FuturePricePanelViewModelFullFactoryAsyncDelegate();
}
