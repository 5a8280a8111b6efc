/*
 * Shows an error view model asynchronously and returns a DevExpress DialogResult.
 */
using System.Threading.Tasks;
using DevExpress.Utils.CommonDialogs.Internal;

namespace AlveTro.ViewModels.Presenters.Error;

public interface IErrorView
{
    Task<DialogResult> ShowAsync(IErrorViewModel viewModel);
}
