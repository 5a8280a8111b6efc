/*
 * Shows a startup error message with an optional result object and returns a bool.
 */
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels.Presenters.Error;

public interface IStartupFailurePresenter
{
    Task<bool> ShowAsync(string errorMessage, object? result = null);
}
