/*
 * An update-check view model built through DevExpress ViewModelSource. Loaded runs Refresh, which
 * shows the wait indicator with "Checking for Updates...", waits one second, then hides it. Each
 * UI change goes through IDispatcherService.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using System;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    public class UpdateViewModel : ViewModelBase, IDocumentContent
    {
        public virtual string WaitIndicatorText { get; set; } = "Loading...";

        /// <summary>
        /// Protected so instances come from Create, which returns the POCO subclass that raises
        /// change notifications for the virtual properties.
        /// </summary>
        protected UpdateViewModel()
        {
            // Empty Constructor to keep POCO happy   
        }

        public async Task Loaded()
        {
            await Refresh();
        }

        public static UpdateViewModel Create() => ViewModelSource.Create(() => new UpdateViewModel());

        protected IDispatcherService DispatcherService => this.GetService<IDispatcherService>();


        public virtual bool IsWaitIndicatorVisible { get; set; }

        public IDocumentOwner DocumentOwner { get; set; }

        public object Title => "AlveTro Update";

        /// <summary>True when the latest release has AutoUpdateFiles to install.</summary>
        public virtual bool HasAutoUpdateFilesToInstall { get; set; }


        public async Task Refresh()
        {
            // Invoke runs on the UI thread, so Refresh can continue after the await on any thread.
            DispatcherService.Invoke(() =>
            {
                IsWaitIndicatorVisible = true;
                WaitIndicatorText = "Checking for Updates...";
            });

            await Task.Delay(1000);

            DispatcherService.Invoke(() =>
            {
                IsWaitIndicatorVisible = false;
            });

        }


        public void Cancel()
        {
            // Needs DocumentOwner to be set by the hosting document service before Cancel is
            // called.
            DocumentOwner.Close(this, true);

        }

        public void OnClose(System.ComponentModel.CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {
        }
    }
}
