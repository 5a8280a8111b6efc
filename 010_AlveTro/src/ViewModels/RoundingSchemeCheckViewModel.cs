/*
 * Shows the rounding points produced up to a chosen limit and exports them to a CSV file.
 * InitializeCheckViewAsync stores the scheme and its name, then calls RefreshAsync. RefreshAsync
 * shows a splash, moves to a thread-pool thread and calls LoadRoundingPoints with
 * Limits[LimitIndex]. That method asks the rounding scheme service for the point list and replaces
 * RoundingPoints. It receives only the limit, not the stored RoundingScheme. Busy state comes
 * separately from progress service events, which are debounced onto the dispatcher and set IsBusy
 * and BusyMessage. Dispose removes the event subscription taken in the constructor.
 */
using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;
using AlveTro.Services;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class RoundingSchemeCheckViewModel : ViewModelBase, IDocumentContent, IDisposable
    {
        /// <summary>
        /// Backing field for LimitIndex. It indexes Limits, so only 0 to 3 are valid when
        /// RefreshAsync runs.
        /// </summary>
        private int limitIndex;

        #region Services

        private readonly IApplicationSettingsService applicationSettingsService;
        private readonly ILogger<RoundingSchemeCheckViewModel> logger;
        private readonly Dispatcher dispatcher;
        private readonly IProgressUpdaterService progressUpdater;
        private readonly IProgressService progressService;
        private readonly IRoundingSchemeService roundingSchemeService;
        /// <summary>
        /// Supplied by the progress service and disposed in Dispose. It marshals progress events
        /// onto the UI dispatcher.
        /// </summary>
        private readonly Debouncer busyDebouncer;

        #endregion Services

        /// <summary>
        /// Makes Dispose run its cleanup at most once.
        /// </summary>
        private bool disposedValue;

        #region Constructor

        /// <summary>
        /// Subscribes to progressService.OnProgressEvent. The progress service then holds a
        /// reference to this view model until Dispose unsubscribes.
        /// </summary>
        public RoundingSchemeCheckViewModel(
            ILogger<RoundingSchemeCheckViewModel> logger,
            IApplicationSettingsService applicationSettingsService,
            IProgressService progressService,
            Dispatcher dispatcher,
            IRoundingSchemeService roundingSchemeService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.roundingSchemeService = roundingSchemeService;
            this.dispatcher = dispatcher;
            this.logger = logger;

            // The field already starts at 0, so this assignment changes nothing and triggers no
            // reload. The first load comes from InitializeCheckViewAsync.
            LimitIndex = 0;

            this.progressService = progressService;
            this.progressService.OnProgressEvent += OnProgressServiceEventHandler;

            // Gets the splash updater and the debouncer for this view model's name, then registers
            // the rounding scheme service's name as a source with the debouncer.
            var (p, d) = progressService.GetProgressUpdaterConfiguration(
                nameof(RoundingSchemeCheckViewModel));
            progressUpdater = p;
            busyDebouncer = d;
            busyDebouncer.AddSourceListener(nameof(RoundingSchemeService));
        }

        #endregion Constructor

        #region Initialization

        /// <summary>
        /// A null scheme leaves SchemeName empty, and RoundingScheme is set to null. Points still
        /// load, because the load uses only the limit.
        /// </summary>
        public async Task InitializeCheckViewAsync(
            RoundingSchemeModel roundingScheme)
        {
            SchemeName = roundingScheme?.SchemeName ?? string.Empty;
            RoundingScheme = roundingScheme;
            await RefreshAsync();
        }

        /// <summary>
        /// The outer async splash wraps a Task.Run, and LoadRoundingPoints opens its own
        /// synchronous splash inside it. Limits[LimitIndex] throws ArgumentOutOfRangeException if
        /// LimitIndex is outside 0 to 3.
        /// </summary>
        public async Task RefreshAsync()
        {
            await progressUpdater.RunWithSplashAsync(
                    action: async () => {
                        await Task.Run(() =>
                        {
                            LoadRoundingPoints(Limits[LimitIndex]);
                        });
                    },
                    status: "Loading Rounding Points",
                    substatus: "Please wait...");
        }

        #endregion Initialization

        #region Busy / Status Indicator Handling

        public virtual bool IsBusy { get; set; }

        /// <summary>
        /// Can be called from whatever thread raises the progress event. All UI property changes go
        /// through DebounceUi with the stored dispatcher.
        /// </summary>
        private void OnProgressServiceEventHandler(
            object sender,
            ProgressActionEventArgs e)
        {
            logger.LogInformation(
                "OnProgressServiceEventHandler {e}", e.SourceName);

            busyDebouncer.DebounceUi(dispatcher, e, args =>
            {
                // Any action other than Show, Hide or UpdateStatus is ignored.
                switch (args.Action)
                {
                    case ProgressAction.Show:
                        ShowBusyOnUi(args);
                        break;

                    case ProgressAction.Hide:
                        HideBusyOnUi(args);
                        break;

                    case ProgressAction.UpdateStatus:
                        ShowBusyMessageOnUi(args);
                        break;
                }
            });
        }

        private void ShowBusyOnUi(ProgressActionEventArgs args)
        {
            IsBusy = true;
        }

        private void HideBusyOnUi(ProgressActionEventArgs args)
        {
            IsBusy = false;
        }

        private void ShowBusyMessageOnUi(ProgressActionEventArgs args)
        {
            // A null status falls back to the default text.
            BusyMessage = args.Status ?? "Please wait...";
        }

        #endregion Busy / Status Indicator Handling

        #region Properties

        public IDocumentOwner DocumentOwner { get; set; }

        public virtual string BusyMessage { get; set; } = "Please wait...";


        /// <summary>
        /// Each read calls SchemeDirectory, which may create folders on disk.
        /// </summary>
        public virtual string ExportPath
        {
            get
            {
                return SchemeDirectory(applicationSettingsService.GetDefaultExportPath());
            }
        }

        /// <summary>
        /// The setter raises no change itself; the view's SelectionChanged event runs
        /// LimitIndexChangedCommand, so points reload for the new limit.
        /// </summary>
        public virtual int LimitIndex
        {
            get { return limitIndex; }
            set
            {
                if (limitIndex != value)
                {
                    limitIndex = value;
                }
            }
        }

        public virtual async Task LimitIndexChangedAsync()
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Returns a new collection on every read. The index, not the list instance, carries the
        /// selection.
        /// </summary>
        public virtual ObservableCollection<int> Limits
        {
            get
            {
                return new ObservableCollection<int>([
                    1000, 10000, 100000, 1000000]);
            }
        }

        public IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();

        public virtual ObservableCollection<RoundingPoint>? RoundingPoints { get; set; }
        public virtual RoundingSchemeModel? RoundingScheme { get; set; }
        public virtual string SchemeName { get; set; } = string.Empty;
        public object Title
        {
            get
            {
                return "Rounding Scheme Check";
            }
        }

        protected ISaveFileDialogService SaveFileDialogService => this.GetService<ISaveFileDialogService>();
        #endregion Properties

        #region Command Handlers

        /// <summary>
        /// DocumentOwner must have been set by the document host before this runs.
        /// </summary>
        public void Close()
        {
            DocumentOwner.Close(this, true);
        }

        /// <summary>
        /// Writes a header and then one "from, to, set-to" line per point, each with a trailing
        /// space. If RoundingPoints is null, only the header is written. Nothing is written when
        /// the dialog is cancelled.
        /// </summary>
        public void Export()
        {
            SaveFileDialogService.Title = "Export Rounding Scheme";
            SaveFileDialogService.DefaultExt = "csv";
            SaveFileDialogService.DefaultFileName = SchemeName + "_Export.csv";
            SaveFileDialogService.Filter = "Rounding Backup Files (.csv)|*.csv|All Files (*.*)|*.*";
            SaveFileDialogService.FilterIndex = 1;

            if (SaveFileDialogService.ShowDialog())
            {
                StringBuilder csvBuilder = new StringBuilder();
                csvBuilder.AppendLine("FROM, TO, SET-TO");
                foreach (var roundingPoint in RoundingPoints ?? new ObservableCollection<RoundingPoint>())
                {
                    csvBuilder.AppendLine($"{roundingPoint.FromAmount}, {roundingPoint.ToAmount}, {roundingPoint.SetTo} ");
                }

                // Overwrite the file if it already exists with the same name
                if (File.Exists(SaveFileDialogService.File.GetFullName()))
                {
                    File.Delete(SaveFileDialogService.File.GetFullName());
                }
                
                // File.WriteAllText also replaces an existing file. The path is read from the
                // dialog again for each use.
                File.WriteAllText(SaveFileDialogService.File.GetFullName(), csvBuilder.ToString());

                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine($"Rounding Scheme '{SchemeName}' was exported to file");
                stringBuilder.AppendLine(SaveFileDialogService.File.GetFullName());

                MessageBoxService.ShowMessage(stringBuilder.ToString(), "Rounding Scheme Exported", MessageButton.OK, MessageIcon.Information);
            }
        }

        

        public void OnClose(System.ComponentModel.CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {
        }
        #endregion Command Handlers

        #region Helper Methods

        /// <summary>
        /// The limit (1000 to 1000000) is converted to decimal for the service. RoundingPoints is
        /// replaced as a whole new collection, so bindings see one property change rather than item
        /// changes.
        /// </summary>
        private void LoadRoundingPoints(int v)
        {
            progressUpdater.RunWithSplash(
                action: () =>
                {
                    decimal limit = Convert.ToDecimal(v);
                    List<RoundingPoint> roundingPoints = roundingSchemeService.GenerateRoundingPointListFromActiveScheme(limit);

                    RoundingPoints = new ObservableCollection<RoundingPoint>(roundingPoints);
                },
                status: "Loading Rounding Points",
                substatus: "Please wait...");
        }

        /// <summary>
        /// Tries the "RoundingSchemes" subfolder of the base path first. If creating or checking it
        /// throws, it falls back to the base path itself, and if that also fails, to the C drive
        /// root. Exceptions are swallowed at each step.
        /// </summary>
        private string SchemeDirectory(string baseDirectory)
        {
            string dataSaveDirectory = Path.Combine(baseDirectory, "RoundingSchemes");

            try
            {
                if (!Directory.Exists(dataSaveDirectory))
                {
                    Directory.CreateDirectory(dataSaveDirectory);
                }

                return dataSaveDirectory;
            }
            catch (Exception)
            {
            }

            try
            {
                if (!Directory.Exists(baseDirectory))
                {
                    Directory.CreateDirectory(baseDirectory);
                }

                return baseDirectory;
            }
            catch (Exception)
            {
            }

            return "C:\\";
        }
        #endregion Helper Methods

        #region IDisposable Support

        /// <summary>
        /// Standard dispose pattern. Managed cleanup runs only when called from Dispose(), and a
        /// second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Additional cleanup for managed objects
                    busyDebouncer.Dispose();

                    progressService.OnProgressEvent -= OnProgressServiceEventHandler;
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime no finalizer call is needed for this object.
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support
    }
}
