/*
 * Shows release notes for each version. LoadAsync gets the history from IVersionHistoryService,
 * filtered by ShowInstalledOnly, and asks for a cloud sync first if no entry has notes. It then
 * selects the first entry. A change of selection passes its PublicHtml through
 * ReleaseHtmlDocument.Wrap into HtmlContent, and toggling the filter reloads the list.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.Common.Helper;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class VersionHistoryViewModel : ViewModelBase, IDocumentContent
    {
        private readonly IVersionHistoryService versionHistoryService;
        private readonly ILogger<VersionHistoryViewModel> logger;

        public virtual ObservableCollection<LocalVersionHistoryEntry> Versions { get; set; } = new();

        public VersionHistoryViewModel(IVersionHistoryService versionHistoryService, ILogger<VersionHistoryViewModel> logger)
        {
            this.versionHistoryService = versionHistoryService;
            this.logger = logger;
        }

        public IDocumentOwner DocumentOwner { get; set; }
        public object Title => "Version History";
        public virtual bool ShowInstalledOnly { get; set; } = false;
        public virtual LocalVersionHistoryEntry SelectedVersion { get; set; }
        public virtual bool IsLoading { get; set; }
        public virtual string HtmlContent { get; set; }
        public virtual bool HasNotes { get; set; }

        /// <summary>
        /// The reload is not awaited; its errors are caught and logged inside LoadAsync.
        /// </summary>
        protected void OnShowInstalledOnlyChanged() => _ = LoadAsync();

        protected void OnSelectedVersionChanged()
        {
            HtmlContent = ReleaseHtmlDocument.Wrap(SelectedVersion?.PublicHtml);
            // HasNotes is true whenever Wrap returns something other than null.
            HasNotes = HtmlContent != null;
        }

        [Command]
        public async Task LoadAsync()
        {
            // A call made while a load is running returns at once, so toggling the filter during a
            // load does not start a second load.
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                var history = await versionHistoryService.GetHistoryAsync(ShowInstalledOnly);
                // TrueForAll is true for an empty list, so an empty history also triggers a cloud
                // sync and a second fetch.
                if (history.TrueForAll(e => string.IsNullOrWhiteSpace(e.PublicHtml)))
                {
                    await versionHistoryService.SyncFromCloudAsync();
                    history = await versionHistoryService.GetHistoryAsync(ShowInstalledOnly);
                }

                // The whole collection is replaced instead of being changed in place, so the view
                // gets one property-change notification.
                Versions = new ObservableCollection<LocalVersionHistoryEntry>(history);
                // With no entries this is null, and HtmlContent is then built from a null
                // PublicHtml.
                SelectedVersion = Versions.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // On failure Versions keeps its earlier contents, and IsLoading is still reset in
                // the finally block.
                logger.LogError(ex, "Failed to load version history");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [Command]
        public void OpenInBrowser()
        {
            try
            {
                // Opens the public version-history page in the default browser.
                Process.Start(new ProcessStartInfo("https://www.product-site.example/version-history")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to open version history in browser");
            }
        }

        public void OnClose(CancelEventArgs e) { }
        public void OnDestroy() { }
    }
}
