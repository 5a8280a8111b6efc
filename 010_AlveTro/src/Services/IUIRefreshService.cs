/*
 * Declares refreshing the main view model's UI after a connection change.
 */
using System.Threading.Tasks;
using AlveTro.ViewModels;

namespace AlveTro.Services
{
    public interface IUIRefreshService
    {
        Task RefreshUIAfterConnectionChangeAsync(MainMMViewModel mainViewModel);
    }
}
