/*
 * Edits rounding schemes inside a DevExpress MVVM document. LoadSchemeSelected copies the chosen
 * scheme into grid collections for right-of-decimal, left-of-decimal, range and static levels, and
 * into text and toggle fields for increment and rollback rounding. Grid handlers check typed
 * values and rewrite neighbouring cells and rows so From/To chains and point lists stay ordered.
 * Setters report edits through DirtyIfLoaded, which sets IsDirty only after WindowLoadedAsync has
 * finished its first load and while no scheme load or busy state is in progress. SaveAsync turns
 * the collections back into RoundingLevel lists, deletes GlobalFileConfig rows no longer
 * represented, and hands the model to IRoundingSchemeService. Progress events are debounced onto
 * the dispatcher to drive IsBusy and BusyMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.Xpf;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Grid;
using AlveTro.ClassLibraries.DALREVORounding;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.Ai;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using CellValue = DevExpress.Mvvm.CellValue;

namespace AlveTro.ViewModels;

/// <summary>
/// With [POCOViewModel], DevExpress builds a runtime subclass that raises change notification for
/// public virtual auto-properties such as IsBusy, IsDirty and the item collections. It also exposes
/// public methods as commands, with their Can-prefixed counterparts as can-execute checks, so plain
/// setters here still update bindings.
/// </summary>
[POCOViewModel]
public class RoundingEditViewModel : ViewModelBase, IDocumentContent, IDisposable
{
    /// <summary>
    /// Starts as the generic wait text. ShowBusyMessageOnUi replaces it with the Status of a
    /// Message progress event, or restores the same default when that Status is null.
    /// </summary>
    public virtual string BusyMessage { get; set; } = "Please wait...";
        /// <summary>
        /// Parsed value behind the IntegerAboveValue text; it is also written as FromValue into the
        /// first row of RoundIntegerItems.
        /// </summary>
        private decimal integerAboveValue;
        /// <summary>
        /// Backing for IntegerRoundingEnabled; the getter ignores it and returns false whenever the
        /// service's active scheme is a known scheme.
        /// </summary>
        private bool integerRoundingEnabled;
        /// <summary>
        /// Position in IntegerRoundingOptions; 0 is the "Do Nothing" entry and turns integer
        /// rounding off, any other index turns it on.
        /// </summary>
        private int integerRoundingSelectedIndex;
        private readonly Dispatcher dispatcher;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly IProgressService progressService;
        private readonly DatabaseService databaseService;
        private readonly IRoundingSchemeService roundingSchemeService;
        private readonly ILogger<RoundingEditViewModel> logger;
        private readonly IProgressUpdaterService progressUpdater;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IAiAssistantService aiAssistantService;
        /// <summary>
        /// Digit picked from RollBackDigits; CreateRollbackRoundingLevelList saves it as both the
        /// To and the Set value of the rollback level.
        /// </summary>
        private int rollbackDigitSelected;
        /// <summary>
        /// Created lazily by the first GetSchemeName call and reused afterwards, so the message and
        /// scheme-name list passed at creation stay those of that first call.
        /// </summary>
        private RoundingSchemeNameInputViewModel? schemeNameViewModel;
        /// <summary>
        /// Stays false until InitializeRoundingEditViewModelAsync has run inside WindowLoadedAsync.
        /// While false, DirtyIfLoaded ignores every edit; once true, it also stops
        /// WindowLoadedAsync from loading again.
        /// </summary>
        private bool wasLoaded = false;
        /// <summary>
        /// The scheme whose data the grids show, set only by LoadSchemeSelected. CanEdit,
        /// KnownRoundingScheme, StaticScheme, CanCopy, CanDelete and CanRemoveRow read it, while
        /// CanSave, CanRename, CanExport and several toggles read the service's ActiveScheme. The
        /// two can point at different schemes until SetActiveSchemeNameAsync has run.
        /// </summary>
        private RoundingSchemeModel? localSelectedScheme;
        /// <summary>
        /// Comes from the progress service together with progressUpdater. BusyChanged and
        /// OnProgressServiceEventHandler both route show, hide and message events through it onto
        /// the dispatcher.
        /// </summary>
        private readonly Debouncer busyDebouncer;
        /// <summary>
        /// Overwritten on every read of CanEdit, so a value stored by the CanEdit setter lasts only
        /// until the next get.
        /// </summary>
        private bool canEdit = false;
        private int incrementRounding_SelectedIndex;
        /// <summary>
        /// Backing for IncrementRounding_IsChecked; the getter masks it with CanEdit, so a scheme
        /// that cannot be edited reads unchecked.
        /// </summary>
        private bool incrementRounding_IsChecked;
        /// <summary>
        /// Backing for RangeRounding_IsChecked; for a known active scheme the getter refreshes it
        /// from the scheme's RangeRoundingEnabled on each read.
        /// </summary>
        private bool rangeRounding_IsChecked;
        /// <summary>
        /// Rollback threshold as text. Empty means not set, and both the rollback checkbox setter
        /// and CreateRollbackRoundingLevelList fill in "10" in that case.
        /// </summary>
        private string rollBackAboveValue = string.Empty;
        /// <summary>
        /// Backing for RollbackRounding_IsChecked; the getter returns false instead for a known
        /// active scheme.
        /// </summary>
        private bool rollbackRounding_IsChecked;
        /// <summary>
        /// Names of previously shown schemes, pushed by LoadSchemeSelected when it switches to a
        /// different name; Delete pops it to choose which surviving scheme to show next.
        /// </summary>
        private readonly Stack<string> schemeHistory = new();
        /// <summary>
        /// Default increment amount text. LoadIncrement resets to the same literal before reading a
        /// scheme, so these starting values also describe a scheme with no increment level.
        /// </summary>
        private string incrementText = "$0.05";
        private string incrementAboveText = "$0.00";

        /// <summary>
        /// Offset text saved as the second point of the increment level; "$" and "," are stripped
        /// before it is parsed.
        /// </summary>
        private string incrementRoundingOffsetText = "$0.00";
        /// <summary>
        /// Values offered in the rollback digit picker, listed from 9 down to 0.
        /// </summary>
        private static readonly int[] digitCollection = new[] { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 };
        /// <summary>
        /// While true, the RoundingSchemeSelected setter also skips the unsaved-changes prompt and
        /// loads the new scheme directly. LoadSchemeSelected, Copy and Delete set and clear it in
        /// try/finally blocks.
        /// </summary>
        private bool isLoadingScheme = false;  // Flag to prevent dirty marking during initial load
        /// <summary>
        /// Last value read from or written to the database; the getter returns it unchanged when
        /// IsBusy is true or the query throws.
        /// </summary>
        private int upperLimit = 10000;  // Backing field for UpperLimit property

        /// <summary>
        /// Only stores services and wires progress events. No scheme is loaded here, so every
        /// scheme field keeps its initial default until WindowLoadedAsync runs the first load.
        /// </summary>
        public RoundingEditViewModel(
            ILogger<RoundingEditViewModel> logger,
            IGlobalFileConfigService globalFileConfigService,
            Dispatcher dispatcher,
            DatabaseService databaseService,
            IProgressService progressService,
            ApplicationSettingsService applicationSettingsService,
            IRoundingSchemeService roundingSchemeService,
            IAiAssistantService aiAssistantService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.aiAssistantService = aiAssistantService;

            this.dispatcher = dispatcher;
            this.logger = logger;
            this.roundingSchemeService = roundingSchemeService;
            this.globalFileConfigService = globalFileConfigService;
            this.databaseService = databaseService;
            this.progressService = progressService;
            // The handler is removed again in Dispose; until then the progress service holds a
            // reference to this view model.
            this.progressService.OnProgressEvent += OnProgressServiceEventHandler!;

            // Determine the rollback digits available for selection.
            RollBackDigits = new ObservableCollection<int>(digitCollection);

            // Obtain the updater with a Debouncer (unpack the tuple)
            (IProgressUpdaterService updater, Debouncer debouncer) = progressService.GetProgressUpdaterConfiguration(nameof(RoundingEditViewModel));
            // The splash runner and the debouncer are obtained as a pair under this class's name;
            // every RunWithSplashAsync call below goes through this updater.
            this.progressUpdater = updater;
            this.busyDebouncer = debouncer;

            this.busyDebouncer.AddSourceListener(
            [
                nameof(RoundingSchemeService),
                nameof(DatabaseService),
                nameof(RoundingSchemeCheckViewModel)
            ]);

            // InitializeRoundingEditViewModelAsync() is now called from WindowLoadedAsync()
            // after the window is fully loaded, ensuring all properties are properly initialized
        }

        /// <summary>
        /// Returns a new collection copied from the service on each read. Adding to it does not
        /// change the service, and the list shown refreshes only when a change for RoundingSchemes
        /// is raised, as Copy and Delete do.
        /// </summary>
        public virtual ObservableCollection<RoundingSchemeModel> RoundingSchemes
        {
            get { return new ObservableCollection<RoundingSchemeModel>(this.roundingSchemeService.RoundingSchemes); }
        }

        /// <summary>
        /// Does no loading itself; the RoundingSchemeSelected setter does that. This handler only
        /// asks bindings to re-read the selection, the known flag and the list.
        /// </summary>
        public async Task RoundingSchemeSelectedIndexChangedAsync()
        {
            await Task.CompletedTask;
            // Notify that the derived state has changed.
            RaisePropertiesChanged([nameof(RoundingSchemeSelected), nameof(KnownRoundingScheme), nameof(RoundingSchemes)]);
        }

        public virtual RoundingSchemeModel RoundingSchemeSelected
        {
            // Falls back first to the service's active scheme and then to a new empty model, so
            // readers never get null but may get a model whose SchemeName is empty.
            get { return localSelectedScheme ?? roundingSchemeService?.ActiveScheme ?? new RoundingSchemeModel(); }
            set
            {
                // LoadSchemeSelected, Copy and Delete hold this flag while a load runs; a
                // selection change arriving then is loaded without the save prompt.
                if (isLoadingScheme)
                {
                    _ = LoadNewSchemeAsync(value);
                    return;
                }

                // With unsaved edits the user chooses: Cancel keeps the current scheme, Yes saves
                // first, and No drops the edits.
                if (IsDirty)
                {
                    MessageResult result = this.SaveChanges();
                    if (result == MessageResult.Cancel)
                    {
                        return;
                    }
                    else if (result == MessageResult.Yes)
                    {
                        // The save is queued to the UI thread from a pool task, and the setter
                        // returns at once. The new scheme loads only if the save left IsDirty
                        // false, so a failed save keeps the current scheme and its edits.
                        _ = Task.Run(async () =>
                        {
                            await dispatcher.InvokeAsync(async () =>
                            {
                                await SaveAsync();

                                if (!IsDirty)
                                {
                                    await LoadNewSchemeAsync(value);
                                }
                            });
                        });

                        return;
                    }
                    else
                    {
                        // Clearing IsDirty discards the edits; the load below replaces every grid
                        // collection with the new scheme's data.
                        IsDirty = false;
                    }
                }

                // Not awaited, so the notification on the next line goes out before the load has
                // finished; LoadSchemeSelected raises all properties again when it completes.
                _ = LoadNewSchemeAsync(value);
                RaisePropertiesChanged([nameof(KnownRoundingScheme), nameof(RoundingSchemeSelected)]);
            }
        }

        /// <summary>
        /// Runs LoadSchemeSelected on a thread-pool thread inside a "Loading..." splash, then makes
        /// the scheme the service's active one so that service-based checks such as CanSave and
        /// CanRename follow the selection. IsDirty is cleared after both steps.
        /// </summary>
        private async Task LoadNewSchemeAsync(RoundingSchemeModel value)
        {
            await this.progressUpdater.RunWithSplashAsync(async () =>
            {
                await Task.Run(() =>
                {
                    LoadSchemeSelected(value);
                });

                // A placeholder model with no name can be shown but is never made active.
                if (!string.IsNullOrEmpty(value?.SchemeName))
                {
                    await roundingSchemeService.SetActiveSchemeNameAsync(value.SchemeName, false);
                }
            }, "Loading...");

            IsDirty = false;
        }

        /// <summary>
        /// Set through the debounced progress handlers; while true, UpperLimit skips its database
        /// query and DirtyIfLoaded ignores edits.
        /// </summary>
        public virtual bool IsBusy { get; set; }

        /// <summary>
        /// Wraps the flag as a Display or Hide progress event tagged with the name of
        /// MainMMViewModel. It goes through the same debouncer as service events, so direct calls
        /// and service events share one path onto the dispatcher.
        /// </summary>
        public void BusyChanged(bool busy)
        {
            var args = new ProgressActionEventArgs(nameof(MainMMViewModel), busy ? ProgressAction.Display : ProgressAction.Hide);

            this.busyDebouncer.DebounceUi(this.dispatcher, args, argument =>
            {
                if (argument.Action == ProgressAction.Display)
                {
                    this.ShowBusyOnUi(argument);
                }
                else
                {
                    this.HideBusyOnUi(argument);
                }
            });
        }

        /// <summary>
        /// Progress events from the shared progress service arrive here. Display and Hide set
        /// IsBusy and Message updates BusyMessage; any other action is ignored.
        /// </summary>
        private void OnProgressServiceEventHandler(object sender, ProgressActionEventArgs e)
        {
            this.busyDebouncer.DebounceUi(this.dispatcher, e, argument =>
            {
                switch (argument.Action)
                {
                    case ProgressAction.Display:
                        this.ShowBusyOnUi(argument);
                        break;
                    case ProgressAction.Hide:
                        this.HideBusyOnUi(argument);
                        break;
                    case ProgressAction.Message:
                        this.ShowBusyMessageOnUi(argument);
                        break;
                }
            });
        }

        private void ShowBusyOnUi(ProgressActionEventArgs args)
        {
            this.IsBusy = true;
        }

        private void HideBusyOnUi(ProgressActionEventArgs args)
        {
            this.IsBusy = false;
        }

        private void ShowBusyMessageOnUi(ProgressActionEventArgs args)
        {
            this.BusyMessage = args.Status ?? "Please wait...";
        }

        /// <summary>
        /// Picks the scheme to show when the window first loads: the model looked up by the active
        /// name if the service returns one, otherwise the active scheme object. With no active
        /// scheme nothing is loaded and the fields keep their defaults.
        /// </summary>
        private async Task InitializeRoundingEditViewModelAsync()
        {
            IsDirty = false;

            await Task.Delay(0);

            if (roundingSchemeService.ActiveScheme != null)
            {
                RoundingSchemeModel? schemeToLoad = roundingSchemeService
                    .GetSchemeModel(roundingSchemeService.ActiveSchemeName)
                    ?? roundingSchemeService.ActiveScheme;
                LoadSchemeSelected(
                    schemeToLoad
                );
            }

            // A full refresh makes every binding re-read, including computed values such as
            // CanEdit and the enabled flags that no setter raised.
            RaisePropertiesChanged();
            IsDirty = false;
        }

        public event EventHandler<NotificationEventArgs>? OnNotification;

        /// <summary>
        /// Recomputed on every read: false when there is no service, the shown scheme has no name,
        /// or the shown scheme is known; otherwise true. The setter only raises notifications.
        /// Example: after loading a known scheme this reads false, so IncrementRounding_IsChecked
        /// reads false and all three rounding modes report disabled.
        /// </summary>
        public virtual bool CanEdit
        {
            get
            {
                if (roundingSchemeService == null ||
                    this.localSelectedScheme?.SchemeName == null ||
                    this.localSelectedScheme?.KnownRoundingScheme == true)
                {
                    canEdit = false;
                }
                else
                {
                    canEdit = true;
                }

                return canEdit;
            }

            set
            {
                canEdit = value;
                RaisePropertiesChanged([nameof(CanEdit), nameof(RangeRounding_IsEnabled), nameof(RollbackRounding_IsEnabled)]);
            }
        }

        public virtual ObservableCollection<string> RoundingSchemeNames
        {
            // A fresh copy per read; when the service or its name list is null the list is empty.
            get { return new ObservableCollection<string>(this.roundingSchemeService?.RoundingSchemeNames ?? []); }
        }

        public virtual bool KnownRoundingScheme
        {
            // Reads the shown scheme. The setter ignores its value and only raises a notification,
            // so the binding cannot change this.
            get => localSelectedScheme?.KnownRoundingScheme ?? false;
            set { RaisePropertyChanged(nameof(KnownRoundingScheme)); }
        }

        public virtual bool StaticScheme
        {
            // Same pattern as KnownRoundingScheme: the value comes from the shown scheme and the
            // setter only notifies.
            get => localSelectedScheme?.StaticScheme ?? false;
            set { RaisePropertyChanged(nameof(StaticScheme)); }
        }

        public virtual bool CanExport
        {
            // Blocked only when the service's active scheme is known; with no active scheme this
            // returns true.
            get
            {
                if (roundingSchemeService?.ActiveScheme?.KnownRoundingScheme == true)
                {
                    return false;
                }

                return true;
            }
        }

        public virtual bool CanImport
        {
            // Same test as CanExport, against the service's active scheme.
            get
            {
                if (roundingSchemeService?.ActiveScheme?.KnownRoundingScheme == true)
                {
                    return false;
                }

                return true;
            }
        }


        public virtual bool DefaultSchemeIsSelected
        {
            // Case-insensitive match between the stored default-scheme setting and the active
            // scheme name; when both are null the comparison returns true.
            get { return string.Equals(applicationSettingsService.GetValue<string>(ApplicationSettingKey.DefaultRoundingScheme), roundingSchemeService?.ActiveSchemeName, StringComparison.OrdinalIgnoreCase); }
        }

        #region -- View Services --
        [ServiceProperty(Key = "schemeCheck")]
        public virtual IDialogService? DialogServiceSchemeCheck { get { return this.GetService<IDialogService>(); } }

        [ServiceProperty(Key = "schemeName")]
        public virtual IDialogService? DialogServiceSchemeName { get { return this.GetService<IDialogService>(); } }
        #endregion

        #region -- AI Assistant --

        /// <summary>
        /// View service for the AI result dialog, registered under the key "aiResult".
        /// </summary>
        [ServiceProperty(Key = "aiResult")]
        public virtual IDialogService? DialogServiceAiResult { get { return this.GetService<IDialogService>(); } }

        public virtual bool AiEnabled
        {
            // Read from settings on every access and false when the setting is absent, so changing
            // the setting affects this editor without reloading it.
            get { return this.applicationSettingsService.GetValue<bool>(ApplicationSettingKey.AiEnabled, false); }
        }

        /// <summary>
        /// The Analyze button is enabled only when AI is on and a scheme is selected for this store.
        /// </summary>
        public bool CanAnalyzeWithAiAsync()
        {
            // RoundingSchemeSelected never returns null, so the name test is what rejects the
            // empty fallback model.
            return this.AiEnabled && !string.IsNullOrWhiteSpace(this.RoundingSchemeSelected?.SchemeName);
        }

        /// <summary>
        /// Runs the AI analysis of the selected rounding scheme and shows the result in the AI dialog.
        /// </summary>
        public async Task AnalyzeWithAiAsync()
        {
            // Repeats the can-execute test because the method can also be called directly, not
            // only through the command.
            var schemeName = this.RoundingSchemeSelected?.SchemeName ?? string.Empty;
            if (!this.AiEnabled || string.IsNullOrWhiteSpace(schemeName))
            {
                return;
            }

            AiRunResult? result = null;
            // The scheme name is inserted between double quotes as it stands, and the prompt names
            // the tools the assistant is asked to use.
            var prompt = $"Analyze the rounding scheme named \"{schemeName}\" for this store. Use your tools to find its id (list_rounding_schemes) and the store's main table (list_main_tables), then score it, show where the impact comes from (top ending transitions), and give a short balanced read with options. Lead with the annual profit impact.";

            try
            {
                // The splash wraps only the assistant call. Any exception from it is logged and
                // replaced by a failed result, so the dialog below still opens.
                await this.progressUpdater.RunWithSplashAsync(async () =>
                {
                    result = await this.aiAssistantService.RunAsync("AnalyzeRoundingScheme", prompt);
                }, "Analyzing with AI…");
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Analyze with AI failed for scheme {Scheme}", schemeName);
                result = AiRunResult.Fail("The analysis could not be completed. Please try again.");
            }

            var viewModel = DI.Get<AiResultViewModel>();
            viewModel.Title = $"AI Analysis — {schemeName}";
            // The dialog opens in every case, showing either the result text or a fallback line
            // when there is no text; it is shown modally with no extra command buttons.
            viewModel.ResultText = result?.Text ?? "No result was returned.";
            this.DialogServiceAiResult?.ShowDialog([], viewModel.Title, viewModel);
        }

        #endregion

        #region -- Document Owner --
        /// <summary>
        /// Set by the hosting document manager; Close goes through it, and with no owner Close does
        /// nothing.
        /// </summary>
        public IDocumentOwner? DocumentOwner { get; set; }
        #endregion

        /// <summary>
        /// The order matters. The selected position is saved both as
        /// IncrementRounding_SelectedIndex and as the first point of the increment level, so
        /// reordering these entries changes what stored schemes mean.
        /// </summary>
        public List<string> IncrementRoundingMethods
        {
            get => new() { "Standard (Nearest)", "Rounding Down (Floor)", "Rounding Up (Ceiling)" };
        }

        /// <summary>
        /// Formatted with the current culture's currency pattern; for example, 0.05 becomes "$0.05"
        /// under en-US. Validation and save strip "$" and "," before parsing the chosen text back.
        /// </summary>
        public List<string> IncrementRoundingAmounts
        {
            get => new List<decimal> { .01M, .05M, .10M, .20M, .25M, .50M, 1.00M, 5.00M, 10.00M, 25.00M, 50.00M, 100.00M, 250.00M, 500.00M, 1000.00M }
                .Select(x => x.ToString("C2"))
                .ToList();
        }

        /// <summary>
        /// Has no equality check, so assigning the same index again still raises a notification and
        /// can mark the scheme dirty.
        /// </summary>
        public virtual int IncrementRounding_SelectedIndex
        {
            get => this.incrementRounding_SelectedIndex;
            set
            {
                this.incrementRounding_SelectedIndex = value;
                RaisePropertyChanged(nameof(IncrementRounding_SelectedIndex));

                // Don't mark dirty if this is initial loading
                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
        }

        public virtual bool IncrementRounding_IsChecked
        {
            get
            {
                // A scheme that cannot be edited reports increment rounding as off, whatever the
                // stored flag says.
                if (!CanEdit)
                {
                    return false;
                }

                return this.incrementRounding_IsChecked;
            }
            set
            {
                this.incrementRounding_IsChecked = value;

                // Checking increment rounding turns off rollback, range and ignore-whole-dollars;
                // unchecking it leaves those settings as they are.
                if (this.incrementRounding_IsChecked)
                {
                    this.RollbackRounding_IsChecked = false;
                    this.RangeRounding_IsChecked = false;
                    this.IgnoreWholeDollars_IsChecked = false;
                }

                // The enabled flags of the other modes depend on this one, so they are raised
                // together.
                RaisePropertiesChanged([nameof(IncrementRounding_IsChecked), nameof(RangeRounding_IsEnabled), nameof(RollbackRounding_IsEnabled)]);

                // Don't mark dirty if this is initial loading
                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
        }

        public virtual bool IgnoreWholeDollars_IsChecked
        {
            // Stored directly on the service's ActiveScheme object rather than in a field, so a
            // change alters that shared model at once, before any save. With no active scheme the
            // setter does nothing and the getter reads false.
            get => roundingSchemeService?.ActiveScheme?.WholeDollarIgnore ?? false;
            set
            {
                if (roundingSchemeService?.ActiveScheme != null)
                {
                    roundingSchemeService.ActiveScheme.WholeDollarIgnore = value;
                    RaisePropertyChanged(nameof(IgnoreWholeDollars_IsChecked));
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                }
            }
        }

        // Maximum increment amount for validation: $1,000.00
        private static readonly decimal MaxAcceptableIncrementAmount = 1000m;

        public virtual string IncrementRoundingAmountSelected
        {
            get => this.incrementText;
            set
            {
                // Only a real change raises a notification and marks dirty, so setting the same
                // text again during a load or from the binding leaves the state clean.
                if (value != this.incrementText)
                {
                    this.incrementText = value;
                    RaisePropertyChanged(nameof(IncrementRoundingAmountSelected));

                    // Don't mark dirty if this is initial loading
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                }
            }
        }

        public virtual string IncrementAboveText
        {
            get => incrementAboveText;
            set
            {
                if (value != this.incrementAboveText)
                {
                    this.incrementAboveText = value;
                    RaisePropertyChanged(nameof(IncrementAboveText));

                    // Don't mark dirty if this is initial loading
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                }
            }
        }

        /// <summary>
        /// Parsed only at save time; free text is accepted here and becomes 0 if it does not parse
        /// after "$" and "," are stripped.
        /// </summary>
        public virtual string IncrementRoundingOffsetText
        {
            get => incrementRoundingOffsetText;
            set
            {
                if (value != this.incrementRoundingOffsetText)
                {
                    this.incrementRoundingOffsetText = value;
                    RaisePropertyChanged(nameof(IncrementRoundingOffsetText));

                    // Don't mark dirty if this is initial loading
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                }
            }
        }

        /// <summary>
        /// Each read computes, and may create, a RoundingSchemes folder under the configured export
        /// path via SchemeDirectory.
        /// </summary>
        public virtual string ExportPath
        {
            get { return this.SchemeDirectory(applicationSettingsService.GetDefaultExportPath()); }
        }

        /// <summary>
        /// Same folder logic, based on the configured import path.
        /// </summary>
        public virtual string ImportPath
        {
            get { return this.SchemeDirectory(applicationSettingsService.GetDefaultImportPath()); }
        }

        public virtual string IntegerAboveValue
        {
            // Uses decimal.ToString in the current culture, so a value of 25 reads back as "25".
            get => integerAboveValue.ToString();
            set
            {
                // A failed parse leaves above at 0, so non-numeric input sets the threshold to 0
                // whenever that differs from the current value.
                decimal.TryParse(value, out decimal above);

                if (this.integerAboveValue != above)
                {
                    this.integerAboveValue = above;

                    // Integer rounding keeps a single row: the first row is created or updated
                    // with the threshold as FromValue and the selected option index as SetToValue.
                    // Example: text "25" with option 2 selected gives FromValue 25 and SetToValue
                    // 2.
                    RoundIntegerItems ??= [];

                    RoundingRange? row = RoundIntegerItems.FirstOrDefault();

                    if (row == null)
                    {
                        row = new RoundingRange
                        {
                            FromValue = this.integerAboveValue,
                            SetToValue = IntegerRoundingSelectedIndex,
                        };

                        RoundIntegerItems.Add(row);
                    }
                    else
                    {
                        row.FromValue = this.integerAboveValue;
                        row.SetToValue = IntegerRoundingSelectedIndex;
                    }

                    RaisePropertyChanged(nameof(IntegerAboveValue));

                    // Don't mark dirty if this is initial loading
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                }
            }
        }

        public virtual bool IntegerRoundingEnabled
        {
            get
            {
                // A known active scheme reports integer rounding off whatever the stored flag
                // says.
                if (roundingSchemeService?.ActiveScheme?.KnownRoundingScheme == true)
                {
                    return false;
                }

                return this.integerRoundingEnabled;
            }
            set
            {
                this.integerRoundingEnabled = value;
                RaisePropertyChanged(nameof(IntegerRoundingEnabled));

                // Don't mark dirty if this is initial loading
                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
        }

        public virtual List<string> IntegerRoundingOptions
        {
            // The list positions are what IntegerRoundingSelectedIndex stores; position 0 means
            // off.
            get => new() { "Do Nothing", "Round to the nearest Dollar", "Round UP to next whole dollar", "Round DOWN to next whole dollar" };
        }

        public virtual int IntegerRoundingSelectedIndex
        {
            get => integerRoundingSelectedIndex;
            set
            {
                // Runs only on a real change. The IntegerRoundingEnabled setter called below also
                // passes through DirtyIfLoaded.
                if (this.integerRoundingSelectedIndex != value)
                {
                    this.integerRoundingSelectedIndex = value;

                    // This setter decides on or off from the chosen option. The row in
                    // RoundIntegerItems receives the new index only the next time
                    // IntegerAboveValue changes.
                    if (integerRoundingSelectedIndex == 0)
                    {
                        IntegerRoundingEnabled = false;
                    }
                    else
                    {
                        IntegerRoundingEnabled = true;
                    }

                    RaisePropertyChanged(nameof(IntegerRoundingSelectedIndex));
                    RaisePropertyChanged(nameof(IntegerRoundingEnabled));

                    // Don't mark dirty if this is initial loading
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                }
            }
        }

        /// <summary>
        /// Set by DirtyIfLoaded and SetIsDirtyTrue, and cleared after loads, after a successful
        /// save or on discard. CanSave, CanRename and CanCopy depend on it, and callers of
        /// SaveAsync read it afterwards to learn whether the save succeeded.
        /// </summary>
        public virtual bool IsDirty { get; set; } = false;

        public virtual bool IsStaticScheme
        {
            // True when there is no active scheme, otherwise the active scheme's StaticScheme
            // flag.
            get => roundingSchemeService?.ActiveScheme == null || roundingSchemeService.ActiveScheme.StaticScheme;
        }

        public virtual bool RangeRounding_IsChecked
        {
            get
            {
                // For a known active scheme the getter copies the scheme's RangeRoundingEnabled
                // into the field on every read. Any value set earlier, including the false written
                // by LoadSchemeSelected, is replaced as soon as the property is read again.
                if (roundingSchemeService?.ActiveScheme?.KnownRoundingScheme == true)
                    {
                        rangeRounding_IsChecked = roundingSchemeService?.ActiveScheme?.RangeRoundingEnabled == true;
                    }

                return rangeRounding_IsChecked;
            }
            set
            {
                rangeRounding_IsChecked = value;

                // Rollback and increment availability depend on this flag, so their enabled states
                // are raised with it.
                RaisePropertiesChanged([nameof(RangeRounding_IsChecked), nameof(RollbackRounding_IsEnabled), nameof(IncrementRounding_IsEnabled)]);

                // Don't mark dirty if this is initial loading
                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
        }

        public virtual string RollBackAboveValue
        {
            get { return this.rollBackAboveValue; }
            set
            {
                // Notifies and marks dirty only on a real change. At save time the text is parsed
                // with decimal.TryParse, giving 0 when it does not parse.
                if (value != this.rollBackAboveValue)
                {
                    this.rollBackAboveValue = value;
                    RaisePropertyChanged(nameof(RollBackAboveValue));
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                }
            }
        }

        /// <summary>
        /// Filled once in the constructor from digitCollection and never replaced.
        /// </summary>
        public virtual ObservableCollection<int> RollBackDigits { get; }


        public virtual int RollbackDigitSelected
        {
            get => this.rollbackDigitSelected;
            set
            {
                // An incoming value equal to MaximumRetailValue is stored as 0. This matches
                // LoadRollBack, which turns a rollback SetValue equal to MaximumRetailValue into
                // digit 0.
                if (value == Convert.ToDecimal(applicationSettingsService.MaximumRetailValue))
                {
                    rollbackDigitSelected = 0;
                }
                else
                {
                    rollbackDigitSelected = value;
                }

                RaisePropertyChanged(nameof(RollbackDigitSelected));

                // Don't mark dirty if this is initial loading
                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
        }

        public virtual bool IncrementRounding_IsEnabled
        {
            get
            {
                // Increment rounding is offered only when the scheme is editable and neither
                // rollback nor range rounding is checked. Example: with rollback checked this
                // returns false, while range rounding stays enabled, since rollback and range can
                // be combined.
                if (!CanEdit || RollbackRounding_IsChecked == true || RangeRounding_IsChecked == true)
                {
                    return false;
                }

                return true;
            }
        }

        public virtual bool RangeRounding_IsEnabled
        {
            get
            {
                // Range rounding is unavailable while increment rounding is on; the miscellaneous
                // options and rollback below apply the same rule.
                if (!CanEdit || IncrementRounding_IsChecked == true)
                {
                    return false;
                }

                return true;
            }
        }

        public virtual bool MiscOptions_IsEnabled
        {
            get
            {
                if (!CanEdit || IncrementRounding_IsChecked == true)
                {
                    return false;
                }

                return true;
            }
        }

        public virtual bool RollbackRounding_IsEnabled
        {
            get
            {
                if (!CanEdit || IncrementRounding_IsChecked == true)
                {
                    return false;
                }

                return true;
            }
        }

        public virtual bool RollbackRounding_IsChecked
        {
            get
            {
                // A known active scheme reports rollback as off, whatever was loaded into the
                // field.
                if (roundingSchemeService?.ActiveScheme?.KnownRoundingScheme == true)
                    {
                        return false;
                    }

                return this.rollbackRounding_IsChecked;
            }
            set
            {
                this.rollbackRounding_IsChecked = value;

                // Turning rollback on with no threshold seeds "10" through the RollBackAboveValue
                // setter, so the level saved later has a threshold to parse.
                if (value == true && string.IsNullOrEmpty(this.RollBackAboveValue))
                {
                    this.RollBackAboveValue = "10";
                }

                // Range and increment availability depend on rollback, so they are raised
                // together.
                RaisePropertiesChanged([nameof(RollbackRounding_IsChecked), nameof(RangeRounding_IsEnabled), nameof(IncrementRounding_IsEnabled)]);

                // Don't mark dirty if this is initial loading
                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
        }

        /// <summary>
        /// These collections are bound to the grids. Replacing an instance raises a POCO change
        /// notification, while Add and Remove act on the bound collection directly. In the shown
        /// code RoundIntegerItems is filled only by the IntegerAboveValue setter.
        /// </summary>
        public virtual ObservableCollection<RoundingRange>? RoundIntegerItems { get; set; }

        public virtual ObservableCollection<RoundRightLeftViewModel>? RoundLeftItems { get; set; }

        /// <summary>
        /// Typed as object because the grid supplies the selection; CanRemoveRow checks it and
        /// RemoveRow casts it to RoundRightLeftViewModel.
        /// </summary>
        public virtual object? RoundLeftItemSelected { get; set; }

        public virtual ObservableCollection<RoundingRange>? RoundRangeItems { get; set; }

        public virtual object? RoundRangeItemSelected { get; set; }

        public virtual ObservableCollection<RoundRightLeftViewModel>? RoundRightItems { get; set; }

        public virtual object? RoundRightItemSelected { get; set; }

        /// <summary>
        /// Wraps each level, in list order, in a row view model for the given side of the decimal
        /// point. A null list throws, which LoadSchemeSelected catches and logs.
        /// </summary>
        private List<RoundRightLeftViewModel> GetEditViewModels(
            List<RoundingLevel> list, RoundingSideOfDecimal roundingSideOfDecimal)
        {
            List<RoundRightLeftViewModel> result = [];

            foreach (var item in list)
            {
                RoundRightLeftViewModel viewModel = RoundRightLeftViewModel.Create(item, roundingSideOfDecimal);

                result.Add(viewModel);
            }

            return result;
        }

        private ObservableCollection<RoundingRange> LoadRangeItems(
            List<RoundingLevel>? roundingDown)
        {
            // Missing or empty range data gives an empty, non-null collection, so the range grid
            // has a source.
            if (roundingDown == null || roundingDown.Count == 0)
            {
                return new ObservableCollection<RoundingRange>();
            }

            var collection = new ObservableCollection<RoundingRange>();

            foreach (var item in roundingDown)
            {
                // A level without points cannot supply a set value and is left out of the grid, so
                // it is also absent from the list SaveAsync writes next.
                if (item.Points == null || item.Points.Count == 0)
                {
                    continue;
                }

                // Only the first point becomes the row's set value. Example: a level from 10.00 to
                // 19.99 with points [14.99] becomes a row with From 10.00, To 19.99 and Set 14.99;
                // ConvertRoundingRangeToRoundingLevelList turns it back into the same shape.
                var FirstPoint = item.Points.First();

                var rangeItem = new RoundingRange
                {
                    FromValue = item.FromValue,
                    ToValue = item.ToValue,
                    SetToValue = FirstPoint,
                };

                collection.Add(rangeItem);
            }

            return collection;
        }

        private void LoadSchemeSelected(RoundingSchemeModel schemeToLoad)
        {
            // A null scheme leaves the editor unchanged, and no flag is touched.
            if (schemeToLoad == null)
            {
                return;
            }

            // Set flag BEFORE resetting IsDirty to prevent property setters from marking IsDirty=true
            // This prevents DirtyIfLoaded() from marking dirty during initial property assignments
            isLoadingScheme = true;

            // With isLoadingScheme set, none of the setters used below mark the scheme dirty, and
            // the RoundingSchemeSelected setter skips its save prompt.
            try
            {
                // Reset dirty state before loading
                IsDirty = false;

                // Push current to history if we're switching schemes
                if (localSelectedScheme != null && !string.Equals(localSelectedScheme.SchemeName, schemeToLoad.SchemeName, StringComparison.OrdinalIgnoreCase))
                {
                    schemeHistory.Push(localSelectedScheme.SchemeName);
                }

                localSelectedScheme = schemeToLoad;

                // New collection instances replace the old ones, so the POCO properties notify and
                // the grids rebind to the loaded rows.
                RoundRightItems = new(GetEditViewModels(schemeToLoad.RoundingRight, RoundingSideOfDecimal.Right));

                RoundLeftItems = new(GetEditViewModels(schemeToLoad.RoundingLeft, RoundingSideOfDecimal.Left));

                // Don't include header row for collection
                RoundRangeItems = LoadRangeItems(schemeToLoad.RoundingRange);

                // Load rollback and range settings first
                RollbackRounding_IsChecked = schemeToLoad.RollbackDigitEnabled;

                // Known schemes, and schemes without rollback, end with the checkbox off.
                // RollBackAboveValue and RollbackDigitSelected are not reset here, so when no
                // rollback level is loaded they keep the values of the previous scheme.
                if (!schemeToLoad.KnownRoundingScheme && schemeToLoad.RollbackDigitEnabled)
                {
                    LoadRollBack(schemeToLoad.RoundingRollBack);
                }
                else
                {
                    RollbackRounding_IsChecked = false;
                }

                RangeRounding_IsChecked = schemeToLoad.RangeRoundingEnabled;

                // Load increment - this must come AFTER other settings as it sets IncrementRounding_IsChecked
                LoadIncrement(schemeToLoad.RoundingIncrement);

                // Enforce mutual exclusivity for known schemes
                if (schemeToLoad.KnownRoundingScheme)
                {
                    // Applied last so these settings hold whatever the earlier steps set; none of
                    // these setters mark the scheme dirty while isLoadingScheme is true.
                    RangeRounding_IsChecked = false;
                    RollbackRounding_IsChecked = false;
                    IntegerRoundingEnabled = false;
                }

                // Checks the freshly loaded right-of-decimal rows and may rewrite the last row's
                // To or append a closing row up to MaximumRetailValue, so the grid can show one
                // row more than the stored scheme.
                VerifyUpperLimitRight();

                if (schemeToLoad.StaticScheme)
                {
                    // Static detail is read only for static schemes; for other schemes
                    // StaticRoundingItems keeps whatever it last held.
                    LoadStaticSchemeDetail(schemeToLoad);
                }
            }
            catch (Exception ex)
            {
                // A failure part-way leaves the fields loaded so far in place and skips the
                // remaining steps; the finally block still clears the loading flag and IsDirty.
                this.logger.LogError(ex, "Error loading scheme");
            }
            finally
            {
                // Clear flag AFTER everything is done
                isLoadingScheme = false;
                // Ensure we're not left in a dirty state after loading
                IsDirty = false;
            }

            // A full refresh covers computed properties such as CanEdit and the enabled flags that
            // none of the setters above raised.
            RaisePropertiesChanged();
        }

        private void LoadRollBack(List<RoundingLevel>? roundingRollBack)
        {
            // Only the first rollback level is used. Example: FromValue 10 with SetValue 7 gives
            // threshold text "10.00", the checkbox on and digit 7; a SetValue equal to
            // MaximumRetailValue gives digit 0.
            if (roundingRollBack != null)
            {
                var rollbackRounding = roundingRollBack.FirstOrDefault();

                if (rollbackRounding != null)
                {
                    this.RollBackAboveValue = rollbackRounding.FromValue.ToString("N2").ToString();
                    this.RollbackRounding_IsChecked = true;

                    //Highest (Single Digit) Rollback
                    if (rollbackRounding.SetValue == applicationSettingsService.MaximumRetailValue)
                    {
                        this.RollbackDigitSelected = 0;
                    }
                    else
                    {
                        // Convert.ToInt32 rounds a decimal to the nearest integer, with halves
                        // going to the even number, rather than truncating.
                        this.RollbackDigitSelected = Convert.ToInt32(rollbackRounding.SetValue);
                    }
                }
            }
        }

        private void LoadStaticSchemeDetail(RoundingSchemeModel schemeToLoad)
        {
            // Detail rows are joined to the scheme by name through a query parameter, and a null
            // result from the query is treated as no rows.
            List<RoundingSchemeDetail> list =
                    this.databaseService.Query<RoundingSchemeDetail>(
                        "SELECT d.* FROM RoundingSchemeDetail d INNER JOIN RoundingScheme s on s.ID = d.RoundingScheme_ID WHERE s.SchemeName = @SchemeName;",
                        new { schemeToLoad.SchemeName })
                    ?? [];

            // Rows are ordered by LevelIndex, so the grid follows the stored level order rather
            // than the amounts.
            List<RoundingRange> roundingRanges = list
                .OrderBy(x => x.LevelIndex)
                .ToList()
                .Select(x => new RoundingRange
                {
                    FromValue = x.FromAmount,
                    ToValue = x.ToAmount,
                    SetToValue = x.SetAmount,
                })
                .ToList();

            // Replacing the collection, instead of clearing it, lets the POCO property notify the
            // static grid.
            this.StaticRoundingItems = new ObservableCollection<RoundingRange>(roundingRanges);
        }

        /// <summary>
        /// Loads increment data from the scheme and restores the increment UI state.
        /// </summary>
        /// <param name="increment">Increment list containing both data points (if active) and UI settings rows.</param>
        private void LoadIncrement(
            List<RoundingLevel>? increment)
        {
            // Start from the editor defaults so a scheme without increment data does not keep the
            // values shown for the previous scheme.
            IncrementRounding_IsChecked = false;
            // These resets run while LoadSchemeSelected holds isLoadingScheme, so they do not mark
            // the scheme dirty; the text setters notify only when the text actually changes.
            IncrementRoundingAmountSelected = "$0.05";
            IncrementAboveText = "$0.00";
            IncrementRounding_SelectedIndex = 0;
            IncrementRoundingOffsetText = "$0.00";

            // Only the first level that is not a settings row is read, and it counts only with a
            // FromValue above 0. CreateRoundingIncrement writes a level under the same condition,
            // so a checked increment with a $0.00 threshold is never written and loads back
            // unchecked.
            if (increment?.Count > 0)
            {
                // Load the actual increment data (filters out UI settings by checking SetValue != 99999.99)
                // UI settings have SetValue == 99999.99, data points have actual increment amounts
                var incrementRoundingItem = increment
                    .Where(x => x.SetValue != 9999999m / 100)  // UI settings use 99999.99 as sentinel
                    .FirstOrDefault();

                // Check if we have valid increment data (FromValue must be > 0, regardless of SetValue)
                if (incrementRoundingItem != null && incrementRoundingItem.FromValue > 0)
                {
                    IncrementRounding_IsChecked = true;
                    // Example: a level with From 10 and SetValue 0.25 fills the amount as "$0.25"
                    // and the threshold as "$10.00" under en-US formatting.
                    IncrementRoundingAmountSelected = incrementRoundingItem.SetValue.ToString("C2");
                    IncrementAboveText = incrementRoundingItem.FromValue.ToString("C2");

                    // Here the method index and offset come from dedicated properties of the
                    // level, while CreateRoundingIncrement stores them as the level's two points.
                    IncrementRounding_SelectedIndex = incrementRoundingItem.IncrementRounding_SelectedIndex;
                    IncrementRoundingOffsetText = incrementRoundingItem.IncrementRounding_OffsetAmount.ToString("C2");
                }
            }
        }

        /// <summary>
        /// Not set in the constructor; it is first assigned when a static scheme loads or an Excel
        /// sheet is imported, so bindings see null before that.
        /// </summary>
        public virtual ObservableCollection<RoundingRange> StaticRoundingItems { get; set; }

        /// <summary>
        /// Caption shown by the document host.
        /// </summary>
        public object Title => "Edit Rounding Scheme";

        /// <summary>
        /// Reading queries the database each time the binding asks, unless IsBusy is true. Writing
        /// updates the database immediately, outside save and dirty tracking, so a new limit is
        /// kept even if the user later discards other edits.
        /// </summary>
        public virtual int UpperLimit
        {
            get
            {
                // Don't query database if already busy (e.g., during initial load) to avoid connection timeouts
                if (!IsBusy)
                {
                    try
                    {
                        // ISNULL turns a missing stored value into 10000. A failed query is
                        // swallowed by the empty catch, and the stored field is returned.
                        var value = databaseService.QueryFirst<decimal>("SELECT ISNULL(UpperLimit, 10000) as UpperLimit FROM [RoundingScheme] WHERE [SchemeName] =  @SchemeName;", new { RoundingSchemeSelected.SchemeName });
                        // Zero and negative results are ignored, and the cast drops any fraction;
                        // for example, 10000.75 becomes 10000.
                        if (value > 0)
                        {
                            upperLimit = (int)value;
                        }
                    }
                    catch
                    {
                        // If query fails (e.g., connection issue), return backing field value
                        // This can happen if database is busy or SchemeName is not valid yet
                    }
                }
                return upperLimit;
            }
            set
            {
                upperLimit = value;
                // A parameterised update keyed by scheme name; the notification afterwards makes
                // bindings read the getter again, which queries the stored value.
                string sql = "UPDATE [RoundingScheme] SET UpperLimit = @UpperLimit WHERE [SchemeName] = @SchemeName;";
                databaseService.Execute(sql,
                    new { UpperLimit = (decimal)upperLimit, SchemeName = RoundingSchemeSelected.SchemeName });

                RaisePropertyChanged(nameof(UpperLimit));
            }
        }

        /// <summary>
        /// Fixed choices offered for UpperLimit, as a fresh collection per read.
        /// </summary>
        public virtual ObservableCollection<int> UpperLimits
        {
            get => new(new List<int> { 10000, 100000, 1000000 });
        }

        /// <summary>
        /// Each of these properties asks the view for the registered DevExpress service on every
        /// access.
        /// </summary>
        protected IDispatcherService DispatcherService { get { return this.GetService<IDispatcherService>(); } }

        protected IDocumentManagerService DocumentManagerService { get { return this.GetService<IDocumentManagerService>(); } }

        protected IMessageBoxService MessageBoxService { get { return this.GetService<IMessageBoxService>(); } }

        protected IOpenFileDialogService OpenFileDialogService { get { return this.GetService<IOpenFileDialogService>(); } }

        protected ISaveFileDialogService SaveFileDialogService { get { return this.GetService<ISaveFileDialogService>(); } }

        /// <summary>
        /// rowType is matched case-insensitively; only "RIGHT" and "LEFT" do anything, and other
        /// values are ignored.
        /// </summary>
        public void AddRow(string rowType)
        {
            // Determine the table being processed.
            switch (rowType.ToUpper(CultureInfo.InvariantCulture))
            {
                case "RIGHT":
                    List<RoundRightLeftViewModel> allViewModels = RoundRightItems.ToList();
                    // A new right row spans 0.01 to MaximumRetailValue with ten zero points, one
                    // per point column, so the cell validators can index any point.
                    var rightModel = new RoundingLevel(
                        0.01M,
                        applicationSettingsService.MaximumRetailValue,
                        applicationSettingsService.MaximumRetailValue, null)
                    {
                        Points = [],
                    };

                    // Initialize Points[0..9] to 0
                    while (rightModel.Points.Count < 10)
                    {
                        rightModel.Points.Add(0M);
                    }

                    // The new row starts one cent above the largest To. Example: a last To of 4.99
                    // gives From 5.00; its To stays MaximumRetailValue until edited.
                    if (RoundRightItems != null && allViewModels.Count > 0)
                    {
                        var maxValue = allViewModels
                            .Max(x => Convert.ToDecimal(x.ToValue));

                        rightModel.FromValue = maxValue + 0.01M;
                    }

                    var vmRight = RoundRightLeftViewModel
                        .Create(rightModel, RoundingSideOfDecimal.Right);

                    allViewModels.Add(vmRight);

                    // A new collection instance is assigned instead of adding in place, so the
                    // POCO property raises a change and the grid rebinds.
                    RoundRightItems = new(allViewModels);

                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));

                    break;

                case "LEFT":
                    // A new left row spans 10 to 99999 and is created with null as its points
                    // argument; OnValidateCellLeft pads a missing points list to ten zeros when
                    // the row is edited.
                    var leftModel = new RoundingLevel(10M, 99999M, 99999M, null);

                    // The new row starts at the whole-dollar part of the largest To. Example: a
                    // largest To of 49.99 gives From 49.
                    if (RoundLeftItems != null && RoundLeftItems.Count > 0)
                    {
                        // Determine the maximum value in the "Left" table by converting each EditViewModel.ToValue (a string) to decimal.
                        decimal maxLeft = RoundLeftItems
                                .Max(x => Convert.ToDecimal(x.ToValue));

                        // Set the FromValue to the truncated maximum of the Left table.
                        leftModel.FromValue = Math.Truncate(maxLeft);
                    }

                    var lvmLeft = RoundRightLeftViewModel.Create(leftModel, RoundingSideOfDecimal.Left);

                    // Unlike the right grid, the row is added to the existing collection, and
                    // nothing is added when RoundLeftItems is null.
                    RoundLeftItems?.Add(lvmLeft);

                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                    break;
            }
        }

        /// <summary>
        /// Checks the service's active scheme and ignores rowType, so both grids are enabled or
        /// disabled together.
        /// </summary>
        public bool CanAddRow(string rowType)
        {
            // Can't add rows to built-in/known read-only rounding schemes
            if (roundingSchemeService?.ActiveScheme?.KnownRoundingScheme == true)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Closing is never blocked here; WindowClosingAsync handles unsaved changes.
        /// </summary>
        public bool CanClose() => true;

        public bool CanCopy()
        {
            // Allowed with no unsaved edits, or when the shown scheme is known; a dirty, editable
            // scheme blocks it.
            if (!IsDirty || localSelectedScheme?.KnownRoundingScheme == true)
            {
                return true;
            }

            return false;
        }

        public bool CanDelete()
        {
            // Only known schemes are blocked here; AllowDelete checks references when the command
            // runs.
            if (localSelectedScheme?.KnownRoundingScheme == true)
            {
                return false;
            }

            return true;
        }

        public bool CanRemoveRow(string rowType)
        {
            // Can't remove rows from built-in/known read-only rounding schemes
            if (localSelectedScheme?.KnownRoundingScheme == true)
            {
                return false;
            }

            // Requires a selected row in the named grid. Any other rowType, including a range,
            // returns false; range rows are removed through the grid and ValidateRangeRowDeletion.
            switch (rowType.ToUpper(CultureInfo.InvariantCulture))
            {
                case "RIGHT": return this.RoundRightItemSelected != null;
                case "LEFT": return this.RoundLeftItemSelected != null;
                default: return false;
            }
        }

        public bool CanRename()
        {
            // Needs a clean editor and an editable active scheme. Rename works from the service's
            // active name rather than the shown scheme.
            if (!IsDirty && this.roundingSchemeService?.ActiveScheme?.KnownRoundingScheme != true)
            {
                return true;
            }

            return false;
        }

        public bool CanSave()
        {
            // Needs unsaved edits, an active scheme name and an active scheme that is not known;
            // CanSaveAsync below applies the identical test for the SaveAsync command.
            if (IsDirty && roundingSchemeService?.ActiveSchemeName != null &&
                roundingSchemeService?.ActiveScheme?.KnownRoundingScheme != true)
            {
                return true;
            }

            return false;
        }

        public bool CanSaveAsync()
        {
            if (IsDirty && roundingSchemeService?.ActiveSchemeName != null &&
                roundingSchemeService?.ActiveScheme?.KnownRoundingScheme != true)
            {
                return true;
            }

            return false;
        }

        public bool CanSetDefault()
        {
            // Enabled whenever the service has an active scheme.
            return roundingSchemeService?.ActiveScheme != null;
        }

        /// <summary>
        /// Checks the active rounding scheme, offering to save pending changes first, and shows the result dialog.
        /// </summary>
        public async Task CheckSchemeAsync()
        {
            // Guard against null active scheme
            if (roundingSchemeService?.ActiveScheme == null)
            {
                return;
            }

            // With unsaved edits, Yes saves and continues only if IsDirty was cleared. Any other
            // answer besides Cancel stops with a message instead of discarding, so the check runs
            // against saved data.
            if (IsDirty)
            {
                MessageResult result = this.SaveChanges();
                switch (result)
                {
                    case MessageResult.Cancel:
                        return;
                    case MessageResult.Yes:
                        await this.SaveAsync();

                        // Verify save succeeded before proceeding with check
                        if (IsDirty)
                        {
                            _ = MessageBoxService.ShowMessage("Save failed. Cannot check scheme with unsaved changes.", 
                                "Check Cancelled", MessageButton.OK, MessageIcon.Warning);
                            return;
                        }

                        break;
                    default:
                        _ = MessageBoxService.ShowMessage("Please save or discard changes before checking the scheme.", 
                            "Check Cancelled", MessageButton.OK, MessageIcon.Information);
                        return;
                }
            }

            // Create and initialize the view model
            using var checkViewModel = DI.Get<RoundingSchemeCheckViewModel>();
            
            // Show progress splash while populating the data
            await this.progressUpdater.RunWithSplashAsync(async () =>
            {
                // Population runs inside the splash. The using declaration disposes checkViewModel
                // when this method ends, after the modal dialog has closed.
                await checkViewModel.InitializeCheckViewAsync(roundingSchemeService.ActiveScheme);
            }, "Checking Rounding Scheme...");

            // Activate the window before showing the dialog to ensure it appears in foreground
            await dispatcher.InvokeAsync(() =>
            {
                // The main window is activated at Background priority, after pending
                // higher-priority dispatcher work, before the modal dialog is opened over it.
                Application.Current.MainWindow?.Activate();
            }, DispatcherPriority.Background);
            
            // Small delay to ensure activation completes before showing dialog
            await Task.Delay(50);

            // Show the dialog
            this.DialogServiceSchemeCheck?.ShowDialog([], "Rounding Scheme Check", checkViewModel);
        }

        public void Close()
        {
            // Passes force: true to the owner; with no owner set nothing happens.
            this.DocumentOwner?.Close(owner: this, force: true);
        }

        public async Task Copy()
        {
            // Unsaved edits are handled only for an editable active scheme; for a known scheme the
            // copy goes straight to the name prompt.
            if (IsDirty && roundingSchemeService.ActiveScheme?.KnownRoundingScheme != true)
            {
                MessageResult result = this.SaveChanges();
                switch (result)
                {
                    case MessageResult.Cancel:
                        return;
                    // Yes saves and stops if the save failed. The default branch reloads the
                    // active scheme, so the discarded edits leave the grids.
                    case MessageResult.Yes:
                        await this.SaveAsync();

                        if (IsDirty)
                        {
                            return;
                        }

                        break;
                    default:
                        IsDirty = false;
                        if (roundingSchemeService.ActiveScheme != null)
                        {
                            LoadSchemeSelected(roundingSchemeService.ActiveScheme);
                        }
                        break;
                }
            }

            IsDirty = false;

            // An empty result means the dialog was cancelled or closed without confirming.
            var NewName = this.GetSchemeName("Rounding Scheme Name", "Enter NEW scheme name", "Copy", string.Empty);

            if (!string.IsNullOrEmpty(NewName))
            {
                // A name already known to the service stops the copy with a warning.
                if (roundingSchemeService.SchemeNameExists(NewName))
                {
                    MessageBoxService.Show("A scheme already exisits with that name!", "Scheme Name Taken", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Held across the copy and the reload, so neither the RoundingSchemeSelected
                // setter nor the setters touched by LoadSchemeSelected prompt or mark dirty; the
                // finally block releases it even when the copy throws.
                isLoadingScheme = true;
                IsDirty = false;
                bool copySucceeded = false;

                try
                {
                    // The source is the scheme shown in the editor, falling back to the active
                    // name, and the service performs the copy. Its bool result decides what
                    // happens next.
                    copySucceeded = await this.progressUpdater.RunWithSplashAsync<bool>(async () =>
                    {
                        // Copy the scheme server-side (all rows in one atomic INSERT...SELECT)
                        var copyContextName = localSelectedScheme?.SchemeName ?? roundingSchemeService.ActiveSchemeName;
                        
                        // Perform the copy
                        return await roundingSchemeService.CopySchemeAsync(copyContextName, NewName);
                    }, "Copying Rounding Scheme...");

                    if (copySucceeded)
                    {
                        // Load the new scheme from the updated collection
                        var copiedScheme = roundingSchemeService.RoundingSchemes
                                .FirstOrDefault(x => string.Equals(x.SchemeName, NewName, StringComparison.OrdinalIgnoreCase));
                        
                        // If the service's list has no scheme with the new name, the editor stays
                        // on the source scheme although the copy reported success.
                        if (copiedScheme != null)
                        {
                            LoadSchemeSelected(copiedScheme);
                        }
                    }
                }
                finally
                {
                    isLoadingScheme = false;
                    IsDirty = false;
                }

                if (copySucceeded)
                {
                    // The lists and every command state that depends on the shown scheme are
                    // refreshed, so the copy appears and its edit permissions apply.
                    RaisePropertiesChanged([nameof(RoundingSchemes), nameof(RoundingSchemeNames), nameof(RoundingSchemeSelected),
                    nameof(KnownRoundingScheme), nameof(CanEdit), nameof(CanDelete), nameof(CanCopy), nameof(CanRename)]);

                    this.OnNotification?.Invoke(this, new NotificationEventArgs($"Rounding Scheme {NewName}", "Copied Successfully", string.Empty));
                }
                else
                {
                    MessageBoxService.ShowMessage("Unable to copy scheme!", "Copy Failed", MessageButton.OK, MessageIcon.Error);
                }
            }
        }

        /// <summary>
        /// Same flow as NewScheme, but the service creates a static scheme; the returned model is
        /// loaded only when the service gives one back.
        /// </summary>
        public async Task CreateStaticScheme()
        {
            var schemeName = GetSchemeName("Static Scheme Name", "Enter NEW static scheme name", "Create New", string.Empty);

            // An empty name means the prompt was cancelled.
            if (string.IsNullOrEmpty(schemeName))
            {
                return;
            }

            // Validate scheme name doesn't already exist
            if (roundingSchemeService.SchemeNameExists(schemeName))
            {
                MessageBoxService.Show("A scheme already exists with that name!", "Scheme Name Taken", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var newScheme = await this.progressUpdater.RunWithSplashAsync(async () =>
             {
                 return await roundingSchemeService.CreateStaticSchemeAsync(schemeName);
             }, "Creating Static Scheme...", $"Creating {schemeName}");

            if (newScheme != null)
            {
                await Task.Delay(100);
                LoadSchemeSelected(newScheme);
                IsDirty = false;

                RaisePropertiesChanged();

                logger.LogInformation("New static scheme created and loaded: {SchemeName}", schemeName);
            }
            else
            {
                MessageBoxService.ShowMessage("Failed to create static scheme!", "Creation Error", MessageButton.OK, MessageIcon.Error);
            }

        }

        public async Task Delete()
        {
            // Derive the scheme to delete from the scheme the editor is showing,
            // falling back to the active scheme name.
            var schemeName = this.localSelectedScheme?.SchemeName
                             ?? roundingSchemeService.ActiveSchemeName;

            // AllowDelete shows its own message when the scheme is still referenced, so nothing
            // more is shown here on refusal.
            if (AllowDelete(schemeName))
            {
                var message = new System.Text.StringBuilder();
                message.AppendLine("Are you sure you want to delete");
                message.AppendLine($"Rounding Scheme: {schemeName}?");
                message.AppendLine(string.Empty);
                message.AppendLine("There is no UNDO for this action!");

                MessageResult result = MessageBoxService.ShowMessage(message.ToString(),
                    "Delete Rounding Scheme", MessageButton.YesNo, MessageIcon.Question);

                if (result == MessageResult.Yes)
                {
                    // Held across the delete and the reload, so loading the fallback scheme
                    // neither prompts nor marks the editor dirty.
                    isLoadingScheme = true;
                    IsDirty = false;
                    try
                    {
                        // A false result keeps the editor on the deleted scheme's data and points
                        // the user to the log; the finally block still clears the flag.
                        if (!await roundingSchemeService.DeleteSchemeByNameAsync(schemeName))
                        {
                            MessageBoxService.ShowMessage(
                                $"Failed to delete Rounding Scheme: {schemeName}.\n\nPlease check the log file for details.",
                                "Delete Failed", MessageButton.OK, MessageIcon.Error);
                            return;
                        }

                        RoundingSchemeModel? schemeToLoad = null;
                        var collection = roundingSchemeService.RoundingSchemes;
                        // Pops names until one still exists in the service list.
                        // LoadSchemeSelected pushes the name it switches away from, so the history
                        // can hold names that no longer exist, and the lookup skips them. Example:
                        // viewing A, then B, then C and deleting C loads B, or A when B is gone.
                        while (schemeHistory.Count > 0)
                        {
                            var previous = schemeHistory.Pop();
                            schemeToLoad = collection.FirstOrDefault(x => string.Equals(x.SchemeName, previous, StringComparison.OrdinalIgnoreCase));
                            if (schemeToLoad != null)
                            {
                                break;
                            }
                        }

                        // With an exhausted history the first scheme in the list is shown. When
                        // the list is empty nothing is loaded, and the grids keep the deleted
                        // scheme's rows.
                        schemeToLoad ??= collection.FirstOrDefault();

                        if (schemeToLoad != null)
                        {
                            LoadSchemeSelected(schemeToLoad);
                        }
                    }
                    finally
                    {
                        isLoadingScheme = false;
                        IsDirty = false;
                    }

                    RaisePropertiesChanged([nameof(RoundingSchemes), nameof(RoundingSchemeNames), nameof(RoundingSchemeSelected),
                    nameof(KnownRoundingScheme), nameof(CanEdit), nameof(CanDelete), nameof(CanCopy), nameof(CanRename)]);

                    this.OnNotification?.Invoke(this, new NotificationEventArgs($"Rounding Scheme {schemeName}", "Deleted Successfully", string.Empty));
                }
            }
        }

        public void Dispose()
        {
            // Detaches from the shared progress service so it stops calling into this view model.
            this.progressService.OnProgressEvent -= OnProgressServiceEventHandler!;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Writes the service's active scheme, not the grid contents, as indented JSON to the
        /// chosen .bak file, replacing any existing file. Unsaved grid edits are left out, but the
        /// whole-dollar flag is included because the editor writes it straight into the active
        /// scheme.
        /// </summary>
        public void Export()
        {
            SaveFileDialogService.Title = $"Export Rounding Scheme";
            SaveFileDialogService.DefaultExt = "bak";
            SaveFileDialogService.DefaultFileName = $"{roundingSchemeService.ActiveSchemeName}.bak";
            SaveFileDialogService.Filter = "Rounding Backup Files (.bak)|*.bak|All Files (*.*)|*.*";
            SaveFileDialogService.FilterIndex = 1;

            if (SaveFileDialogService.ShowDialog())
            {
                RoundingSchemeDTO contents = RoundingSchemeDTO.FromRoundingSchemeC(roundingSchemeService.ActiveScheme);

                // File errors are not caught here and propagate to the command caller.
                File.WriteAllText(SaveFileDialogService.File.GetFullName(), JsonConvert.SerializeObject(contents, Newtonsoft.Json.Formatting.Indented));

                var sb = new StringBuilder();

                sb.AppendLine($"Rounding Scheme '{roundingSchemeService.ActiveSchemeName}' was exported to");
                sb.AppendLine($"{SaveFileDialogService.File.GetFullName()}");

                MessageBoxService.ShowMessage(sb.ToString(), "Rounding Scheme Exported", MessageButton.OK, MessageIcon.Information);
            }
        }

        public string GetSchemeName(string title, string message, string saveButtonText, string seedText)
        {
            // Created on the first call and reused; the message and the name list given here apply
            // only to that first creation.
            schemeNameViewModel ??= RoundingSchemeNameInputViewModel.Create(message, roundingSchemeService.GetRoundingSchemeNameList());

            // An empty seed leaves whatever name the dialog last held, so a name typed in an
            // earlier cancelled prompt shows up again; Rename passes the current name as the seed.
            if (!string.IsNullOrEmpty(seedText))
            {
                schemeNameViewModel.SchemeName = seedText;
            }

            // The command's execute action is empty. Its can-execute keeps Save disabled while the
            // typed name already exists, and the dialog service returns whichever command was
            // clicked.
            var saveCommand = new UICommand()
            {
                Caption = saveButtonText,
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(x => { }, x => CanUseSchemeName(schemeNameViewModel)),
            };

            var cancelCommand = new UICommand()
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false,
            };

            // With no registered dialog service the result is null, and the method returns an
            // empty string, the same as Cancel.
            var dialogResult = this.DialogServiceSchemeName?.ShowDialog(GetCommands(),
                string.IsNullOrEmpty(title) ? "Enter Rounding Scheme Name" : title,
                schemeNameViewModel);

            //NOTE:  We handle all validation in the saveCommand above                
            if (dialogResult == saveCommand)
            {
                return schemeNameViewModel.SchemeName;
            }

            return string.Empty;

            IEnumerable<UICommand> GetCommands()
            {
                // The order of this list is the order of the dialog buttons.
                return [cancelCommand, saveCommand];
            }
        }

        public async Task Import()
        {
            SaveFileDialogService.Title = $"Import Rounding Scheme";
            SaveFileDialogService.Filter = "Rounding Backup Files (.bak)|*.bak|All Files (*.*)|*.*";
            SaveFileDialogService.FilterIndex = 1;
        }

        /// <summary>
        /// Imports a static scheme from an Excel file whose first row holds 'From', 'To' and 'Set' headers.
        /// </summary>
        public async Task ImportExcelStatic()
        {
            this.OpenFileDialogService.Title = "Import Static Scheme from Excel";
            this.OpenFileDialogService.Filter = "Excel(.xlsx)|*.xlsx|Excel(.xls)|*.xls|All Files (*.*)|*.*";
            this.OpenFileDialogService.FilterIndex = 0;

            // The dialog opens in a RoundingSchemes folder taken from the application settings,
            // which is created first if it does not exist.
            string alveTroPath = applicationSettingsService.GetFenteBexubPath("RoundingSchemes");

            if (!Directory.Exists(alveTroPath))
            {
                Directory.CreateDirectory(alveTroPath);
            }

            this.OpenFileDialogService.InitialDirectory = alveTroPath;

            if (OpenFileDialogService.ShowDialog())
            {
                var excelFile = OpenFileDialogService.Files.First();
                var fileNameExcel = excelFile.GetFullName();

                using (Workbook workbook = new())
                {
                    // The workbook is loaded with the DevExpress Spreadsheet API and disposed at
                    // the end of the using block.
                    await workbook.LoadDocumentAsync(fileNameExcel);

                    // Header columns are found by scanning the first row of each sheet, and the
                    // first sheet where all three are known is used. The three indices are not
                    // reset between sheets, so a header found on an earlier sheet still counts for
                    // a later one.
                    int indexToUse = -1;
                    int fromIndex = -1, toIndex = -1, setIndex = -1;

                    foreach (var sheet in workbook.Worksheets)
                    {
                        var usedRange = sheet.GetUsedRange();

                        for (int j = 0; j < usedRange.ColumnCount; j++)
                        {
                            var cell = sheet.Cells[0, j].Value;

                            if (cell.IsText)
                            {
                                // Matching is a case-insensitive substring test, tried in the
                                // order from, to, set, with one role per column and the first
                                // match winning. Example: headers "From", "Set To Value", "To"
                                // make the second column the To column, because it contains "to";
                                // the third column then matches nothing.
                                if (cell.TextValue.Contains("from", StringComparison.OrdinalIgnoreCase) &&
                                    fromIndex < 0)
                                {
                                    fromIndex = j;
                                }
                                else if (cell.TextValue.Contains("to", StringComparison.OrdinalIgnoreCase) &&
                                    toIndex < 0)
                                {
                                    toIndex = j;
                                }
                                else if (cell.TextValue.Contains("set", StringComparison.OrdinalIgnoreCase) &&
                                    setIndex < 0)
                                {
                                    setIndex = j;
                                }
                            }
                        }

                        if (fromIndex >= 0 && toIndex >= 0 && setIndex >= 0)
                        {
                            // Found an eligible index for this sheet
                            indexToUse = workbook.Worksheets.IndexOf(sheet);
                            break;
                        }
                    }

                    if (indexToUse >= 0 && workbook.Worksheets[indexToUse] is Worksheet indexWorksheet)
                    {
                        List<RoundingRange> roundingList = [];
                        List<int> invalidRows = [];

                        var usedRange = indexWorksheet.GetUsedRange();

                        // Data starts on the second sheet row. A row with all three cells numeric
                        // becomes a range, a row with none is skipped as blank, and a partly
                        // filled row is reported by its 1-based sheet number, so zero-based row 4
                        // is reported as row 5.
                        for (int row = 1; row < usedRange.RowCount; row++)
                        {
                            int valid = 0;
                            var fromRange = new RoundingRange();

                            if (indexWorksheet.Cells[row, fromIndex].Value.IsNumeric)
                            {
                                valid += 1;
                                // The cell's numeric value is a double and is cast to decimal.
                                fromRange.FromValue = (decimal)indexWorksheet.Cells[row, fromIndex].Value.NumericValue;
                            }

                            if (indexWorksheet.Cells[row, toIndex].Value.IsNumeric)
                            {
                                valid += 1;
                                fromRange.ToValue = (decimal)indexWorksheet.Cells[row, toIndex].Value.NumericValue;
                            }

                            if (indexWorksheet.Cells[row, setIndex].Value.IsNumeric)
                            {
                                valid += 1;
                                fromRange.SetToValue = (decimal)indexWorksheet.Cells[row, setIndex].Value.NumericValue;
                            }

                            if (valid == 3)
                            {
                                roundingList.Add(fromRange);
                            }
                            else if (valid != 0)
                            {
                                invalidRows.Add(row + 1);
                            }
                        }


                        // Define a string to hold the alert message.
                        if (invalidRows.Count > 0)
                        {
                            // Any partly filled row cancels the whole import; the warning lists
                            // those rows and StaticRoundingItems stays unchanged.
                            var alert = string.Join(", ", invalidRows);

                            MessageBoxService.ShowMessage($"There are potential errors/invalid data in file ('{Path.GetFileName(fileNameExcel)}') at the following rows: \n" + alert, "Invalid Excel Format", MessageButton.OK, MessageIcon.Warning);
                        }
                        else
                        {
                            // Get the rounding range item collection in FromValue order.
                            this.StaticRoundingItems = new ObservableCollection<RoundingRange>(roundingList
                                .OrderBy(x => x.FromValue)
                                .ToList());

                            // The rows are sorted by From, and the editor is marked dirty
                            // directly, without the loading and busy checks of DirtyIfLoaded.
                            this.SetIsDirtyTrue(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                        }
                    }
                    else
                    {
                        // Shown when no sheet provided all three header columns.
                        MessageBoxService.ShowMessage($"This file ('{Path.GetFileName(fileNameExcel)}') has an invalid format.  No valid Worksheet was found in the file." +
                            "\n\nRow 1 must have header values containing 'From', 'To' and 'Set'." +
                            "\n\nCheck file format!", "Invalid Excel Format", MessageButton.OK, MessageIcon.Warning);
                    }
                }
            }
        }

        public async Task NewScheme()
        {
            // Prompts for a name, rejects names the service already knows, lets the service create
            // the scheme under a splash, then loads the returned model with dirty tracking
            // cleared.
            var schemeName = GetSchemeName("Rounding Scheme Name", "Enter NEW scheme name", "Create New", string.Empty);

            if (string.IsNullOrEmpty(schemeName))
            {
                return;
            }

            // Validate scheme name doesn't already exist
            if (roundingSchemeService.SchemeNameExists(schemeName))
            {
                MessageBoxService.Show("A scheme already exists with that name!", "Scheme Name Taken", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var newScheme = await this.progressUpdater.RunWithSplashAsync(async () =>
            {
                return await roundingSchemeService.CreateNewSchemeAsync(schemeName);
            }, "Creating Rounding Scheme...", $"Creating {schemeName}");

            if (newScheme != null)
            {
                await Task.Delay(100);
                LoadSchemeSelected(newScheme);
                IsDirty = false;
                RaisePropertiesChanged();
                logger.LogInformation("New scheme created and loaded: {SchemeName}", schemeName);
            }
            else
            {
                MessageBoxService.ShowMessage("Failed to create new scheme!", "Creation Error", MessageButton.OK, MessageIcon.Error);
            }
        }

        public void OnCellValueChangedLeft(CellValue cell)
        {
            // Any exception, such as text that does not convert to a decimal, ends the walk
            // silently and skips marking the scheme dirty.
            try
            {
                // The two trackers are filled only from the first row whose values are not both
                // zero, and every later row is compared with that row's To. Example: a first row
                // 10–49.99 and a later row with From 40 and To 45 becomes From 50.00 and To 50.01.
                decimal lastFromValue = 0.0M;
                decimal lastToValue = 0.0M;

                foreach (var item in RoundLeftItems!)
                {
                    if (lastFromValue == 0.0M && lastToValue == 0.0M)
                    {
                        lastFromValue = Convert.ToDecimal(item.FromValue);
                        lastToValue = Convert.ToDecimal(item.ToValue);
                    }
                    else
                    {
                        var currentFromValue = Convert.ToDecimal(item.FromValue);
                        var currentToValue = Convert.ToDecimal(item.ToValue);

                        if (currentFromValue <= lastToValue)
                        {
                            currentFromValue = lastToValue + 0.01M;
                            // Written back with decimal.ToString in the current culture.
                            item.FromValue = currentFromValue.ToString();
                        }

                        if (currentToValue <= currentFromValue)
                        {
                            currentToValue = currentFromValue + 0.01M;
                            item.ToValue = currentToValue.ToString();
                        }
                    }
                }

                // Marks dirty after the walk even when no value changed.
                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
            catch (Exception)
            {
            }
        }

        public void ValidateRangeRowDeletion(ValidateRowDeletionArgs args)
        {
            // Handles the deletion itself by rebuilding RoundRangeItems without the row, sorted by
            // From. Single throws when the grid deletes more than one row at once.
            if (args.Items.Single() is RoundingRange item)
            {
                //Cache the current ordered collection
                var list = RoundRangeItems!
                    .Where(x => x != item)
                    .OrderBy(x => x.FromValue)
                    .ToList();

                RoundRangeItems = new ObservableCollection<RoundingRange>(
                    list.OrderBy(x => x.FromValue).ToList());

                DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
            }
        }

        public void OnCellValueChangedRange(CellValue cell)
        {
            var row = (RoundingRange)cell.Row;

            // Nothing happens until the edited row has non-zero From, To and Set values, so a
            // half-entered new row is not filtered out.
            if (row.FromValue == 0.0M || row.ToValue == 0.0M || row.SetToValue == 0.0M)
            {
                return;
            }

            var list = RoundRangeItems!
                .OrderBy(x => x.FromValue)
                .ToList();

            List<RoundingRange> validList = [];
            decimal currentHighest = 0.0M;

            foreach (var item in list)
            {
                // The row at position 0 of the unsorted collection only needs From below To and a
                // non-zero Set. Every other row must also start above the highest To accepted so
                // far, and rows that fail are dropped from the grid. Example: rows 10–19.99 set
                // 14.99 and 15–25 set 20 keep only the first, since 15 is not above 19.99.
                if (RoundRangeItems!.IndexOf(item) == 0)
                {
                    if (item.FromValue < item.ToValue && item.SetToValue != 0.0M)
                    {
                        validList.Add(item);
                    }

                    continue;
                }

                if (validList.Count > 0)
                {
                    currentHighest = validList.Max(x => x.ToValue);
                }

                if (item.FromValue < item.ToValue && item.SetToValue != 0.0M && item.FromValue > currentHighest)
                {
                    validList.Add(item);
                }
            }

            // The surviving rows replace the collection in From order.
            RoundRangeItems = new ObservableCollection<RoundingRange>(
                validList.OrderBy(x => x.FromValue).ToList());

            DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
        }

        /// <summary>
        /// Re-runs the chain check over all right-of-decimal rows after any edit. This can flag
        /// rows as invalid, change the last To or append a closing row.
        /// </summary>
        public void OnCellValueChangedRight(CellValue cell)
        {
            VerifyUpperLimitRight();

            DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
        }

        /// <summary>
        /// Required by IDocumentContent and left empty; unsaved changes are handled in
        /// WindowClosingAsync.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {
        }

        public void OnValidateCellLeft(GridCellValidationEventArgs cell)
        {
            var row = (RoundRightLeftViewModel)cell.Row;

            //Validation data
            if (row.Points == null)
            {
                row.Points = [];
            }

            // Points are padded to ten entries so the column arithmetic below can index them
            // directly.
            if (row.Points.Count < 10)
            {
                var temp = row.Points.ToList();

                while (temp.Count < 10)
                {
                    temp.Add(0.0M);
                }

                row.Points = temp;
            }

            var visibleColIndex = cell.Column.VisibleIndex;

            if (row != null)
            {
                decimal fromValue = Convert.ToDecimal(row.FromValue);
                decimal toValue = Convert.ToDecimal(row.ToValue);
                decimal newRoundingIncrement = Convert.ToDecimal(cell.Value);

                // The row is looked up in RoundRightItems by matching its From and To text, and
                // mustStartAt is used only in the error text for the To column.
                int rowIndex = RowIndex(RoundRightItems, row);

                decimal mustStartAt = .01M;

                if (rowIndex > 0)
                {
                    mustStartAt = Convert.ToDecimal(RoundRightItems[rowIndex - 1].ToValue) + 0.01M;
                }

                // Column 0 holds From and column 1 holds To. Columns 3 to 11 are point columns,
                // where visible column c edits Points[c - 3], exposed as property P(c - 2).
                switch (visibleColIndex)
                {
                    case 0:
                        // From may equal To but may not exceed it.
                        if (newRoundingIncrement > toValue)
                        {
                            cell.IsValid = false;
                            row.IsValid = false;
                            cell.ErrorContent = $"From value must be less than {toValue}";
                        }
                        break;

                    case 1:
                        if (newRoundingIncrement <= fromValue)
                        {
                            cell.IsValid = false;
                            row.IsValid = false;
                            cell.ErrorContent = $"To value must be greater than {mustStartAt}";
                        }
                        break;

                    // A point must be greater than the point before it, or 0 for the first point
                    // column. When it reaches or passes the next stored point, every following
                    // point property is reset to 0. Example: with points .49, .79, .99, setting
                    // column 4 to .89 is accepted and clears nothing, while setting .99 there
                    // clears P3 to P10.
                    case int n when n >= 3 && n <= 11:

                        decimal fromDecimal = 0.0M;
                        if (visibleColIndex > 3)
                        {
                            try
                            {
                                fromDecimal = row.Points[visibleColIndex - 4];
                            }
                            catch (Exception)
                            {
                                fromDecimal = 0.0M;
                            }
                        }

                        decimal toDecimal = 0.0M;
                        if (visibleColIndex < 12)
                        {
                            if (row.Points.Count > visibleColIndex - 2)
                            {
                                toDecimal = row.Points[visibleColIndex - 2];
                            }
                        }

                        // Allow cleared value when column 3 (first decimal column) — Zero means no increment
                        if (newRoundingIncrement != 0 || visibleColIndex != 3)
                        {
                            if (newRoundingIncrement <= fromDecimal)
                            {
                                cell.IsValid = false;
                                row.IsValid = false;
                                cell.ErrorContent = $"Only Values greater than {fromDecimal} are valid";
                            }
                            else if (newRoundingIncrement >= toDecimal)
                            {
                                // Clear the following decimal columns
                                for (int i = visibleColIndex + 1; i < 13; i++)
                                {
                                    PropertyInfo? field
                                        = row.GetType().GetProperty($"P{i - 2}");

                                    // If field is null, continue to next field
                                    if (field == null)
                                    {
                                        continue;
                                    }

                                    // Properties are set by name through reflection, with "0"
                                    // converted to each property's type.
                                    field.SetValue(row, Convert.ChangeType("0", field.PropertyType), null);
                                }
                            }
                        }

                        break;
                }
                // Raises change notification for every property of the row, so the grid shows all
                // values written above.
                row.RaisePropertiesChanged();
            }
        }

        public void OnValidateCellRange(GridCellValidationEventArgs cell)
        {
            var row = (RoundingRange)cell.Row;

            var visibleColIndex = cell.Column.VisibleIndex;

            if (row != null)
            {
                decimal fromValue = Convert.ToDecimal(row.FromValue);
                decimal toValue = Convert.ToDecimal(row.ToValue);
                decimal newRoundingIncrement = Convert.ToDecimal(cell.Value);

                // Column 0 is From, column 1 is To and column 3 is Set. A From above To is
                // accepted while To is still 0, so a new row can be typed left to right.
                switch (visibleColIndex)
                {
                    case 0:
                        if (newRoundingIncrement > toValue && toValue != 0.0M)
                        {
                            cell.IsValid = false;
                            cell.ErrorContent = $"From value must be less than {toValue:C2}";
                        }
                        break;

                    case 1:
                        if (newRoundingIncrement <= fromValue)
                        {
                            cell.IsValid = false;
                            cell.ErrorContent = $"To value must be greater than {fromValue:C2}";
                        }
                        break;

                    // A Set of 0 is rejected; OnCellValueChangedRange treats 0 as "not entered".
                    case 3:
                        if (newRoundingIncrement == 0)
                        {
                            cell.IsValid = false;
                            cell.ErrorContent = $"Only Values greater than $0.00 are valid";
                        }
                        break;
                }

                //Verify new value is valid compared with other items in this table
                int currentIndex = this.RoundRangeItems!.IndexOf(row);

                // Whatever column was edited, including Set, the new value must lie outside every
                // other row's inclusive From–To span. Example: with another row from 10 to 19.99,
                // typing 15 or 19.99 here is rejected.
                foreach (var item in RoundRangeItems!)
                {
                    if (RoundRangeItems.IndexOf(item) != currentIndex)
                    {
                        if (item.FromValue <= newRoundingIncrement && item.ToValue >= newRoundingIncrement)
                        {
                            cell.IsValid = false;
                            cell.ErrorContent = "Value must be outside all other ranges.";
                            break;
                        }
                    }
                }
            }
        }

        public void OnValidateCellRight(GridCellValidationEventArgs cell)
        {
            var row = (RoundRightLeftViewModel)cell.Row;

            //Validation  data
            if (row.Points == null)
            {
                row.Points = [];
            }

            // Points are padded to ten entries, as in the left grid.
            if (row.Points.Count < 10)
            {
                var temp = row.Points.ToList();

                while (temp.Count < 10)
                {
                    temp.Add(0.0M);
                }

                row.Points = temp;
            }
            var visibleColIndex = cell.Column.VisibleIndex;

            if (row != null)
            {
                decimal toValue = Convert.ToDecimal(row.ToValue);
                decimal newRoundingIncrement = Convert.ToDecimal(cell.Value);

                // The cent parts drive the rules below. Example: 9.89 gives .89, and a To of 9.99
                // gives .99.
                decimal fractionalPart = newRoundingIncrement - Math.Truncate(newRoundingIncrement);
                decimal toValueFractionalPart = toValue - Math.Truncate(toValue);

                int rowIndex = RowIndex(RoundRightItems, row);

                // The first row must start at 0.01, and each later row one cent above the previous
                // row's To; a row that RowIndex cannot find is treated as the first row.
                decimal mustStartAt = .01M;

                RoundRightLeftViewModel? nextRow = null;

                if (rowIndex > 0)
                {
                    mustStartAt = Convert.ToDecimal(RoundRightItems[rowIndex - 1].ToValue) + 0.01M;
                }

                if (rowIndex < RoundRightItems.Count - 1)
                {
                    nextRow = RoundRightItems[rowIndex + 1];
                }

                decimal mustStartAtFractionalPart = mustStartAt - Math.Truncate(mustStartAt);

                // Column 0 is From, 1 is To, and 3 to 11 are point columns, where visible column c
                // edits Points[c - 3], exposed as property P(c - 2).
                switch (visibleColIndex)
                {
                    case 0:
                        // From must equal the required start exactly. Example: a previous To of
                        // 4.99 requires 5.00, and when this row's To is still 0 it becomes 5.99,
                        // the same whole dollar plus .99.
                        if (newRoundingIncrement != mustStartAt)
                        {
                            cell.IsValid = false;
                            row.IsValid = false;
                            cell.ErrorContent = $"This level MUST start at {mustStartAt:C2}";
                        }
                        else
                        {
                            if (toValue == 0)
                                row.ToValue = (Math.Truncate(mustStartAt) + 0.99M).ToString();
                        }

                        break;

                    case 1:
                        // To must exceed the required start and have a non-zero cent part no
                        // smaller than the start's cent part. Example: with a start of 5.00, 9.99
                        // passes and 10.00 fails; with a start of 5.50, 9.25 fails.
                        if (newRoundingIncrement <= mustStartAt)
                        {
                            cell.IsValid = false;
                            row.IsValid = false;
                            cell.ErrorContent = $"To value must be greater than {mustStartAt:C2}";
                        }
                        else if (fractionalPart < mustStartAtFractionalPart ||
                            fractionalPart == 0)
                        {
                            cell.IsValid = false;
                            row.IsValid = false;
                            cell.ErrorContent = $"To value must have a decimal greater than {mustStartAtFractionalPart:C2} (i.e. .99)";
                        }
                        else
                        {
                            // Track if we've set the first zero value to the new fractional part
                            bool firstZeroFound = false;

                            // Set blank entries to new value
                            for (int i = visibleColIndex + 2; i < 13; i++)
                            {
                                // Walks P1 to P10. Points below the new cent value stay, the first
                                // point that is 0 or at least that value becomes the cent value,
                                // and every later point becomes 0. Example: points .49, .79, .99
                                // with a To of 9.89 become .49, .79, .89, then zeros.
                                PropertyInfo? field
                                    = row.GetType().GetProperty($"P{i - 2}");

                                // If field is null, continue to next field
                                if (field == null)
                                {
                                    continue;
                                }

                                // Retrieve the value, if null set to 0
                                decimal.TryParse(field.GetValue(row, null)?.ToString() ?? "0", out decimal fieldValue);

                                // Skip non-zero or set to zero columns once first zero column has been modified
                                if (firstZeroFound)
                                {
                                    field.SetValue(row, Convert.ChangeType(0, field.PropertyType), null);
                                    continue;
                                }

                                // If field value is greater than 0, and field value is greater than or equal to new value, set new column to rounding increment and skip
                                if (fieldValue > 0 && fieldValue >= fractionalPart)
                                {
                                    firstZeroFound = true;

                                    field.SetValue(row, Convert.ChangeType(fractionalPart, field.PropertyType), null);
                                    continue;
                                }
                                // Else If field value is 0 and first zero column has not been set yet, set new column to rounding increment and set first zero column to true
                                else if (fieldValue == 0)
                                {
                                    firstZeroFound = true;

                                    field.SetValue(row, Convert.ChangeType(fractionalPart, field.PropertyType), null);
                                    continue;
                                }
                            }

                            // Update the following row FromValue - set properties explicitly for POCO views
                            if (nextRow != null)
                            {
                                PropertyInfo? toValueField
                                    = row.GetType().GetProperty(nameof(RoundRightLeftViewModel.ToValue));

                                object? toValueCheck = toValueField?.GetValue(nextRow, null);
                                var nextToValue = (toValueCheck?.ToString() ?? nextRow.ToValue);

                                if (Convert.ToDecimal(nextToValue) < newRoundingIncrement + 0.01M)
                                {
                                    toValueField?.SetValue(row, Convert.ChangeType(fractionalPart, toValueField.PropertyType), null);
                                }

                                // The next row is moved to start one cent above the new To.
                                // Example: a To of 9.89 makes the next row start at 9.90.
                                nextRow.FromValue = (newRoundingIncrement + 0.01M).ToString();
                            }

                        }
                        break;

                    case int n when n >= 3 && n <= 11:

                        // For the first point column the lower bound is 0.01; otherwise it is the
                        // previous point. The value must be above that bound and no higher than
                        // the cent part of this row's To.
                        decimal fromDecimal = 0.01M;
                        if (visibleColIndex > 3)
                        {
                            fromDecimal = row.Points[visibleColIndex - 4];
                        }

                        if (newRoundingIncrement <= fromDecimal)
                        {
                            cell.IsValid = false;
                            row.IsValid = false;
                            cell.ErrorContent = $"Only Decimals {fromDecimal}-{toValueFractionalPart} are valid";
                        }
                        else if (newRoundingIncrement > toValueFractionalPart)
                        {
                            cell.IsValid = false;
                            row.IsValid = false;
                            cell.ErrorContent = $"Only Decimals {fromDecimal}-{toValueFractionalPart} are valid";
                        }
                        else
                        {
                            // Below the To cent value, later points that sit under the running
                            // value are raised to it, one cent higher each time. The first empty
                            // point after that gets the To cent value unless that value already
                            // appears. Example: To 9.99 with points .49, .59, .69, .99 and the
                            // first point set to .65 gives .65, .66, .69, .99.
                            if (newRoundingIncrement < toValueFractionalPart)
                            {
                                var newValue = fractionalPart + 0.01M;
                                var hasSetFractionalPart = false;

                                // Set blank entries to new value
                                for (int i = visibleColIndex + 1; i < 13; i++)
                                {
                                    PropertyInfo? field
                                        = row.GetType().GetProperty($"P{i - 2}");

                                    // If field is null, continue to next field
                                    if (field == null)
                                    {
                                        continue;
                                    }

                                    // Retrieve the value, if null set to 0
                                    var fieldValueT = field.GetValue(row, null)?.ToString() ?? "0";
                                    decimal.TryParse(fieldValueT, out decimal fieldValue);

                                    // Check if we're in the zero set
                                    if (fieldValue == toValueFractionalPart)
                                    {
                                        hasSetFractionalPart = true;
                                    }

                                    // If field value is greater than 0 and not equal to the new value, set new column to rounding increment and skip
                                    if (fieldValue > 0 && fieldValue != newValue)
                                    {
                                        // If field value is less than greater than or equal to new value, set field value to new value and increment the new value by 0.01
                                        if (newValue > fieldValue)
                                        {
                                            field.SetValue(row, Convert.ChangeType(newValue, field.PropertyType), null);
                                            newValue += 0.01M;
                                            continue;
                                        }
                                    }
                                    // Else If field value is 0 and first zero column has not been set yet, set new column to rounding increment and set first zero column to true
                                    else if (fieldValue == 0 && !hasSetFractionalPart)
                                    {
                                        field.SetValue(row, Convert.ChangeType(toValueFractionalPart, field.PropertyType), null);
                                        hasSetFractionalPart = true;
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // Set blank entries to new value
                                for (int i = visibleColIndex + 1; i < 13; i++)
                                {
                                    // Entering exactly the To cent value makes it the last point,
                                    // so every later point property is reset to 0.
                                    PropertyInfo? field
                                        = row.GetType().GetProperty($"P{i - 2}");

                                    // If field is null, continue to next field
                                    if (field == null)
                                    {
                                        continue;
                                    }

                                    field.SetValue(row, Convert.ChangeType("0", field.PropertyType), null);
                                }
                            }
                        }
                        break;
                }

                row.RaisePropertiesChanged();
            }
        }

        public void RemoveRow(string rowType)
        {
            // Determine the table being processed.
            switch (rowType.ToUpper(CultureInfo.InvariantCulture))
            {
                case "RIGHT":
                    RoundRightLeftViewModel? rightItem = RoundRightItemSelected as RoundRightLeftViewModel;

                    if (rightItem != null)
                    {
                        // The From/To chain of the right grid is not repaired after a removal;
                        // VerifyUpperLimitRight flags any break the next time a right cell
                        // changes.
                        this.RoundRightItems.Remove(rightItem);
                        RoundRightItemSelected = null;
                        DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                    }
                    break;

                case "LEFT":
                    // The left branch casts the selection without a null check; the command can
                    // only run after CanRemoveRow has required a selected left row.
                    var leftItem = (RoundRightLeftViewModel)this.RoundLeftItemSelected!;
                    this.RoundLeftItems!.Remove(leftItem);
                    RoundLeftItemSelected = null;
                    DirtyIfLoaded(MethodHelper.FullMethodName(System.Reflection.MethodInfo.GetCurrentMethod()!));
                    break;
            }
        }

        public async Task Rename()
        {
            // Works from the service's active name rather than the shown scheme.
            var oldName = roundingSchemeService.ActiveSchemeName;

            // The prompt is seeded with the current name, which already exists, so its Save button
            // stays disabled until the name is changed.
            var schemeName = GetSchemeName("Rename Rounding Scheme", "Enter NEW scheme name", "Rename", roundingSchemeService.ActiveSchemeName);

            if (!string.IsNullOrEmpty(schemeName))
            {
                if (roundingSchemeService.SchemeNameExists(schemeName))
                {
                    MessageBoxService.Show("A scheme already exisits with that name!", "Scheme Name Taken", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var success = await roundingSchemeService.RenameSchemeAsync(oldName, schemeName);

                if (success)
                {
                    this.RaisePropertyChanged("Rounding.RoundingSchemes");
                    this.RaisePropertiesChanged();

                    var sb = new StringBuilder();

                    sb.AppendLine($"Rounding Scheme was successfully renamed");
                    sb.AppendLine($"  old name: '{oldName}'");
                    sb.AppendLine($"  new name: '{schemeName}'");
                    sb.AppendLine(string.Empty);
                    sb.AppendLine($"IMPORTANT!  Any strategies using the old rounding scheme have");
                    sb.AppendLine($"            been updated to use the new name.  This includes");
                    sb.AppendLine($"            all saved selections, rules, custom groups, and");
                    sb.AppendLine($"            sku level exceptions.");
                    MessageBoxService.Show(sb.ToString(), "Rename Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBoxService.Show($"Unable to rename the Rounding Scheme", "Rename Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        public async Task SaveAsync()
        {
            // A save needs a named scheme; the empty fallback model of RoundingSchemeSelected is
            // refused here.
            if (string.IsNullOrEmpty(RoundingSchemeSelected?.SchemeName))
            {
                MessageBoxService.ShowMessage("No active scheme to save!", "Save Error", MessageButton.OK, MessageIcon.Error);
                return;
            }

            // Validate the increment ONCE, up front — before the save work, and deliberately
            // OUTSIDE RunWithSplashAsync so the "Saving..." overlay is not shown simultaneously
            // with the validation error dialog.
            if (!this.ValidateIncrementBeforeSave())
            {
                return;
            }
            
            bool saveSucceeded = false;

            // Cleanup and the service save run under one splash; saveSucceeded is captured by the
            // lambda and read afterwards on the UI thread.
            await this.progressUpdater.RunWithSplashAsync(async () =>
            {
                // Identity and metadata fields come from RoundingSchemeSelected, and every
                // rounding list comes from the grid collections and toggles; MaximimRetail is
                // carried over or replaced by an empty list. Any exception is logged and counts as
                // a failed save.
                try
                {
                    // ---------------------------------------------
                    // Build scheme model from UI state
                    // ---------------------------------------------
                    
                    var schemeModel = new RoundingSchemeModel
                    {
                        SchemeName = RoundingSchemeSelected.SchemeName,
                        CreateDate = RoundingSchemeSelected.CreateDate,
                        LastUpdate = DateTime.Now,
                        RoundingScheme_ID = RoundingSchemeSelected.RoundingScheme_ID,
                        EnabledValuesConfigText = RoundingSchemeSelected.EnabledValuesConfigText,
                        ExcessRoundingPointsFound = RoundingSchemeSelected.ExcessRoundingPointsFound,
                        KnownRoundingScheme = RoundingSchemeSelected.KnownRoundingScheme,
                        StaticScheme = RoundingSchemeSelected.StaticScheme,
                        WholeDollarIgnore = IgnoreWholeDollars_IsChecked,
                        RangeRoundingEnabled = RangeRounding_IsChecked,
                        RollbackDigitEnabled = RollbackRounding_IsChecked,
                        RoundingRight = CreateRightRoundingLevelList(RoundRightItems),
                        RoundingLeft = CreateLeftRoundingLevelList(RoundLeftItems),
                        RoundingRange = ConvertRoundingRangeToRoundingLevelList(RoundRangeItems),
                        RoundingRollBack = CreateRollbackRoundingLevelList(),
                        RoundingIncrement = CreateRoundingIncrement(),
                        MaximimRetail = RoundingSchemeSelected.MaximimRetail ?? new List<RoundingLevel>(),
                    };

                    this.logger.LogInformation(
                        "Saving scheme: {SchemeName} with {RightCount} right levels and {LeftCount} left levels",
                        schemeModel.SchemeName,
                        schemeModel.RoundingRight?.Count ?? 0,
                        schemeModel.RoundingLeft?.Count ?? 0);

                    // ---------------------------------------------
                    // CLEANUP: Remove orphaned GlobalFileConfig records
                    // ---------------------------------------------
                    // When rounding levels are removed from UI, we need to delete the
                    // corresponding GlobalFileConfig records that were storing them.
                    // Otherwise, orphaned records will re-populate on reload causing duplicates.
                    // ---------------------------------------------
                    await this.CleanupOrphanedRoundingRecordsAsync(schemeModel.SchemeName);

                    // ---------------------------------------------
                    // SAVE USING SERVICE LAYER
                    // ---------------------------------------------
                    saveSucceeded = await this.roundingSchemeService.SaveSchemeModelAsync(schemeModel);

                    if (saveSucceeded)
                    {
                        this.logger.LogInformation("Scheme saved successfully: {SchemeName}", schemeModel.SchemeName);
                    }
                    else
                    {
                        this.logger.LogWarning("Scheme save failed: {SchemeName}", schemeModel.SchemeName);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "Error saving scheme");
                    saveSucceeded = false;
                }
            }, "Saving Rounding Scheme", $"Saving {RoundingSchemeSelected.SchemeName}");

            // ---------------------------------------------
            // UI THREAD ACTIONS
            // ---------------------------------------------
            await dispatcher.InvokeAsync(() =>
            {
                // Success clears IsDirty on the UI thread. WindowClosingAsync, CheckSchemeAsync,
                // Copy and the selection setter read IsDirty after awaiting this method to tell
                // success from failure.
                if (saveSucceeded)
                {
                    this.IsDirty = false;

                    this.OnNotification?.Invoke(this,
                        new NotificationEventArgs($"Rounding Scheme {RoundingSchemeSelected.SchemeName}",
                            "Saved Successfully", string.Empty));
                }
                else
                {
                    MessageBoxService.ShowMessage("Failed to save rounding scheme!", "Save Error", MessageButton.OK,
                        MessageIcon.Error);
                }

                // Notifies by string names the properties whose state depends on IsDirty.
                this.RaisePropertiesChanged(["IsDirty", "CanSave", "CanClose"]);
            });
        }

        /// <summary>
        /// Removes GlobalFileConfig records that no longer have corresponding data in the UI.
        /// This prevents orphaned records from re-populating on scheme reload.
        /// </summary>
        private async Task CleanupOrphanedRoundingRecordsAsync(string schemeName)
        {
            try
            {
                // Get all existing GlobalFileConfig records for this scheme
                List<GlobalFileConfig>? existingRecords =
                    await this.globalFileConfigService.GetGlobalFileConfigListAsync(
                        "ROUNDING",
                        schemeName,
                        string.Empty);

                // With no stored rows there is nothing to compare, so the method returns before
                // building the key set.
                if (existingRecords == null || existingRecords.Count == 0)
                {
                    this.logger.LogDebug("No existing records found for scheme: {SchemeName}", schemeName);
                    return;
                }

                // Build set of expected Keys based on current UI state
                var expectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Expected keys follow the grids by position: RoundingRight_0 up to the row count
                // minus one, and likewise for left and range rows. One rollback key and one
                // increment key are added only when those modes are checked, and keys compare
                // case-insensitively.
                int expectedRightCount = 0;
                int expectedLeftCount = 0;
                int expectedRangeCount = 0;
                bool expectRollback = this.RollbackRounding_IsChecked;
                bool expectIncrement = this.IncrementRounding_IsChecked;

                // Count current items in each collection
                if (RoundRightItems != null)
                {
                    expectedRightCount = RoundRightItems.Count;
                    for (int i = 0; i < RoundRightItems.Count; i++)
                    {
                        expectedKeys.Add($"RoundingRight_{i}");
                    }
                }

                if (RoundLeftItems != null)
                {
                    expectedLeftCount = RoundLeftItems.Count;
                    for (int i = 0; i < RoundLeftItems.Count; i++)
                    {
                        expectedKeys.Add($"RoundingLeft_{i}");
                    }
                }

                if (RoundRangeItems != null)
                {
                    expectedRangeCount = RoundRangeItems.Count;
                    for (int i = 0; i < RoundRangeItems.Count; i++)
                    {
                        expectedKeys.Add($"RoundingRange_{i}");
                    }
                }

                if (expectRollback)
                {
                    expectedKeys.Add("RoundingRollBack_0");
                }

                if (expectIncrement)
                {
                    expectedKeys.Add("RoundingIncrement_0");
                }

                // Scheme-level properties (always expected)
                expectedKeys.Add("SchemeName");
                expectedKeys.Add("CreateDate");
                expectedKeys.Add("LastUpdate");
                expectedKeys.Add("KnownRoundingScheme");
                expectedKeys.Add("StaticScheme");
                expectedKeys.Add("RangeRoundingEnabled");
                expectedKeys.Add("RollbackDigitEnabled");
                expectedKeys.Add("WholeDollarIgnore");
                expectedKeys.Add("ExcessRoundingPointsFound");
                expectedKeys.Add("EnabledValuesConfigText");
                expectedKeys.Add("RoundingScheme_ID");
                expectedKeys.Add("UpperLimit");

                // Count existing records in database
                int existingRightCount = existingRecords.Count(r => r.Key.StartsWith("RoundingRight_", StringComparison.OrdinalIgnoreCase));
                // These counts only feed configurationChanged, which is used for logging; the key
                // set alone decides what is deleted.
                int existingLeftCount = existingRecords.Count(r => r.Key.StartsWith("RoundingLeft_", StringComparison.OrdinalIgnoreCase));
                int existingRangeCount = existingRecords.Count(r => r.Key.StartsWith("RoundingRange_", StringComparison.OrdinalIgnoreCase));
                bool existingRollback = existingRecords.Any(r => r.Key.StartsWith("RoundingRollBack_", StringComparison.OrdinalIgnoreCase));
                bool existingIncrement = existingRecords.Any(r => r.Key.StartsWith("RoundingIncrement_", StringComparison.OrdinalIgnoreCase));

                // Check if counts or toggle states have changed - if so, force save
                bool configurationChanged =
                    expectedRightCount != existingRightCount ||
                    expectedLeftCount != existingLeftCount ||
                    expectedRangeCount != existingRangeCount ||
                    expectRollback != existingRollback ||
                    expectIncrement != existingIncrement;

                // Find orphaned records (exist in DB but not in expected keys)
                List<GlobalFileConfig> recordsToDelete = existingRecords
                    .Where(r => !expectedKeys.Contains(r.Key))
                    .ToList();

                // Example: stored keys RoundingRight_0 to RoundingRight_4 with three rows in the
                // grid delete RoundingRight_3 and RoundingRight_4, and a stored RoundingRollBack_0
                // is deleted when rollback is unchecked.
                if (recordsToDelete.Count > 0)
                {
                    this.logger.LogInformation(
                        "Cleaning up {Count} orphaned GlobalFileConfig records for scheme: {SchemeName}",
                        recordsToDelete.Count,
                        schemeName);

                    // Rows are deleted by section, scheme name and key, with the name and key
                    // passed as parameters.
                    const string deleteSQL = @"
                    DELETE FROM GlobalFileConfig 
                    WHERE Section = 'ROUNDING' 
                    AND Name = @SchemeName 
                    AND [Key] = @Key";

                    // Rows are deleted one statement at a time on a pool thread. A failure ends
                    // the loop, is caught below, and the save continues with the remaining rows
                    // still stored.
                    foreach (GlobalFileConfig record in recordsToDelete)
                    {
                        // Run database delete on background thread to maintain UI responsiveness
                        await Task.Run(() =>
                        {
                            this.databaseService.Execute(deleteSQL, new { SchemeName = schemeName, record.Key });
                        });
                        this.logger.LogDebug(
                            "Deleted orphaned GlobalFileConfig record: Key={Key}",
                            record.Key);
                    }

                    configurationChanged = true;

                    this.logger.LogInformation(
                        "Successfully cleaned up {Count} orphaned GlobalFileConfig records for scheme: {SchemeName}",
                        recordsToDelete.Count,
                        schemeName);
                }
                else
                {
                    this.logger.LogDebug("No orphaned GlobalFileConfig records found for scheme: {SchemeName}", schemeName);
                }

                // If configuration changed, log it (RoundingSchemeDetail regeneration is handled during save)
                if (configurationChanged)
                {
                    this.logger.LogInformation(
                        "Configuration changed detected for scheme: {SchemeName}. RoundingSchemeDetail records will be regenerated during save.",
                        schemeName);
                }
                else
                {
                    this.logger.LogDebug("No configuration changes detected for scheme: {SchemeName}", schemeName);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error cleaning up orphaned records for scheme: {SchemeName}", schemeName);
                // Don't fail save operation due to cleanup failure - log and continue
            }
        }

        /// <summary>
        /// PRE-SAVE gate: ensures the increment-rounding value is a legal increment before any
        /// rows are written. Returns false (and shows a message) when validation fails.
        /// </summary>
        private bool ValidateIncrementBeforeSave()
        {
            // With increment rounding off nothing is checked.
            if (!IncrementRounding_IsChecked)
            {
                return true;
            }

            decimal roundingIncrement = 0M;
            if (!string.IsNullOrEmpty(IncrementRoundingAmountSelected))
            {
                // A failed parse leaves 0, which the range test below rejects.
                decimal.TryParse(
                    IncrementRoundingAmountSelected.Replace("$", string.Empty).Replace(",", string.Empty),
                    out roundingIncrement);
            }

            // Accepted amounts are above 0 and at most MaxAcceptableIncrementAmount. Example:
            // "$1,000.00" parses to 1000 and passes, "$1,500.00" fails, and "abc" parses to 0 and
            // fails.
            if (roundingIncrement <= 0M || roundingIncrement > MaxAcceptableIncrementAmount)
            {
                MessageBoxService.ShowMessage(
                    $"The increment rounding amount ({roundingIncrement:C2}) is not valid for this scheme.\n\n" +
                    $"An increment this large stops higher-priced items from being rounded. " +
                    $"Please choose an increment of {MaxAcceptableIncrementAmount:C2} or less, or turn off Increment Rounding, before saving.",
                    "Invalid Increment Rounding", MessageButton.OK, MessageIcon.Warning);

                return false;
            }

            return true;
        }

        private List<RoundingLevel> CreateRoundingIncrement()
        {
            List<RoundingLevel> increment = [];

            if (!IncrementRounding_IsChecked)
            {
                return increment;
            }

            // Increment validity is enforced up front by ValidateIncrementBeforeSave() (called from
            // SaveAsync before the save splash is shown), so by the time control reaches here the
            // increment amount is already known to be within the acceptable range.
            decimal roundingIncrement = .05M;

            // TryParse writes 0 on failure, replacing the .05 default, but
            // ValidateIncrementBeforeSave has already refused amounts that parse to 0 or less.
            if (!string.IsNullOrEmpty(IncrementRoundingAmountSelected))
            {
                decimal.TryParse(
                    IncrementRoundingAmountSelected.Replace("$", string.Empty).Replace(",", string.Empty),
                    out roundingIncrement);
            }

            decimal incrementAbove = 0M;
            if (!string.IsNullOrEmpty(IncrementAboveText))
            {
                decimal.TryParse(
                    IncrementAboveText.Replace("$", string.Empty).Replace(",", string.Empty),
                    out incrementAbove);
            }

            decimal incrementOffset = 0M;
            if (!string.IsNullOrEmpty(IncrementRoundingOffsetText))
            {
                decimal.TryParse(
                    IncrementRoundingOffsetText.Replace("$", string.Empty).Replace(",", string.Empty),
                    out incrementOffset);
            }

            // No level is written when the threshold is $0.00, so a checked increment with the
            // default threshold saves as no increment. Example: amount "$0.25", threshold
            // "$10.00", method index 2 and offset "$0.03" give a level from 10 to
            // MaximumRetailValue with SetValue 0.25 and points [2, 0.03].
            if (incrementAbove > 0 && roundingIncrement > 0)
            {
                RoundingLevel rollRounding = new(incrementAbove, applicationSettingsService.MaximumRetailValue, roundingIncrement, null) //SetValue as increment amount
                {
                    //First = inc method Selected.  second is DollarFloor
                    Points =
                    [
                    IncrementRounding_SelectedIndex, incrementOffset
                    ]
                };
                increment.Add(rollRounding);
            }

            return increment;
        }

        public async void SaveStaticScheme()
        {
            // Being async void, it cannot be awaited by callers, and the try/catch keeps
            // exceptions from reaching the dispatcher. Unlike SaveAsync, it neither validates the
            // increment nor changes IsDirty.
            try
            {
                await this.progressUpdater.RunWithSplashAsync(async () =>
                {
                    var schemeToSave = new RoundingSchemeModel
                    {
                        SchemeName = roundingSchemeService.ActiveSchemeName,
                        LastUpdate = DateTime.Now,
                        KnownRoundingScheme = false,
                        RoundingRange = ConvertRoundingRangeToRoundingLevelList(RoundRangeItems!),
                        RoundingLeft = CreateLeftRoundingLevelList(RoundLeftItems!),
                        RoundingRight = CreateRightRoundingLevelList(RoundRightItems!),
                        RoundingRollBack = CreateRollbackRoundingLevelList(),
                        RollbackDigitEnabled = RollbackRounding_IsChecked,
                        RangeRoundingEnabled = RangeRounding_IsChecked,
                        StaticScheme = true,
                    };

                    // Use the service layer instead of direct database calls
                    bool saved = await roundingSchemeService.SaveSchemeModelAsync(schemeToSave);

                    if (!saved)
                    {
                        this.logger.LogWarning("Static scheme save failed: {SchemeName}", schemeToSave.SchemeName);
                        // The failure message is marshalled to the UI thread, and the splash
                        // lambda returns early.
                        await dispatcher.InvokeAsync(() => MessageBoxService.ShowMessage("Failed to save rounding scheme!", "Save Error", MessageButton.OK, MessageIcon.Error));
                        return;
                    }

                    // Runs inside the splash, after the service reported success.
                    this.RaisePropertiesChanged();

                    this.OnNotification?.Invoke(this,
                        new NotificationEventArgs($"Rounding Scheme {schemeToSave.SchemeName}",
                            "Saved Successfully", string.Empty));
                }, $"Saving {roundingSchemeService.ActiveSchemeName}");
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error in SaveStaticScheme");
            }
        }

        public void SetDefault()
        {
            // Switches the service to the default scheme without awaiting it, so
            // DefaultSchemeIsSelected is raised before the switch may have finished; the grids
            // keep showing the current scheme.
            if (roundingSchemeService.ActiveSchemeName != null)
            {
                // Make the default rounding scheme the active one and let the UI know.
                _ = roundingSchemeService.SetActiveSchemeNameAsync(roundingSchemeService.DefaultRoundingSchemeName, false);

                this.RaisePropertyChanged(nameof(DefaultSchemeIsSelected));
            }
        }

        public async Task WindowClosingAsync(CancelEventArgs e)
        {
            bool closeAfterSave = false;

            // Cancel keeps the window open. Yes cancels this close, saves, and closes again
            // through Close() only if the save cleared IsDirty. Any other answer discards the
            // edits and lets the close go ahead.
            if (this.IsDirty)
            {
                MessageResult result = this.SaveChanges();
                switch (result)
                {
                    case MessageResult.Cancel:
                        e.Cancel = true;
                        return;

                    case MessageResult.Yes:
                        {
                            // The close is held until the save completes, because the closing
                            // event has returned by the time the save finishes.
                            e.Cancel = true;
                            await this.SaveAsync();

                            // Verify the save succeeded before allowing close
                            if (this.IsDirty)
                            {
                                // Save failed, cancel close
                                e.Cancel = true;
                                this.MessageBoxService.ShowMessage("Save failed. Window will not close.", 
                                    "Save Error", MessageButton.OK, MessageIcon.Warning);
                                return;
                            }
                        }

                        closeAfterSave = true;
                        break; // Only break if IsDirty is now false

                    default:
                        this.IsDirty = false;
                        break;
                }
            }

            // Make the scheme shown in this editor the active scheme when the editor closes.
            if (this.RoundingSchemeSelected != null)
            {
                // Reached after every outcome except Cancel and a failed save, so the scheme shown
                // here becomes the service's active scheme.
                await this.roundingSchemeService.SetActiveSchemeNameAsync(this.RoundingSchemeSelected.SchemeName, false);
            }

            if (closeAfterSave)
            {
                // Needed only after a save, because that close request was cancelled above.
                this.Close();
            }
        }

        public async Task WindowLoadedAsync()
        {
            // The first call loads the scheme under a splash; later calls only refresh bindings.
            if (!wasLoaded)
            {
                // Show a "Loading…" splash while the window is fully loaded.
                await this.progressUpdater.RunWithSplashAsync(async () =>
                {
                    // Allow both the main window splash and any child-window splashes to fully
                    // close before showing this window's own splash.
                    await Task.Delay(300);

                    // Initialization is queued at ContextIdle priority, below layout, render and
                    // input work, so it runs once the dispatcher has finished the window's pending
                    // work.
                    await dispatcher.BeginInvoke(new Func<Task>(async () =>
                    {
                        // Small delay to ensure UI is fully settled before initialization
                        await Task.Delay(50);
                        // wasLoaded is set after the load completes so that property setters
                        // do not mark the scheme dirty during the load itself.
                        await InitializeRoundingEditViewModelAsync();
                        wasLoaded = true;
                    }), DispatcherPriority.ContextIdle);
                }, "Loading Rounding Scheme", "Please wait...");

                // Ensure no dirty flag from grid initialisation
                IsDirty = false;
            }

            // Each call ends with a full refresh.
            RaisePropertiesChanged();
        }

        private bool AllowDelete(string schemeName)
        {
            // Escape this scheme's token for safe LIKE terms.
            var pattern = "%ACTIONROUNDING~" + RoundingSql.EscapeLikePattern(schemeName) + "%";

            // A scheme counts as used when its token appears in saved strategy settings, custom
            // group rules or SKU exception rules. With % on both sides, any stored text containing
            // the token matches, including text for a scheme whose name merely begins with this
            // one.
            int strategyCount = databaseService.Find<GlobalFileConfig>(x => x
                .Where($"Section='STRATEGIES' AND Value Like @Pattern ESCAPE '\\'")
                .WithParameters(new { Pattern = pattern }))
                    .Count();

            // A null query result counts as no references.
            int customGroupCount = databaseService.Query<CustomGroup>("SELECT * FROM CustomGroups WHERE RuleText Like @Pattern ESCAPE '\\'", new { Pattern = pattern })?.Count ?? 0;

            int exceptionCount = databaseService.Query<SkuLevelException>("SELECT * FROM SkuExceptions WHERE RuleText Like @Pattern ESCAPE '\\'", new { Pattern = pattern })?.Count ?? 0;

            // Zero references allow the delete. Otherwise the message lists each non-zero count,
            // and the method returns false.
            if ((strategyCount + customGroupCount + exceptionCount) == 0)
                return true;

            var sb = new StringBuilder();
            sb.AppendLine($"Unable to delete Scheme: {schemeName}");
            sb.AppendLine($"because it is used in the following...");
            sb.AppendLine(string.Empty);

            if (strategyCount > 0)
                sb.AppendLine($"{strategyCount} Saved Selections(Rules)");
            if (customGroupCount > 0)
                sb.AppendLine($"{customGroupCount} Custom Groups");
            if (exceptionCount > 0)
                sb.AppendLine($"{exceptionCount} Sku Level Exceptions");

            sb.AppendLine(string.Empty);
            sb.AppendLine("Note:  Rounding scheme must be removed from ALL");
            sb.AppendLine("strategies - including inactive strategies.");

            this.MessageBoxService.ShowMessage(sb.ToString(), "Unable to DELETE Rounding Scheme", MessageButton.OK, MessageIcon.Error);

            return false;
        }

        private bool CanUseSchemeName(RoundingSchemeNameInputViewModel schemeNameViewModel)
        {
            // A name the service already knows is refused; whether case is ignored is decided by
            // SchemeNameExists.
            if (roundingSchemeService.SchemeNameExists(schemeNameViewModel.SchemeName))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Reverses LoadRangeItems: each row becomes a level whose Set value is both its SetValue
        /// and its single point. A null collection gives an empty list, never null.
        /// </summary>
        private List<RoundingLevel>? ConvertRoundingRangeToRoundingLevelList(
            ObservableCollection<RoundingRange>? roundRangeItems)
        {
            List<RoundingLevel> list = new List<RoundingLevel>();

            if (roundRangeItems != null)
            {
                foreach (var item in roundRangeItems)
                {
                    List<decimal> pointsList = new() { item.SetToValue};
                    RoundingLevel rl = new(
                        item.FromValue,
                        item.ToValue,
                        item.SetToValue,
                        pointsList);

                    list.Add(rl);
                }
            }

            return list;
        }

        private List<RoundingLevel> CreateLeftRoundingLevelList(
            ObservableCollection<RoundRightLeftViewModel>? roundLeftItems)
        {
            List<RoundingLevel> list = [];

            if (roundLeftItems != null)
            {
                foreach (var item in roundLeftItems)
                {
                    List<decimal> pointsList = [];

                    // The first point is kept whatever its value; later points are copied until
                    // the first one that is 0 or negative, with positions found by IndexOf.
                    // Example: [5, 9, 0, 7] gives [5, 9].
                    foreach (var point in item.Points ?? [])
                    {
                        if (item.Points.IndexOf(point) == 0)
                        {
                            pointsList.Add(point);
                        }
                        else
                        {
                            if (point <= 0)
                            {
                                break;
                            }
                            else
                            {
                                pointsList.Add(point);
                            }
                        }
                    }

                    // To serves as both ToValue and SetValue of the level; the text values convert
                    // with Convert.ToDecimal in the current culture.
                    RoundingLevel rl = new(
                        Convert.ToDecimal(item.FromValue),
                        Convert.ToDecimal(item.ToValue),
                        Convert.ToDecimal(item.ToValue),
                        pointsList);

                    list.Add(rl);
                }
            }

            return list;
        }

        private List<RoundingLevel> CreateRightRoundingLevelList(
            ObservableCollection<RoundRightLeftViewModel>? roundRightItems)
        {
            List<RoundingLevel> list = [];

            if (roundRightItems != null)
            {
                foreach (var item in roundRightItems)
                {
                    // Only add points greater than 0 - preserve sparse structure
                    List<decimal> pointsList = [];

                    var points = item.Points ?? new List<decimal>();

                    // Points are copied up to the first zero or negative one, so the padding zeros
                    // added by the validators are not saved. Example: [.49, .99, 0, .79] gives
                    // [.49, .99].
                    foreach (var point in points)
                    {
                        if (point > 0)
                        {
                            pointsList.Add(point);
                        }
                        else
                        {
                            // Stop at first 0 - creates sparse structure
                            break;
                        }
                    }

                    RoundingLevel rl = new(
                        Convert.ToDecimal(item.FromValue),
                        Convert.ToDecimal(item.ToValue),
                        Convert.ToDecimal(item.ToValue),
                        pointsList);

                    list.Add(rl);
                }
            }

            return list;
        }

        private List<RoundingLevel> CreateRollbackRoundingLevelList()
        {
            List<RoundingLevel> list = [];

            // Seeds "10" through the setter even when rollback is off, so the text field shows it
            // after a save.
            if (string.IsNullOrEmpty(RollBackAboveValue))
            {
                RollBackAboveValue = "10";
            }

            if (RollbackRounding_IsChecked)
            {
                // The level runs from the parsed threshold, or 0 when it does not parse, and uses
                // the digit as both its To and Set value. Example: "10.00" with digit 9 gives From
                // 10, To 9 and Set 9; LoadRollBack reads From and Set back.
                decimal fromPoint = Convert.ToDecimal(RollbackDigitSelected);

                _ = decimal.TryParse(RollBackAboveValue, out decimal fromValue);
                RoundingLevel rl = new(fromValue, fromPoint, fromPoint, [])
                {
                };

                list.Add(rl);
            }

            return list;
        }

        /// <summary>
        /// Marks IsDirty = true only if the editor has finished initial loading and is not busy.
        /// This prevents the infinite cascade of RaisePropertiesChanged during grid initialization.
        /// </summary>
        private void DirtyIfLoaded([System.Runtime.CompilerServices.CallerMemberName] string source = "")
        {
            // Skip marking dirty during busy state (loading UI) or initial scheme load
            if (IsBusy || isLoadingScheme || !wasLoaded)
            {
                return;
            }
            
            // source is the full method name that callers pass, or otherwise the calling member's
            // name filled in by CallerMemberName; it appears only in the debug log.
            logger.LogDebug("Setting IsDirty=true from: {Source}", source);
            IsDirty = true;
        }

        private int RowIndex(
            ObservableCollection<RoundRightLeftViewModel> items,
            RoundRightLeftViewModel row)
        {
            // To get the index, we match on FromValue, ToValue
            var match = items.Where(x => x.FromValue == row.FromValue && x.ToValue == row.ToValue).FirstOrDefault();

            // Rows are matched on their From and To text, so two rows with identical bounds
            // resolve to the first; -1 means no match.
            if (match == null)
            {
                return -1;
            }

            return items.IndexOf(match);
        }

        private MessageResult SaveChanges()
        {
            var message = $"Would you like to save your changes?";

            // Shows a Yes/No/Cancel question and returns the answer unchanged. Callers treat Yes
            // as save, Cancel as abort and anything else as discard.
            var message2 = MessageBoxService.ShowMessage(
                message,
                "Save Changes",
                MessageButton.YesNoCancel,
                MessageIcon.Question);

            return message2;
        }

        private string SchemeDirectory(string baseDirectory)
        {
            // Tries the RoundingSchemes subfolder first, then the base folder, then the root of
            // drive C, creating folders as needed; each failure is swallowed and the next option
            // tried. Example: a base folder Exports gives Exports\RoundingSchemes when it can be
            // created.
            string path = Path.Combine(baseDirectory, "RoundingSchemes");

            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path;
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

            return @"C:\";
        }

        private void SetIsDirtyTrue(string source)
        {
            // The source argument is ignored; unlike DirtyIfLoaded, there is no check of the
            // loading or busy state.
            this.IsDirty = true;
        }

        private void VerifyUpperLimitRight()
        {
            // The whole walk sits in a try with an empty catch, so a null collection or
            // unconvertible text ends it silently, leaving some rows unchecked.
            try
            {
                // Each row must start one cent above the previous To, and the first at 0.01. Rows
                // that break this, or whose To cent value is missing from their points, are marked
                // invalid, and this method never marks a row valid again.
                decimal from = 0.0M;

                foreach (var item in RoundRightItems)
                {
                    // Verify from value - don't set this, user will have to correct it.
                    if (Convert.ToDecimal(item.FromValue) != from + 0.01M)
                    {
                        item.IsValid = false;
                    }

                    // From now holds this row's To. The next row must start one cent above it,
                    // such as a To of 4.99 and a next From of 5.00.
                    from = Convert.ToDecimal(item.ToValue);

                    // Get the decimal from the read property; in xaml these are individual columns
                    decimal decimalFromToVal = from - Math.Truncate(from);

                    // Verify to value - don't set this, user will have to correct it.
                    if (!item.Points.Contains(decimalFromToVal))
                    {
                        item.IsValid = false;
                    }

                    // By the time we get here, so long as cell logic isn't broken, the decimal result will be acceptable. We just have to verify there is a next entry.
                    if (RoundRightItems.IndexOf(item) == RoundRightItems.Count - 1)
                    {
                        // For the last row, a To of exactly 9999.99 is replaced by
                        // MaximumRetailValue formatted with two decimals. A lower To gets a new
                        // closing row from To plus one cent up to MaximumRetailValue, with a
                        // single point of 0.99. Example: a last To of 49.99 adds a row starting at
                        // 50.00.
                        if (from == 9999.99M)
                        {
                            item.ToValue = this.applicationSettingsService.MaximumRetailValue.ToString("n2");
                        }
                        else if (from < this.applicationSettingsService.MaximumRetailValue)
                        {
                            decimal nA = Convert.ToDecimal(item.ToValue) + 0.01M;
                            var newItem = RoundRightLeftViewModel.Create(
                                new RoundingLevel(nA, this.applicationSettingsService.MaximumRetailValue, this.applicationSettingsService.MaximumRetailValue, [99 / 100M]),
                                RoundingSideOfDecimal.Right);

                            // Add newly create row
                            RoundRightItems.Add(newItem);
                            RaisePropertyChanged(nameof(RoundRightItems));
                        }

                        // Ensure any decimals are populated...
                        if (item.Points == null)
                        {
                            // Fixes the points of the last row. An empty list becomes [0.99]. When
                            // the largest point is below 0.99, zeros are replaced by 0.99, or 0.99
                            // is appended when there are no zeros and fewer than ten points.
                            // Example: [.49, .79, 0] becomes [.49, .79, .99].
                            item.Points = [];
                        }

                        if (item.Points.Count < 1)
                        {
                            item.Points = [99 / 100M];
                        }
                        else if (item.Points.Max() < 99 / 100M)
                        {
                            // This one is populated but with an incorrect value
                            if (item.Points.Contains(0.0M))
                            {
                                var tempList = new List<decimal>();

                                foreach (var point in item.Points)
                                {
                                    if (point == 0.0M)
                                    {
                                        tempList.Add(99 / 100M);
                                    }
                                    else
                                    {
                                        tempList.Add(point);
                                    }
                                }

                                item.Points = tempList;
                            }
                            else if (item.Points.Count < 10)
                            {
                                // This one is populated but with an incorrect value
                                var tempList = item.Points;
                                tempList.Add(99 / 100M);
                                item.Points = tempList;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
