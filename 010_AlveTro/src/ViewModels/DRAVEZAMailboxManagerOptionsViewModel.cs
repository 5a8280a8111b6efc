/*
 * Lets the options view ask its owner to switch views: Initialize stores the callback, and
 * ToggleView runs it or does nothing if none was set.
 */
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class DRAVEZAMailboxManagerOptionsViewModel : ViewModelBase
{
    public DRAVEZAMailboxManagerOptionsViewModel()
    {
    }

    public void Initialize(Action toggleview)
    {
        this.toggleview = toggleview;
    }

    public void ToggleView()
    {
        this.toggleview?.Invoke();
    }

    private Action? toggleview;
}
