/*
 * Hosts the mailbox manager document and switches its content between the processing and options
 * view models. InitializeAsync gives each child a callback that selects the other one, passes a
 * callback that sets FilesProcessed, and then shows the processing view.
 */
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class DRAVEZAMailboxManagerViewModel : ViewModelBase, IDocumentContent
    {
        protected DRAVEZAMailboxManagerProcessingViewModel ProcessingViewModel { get; set; }
        protected DRAVEZAMailboxManagerOptionsViewModel OptionsViewModel { get; set; }

        public DRAVEZAMailboxManagerViewModel(
            ILogger<DRAVEZAMailboxManagerViewModel> logger,
            DRAVEZAMailboxManagerProcessingViewModel processingViewModel,
            DRAVEZAMailboxManagerOptionsViewModel draveZaMailboxManagerOptionsViewModel)
        {
            ProcessingViewModel = processingViewModel;
            this.OptionsViewModel = draveZaMailboxManagerOptionsViewModel;
        }

        // ── Initialize. ────────────────────────────────────────────────────
        public async Task InitializeAsync()
        {
            // The options callback returns to processing, while the processing callbacks switch to
            // options and record that a file was processed.
            this.OptionsViewModel.Initialize(() => { SelectedViewModel = ProcessingViewModel; });
            await ProcessingViewModel.InitializeAsync(() => { SelectedViewModel = this.OptionsViewModel; }, () => { this.FilesProcessed = true; });
            SelectedViewModel = ProcessingViewModel;
        }

        public virtual ViewModelBase SelectedViewModel { get; set; }

        public IDocumentOwner DocumentOwner { get; set; }
        public object Title => "DRAVEZA Mailbox Manager";
        /// <summary>
        /// Set to true by the processing view model's callback and never reset here.
        /// </summary>
        public bool FilesProcessed { get; set; }
        public void OnClose(System.ComponentModel.CancelEventArgs e) { }
        public void OnDestroy() { }
    }
}
