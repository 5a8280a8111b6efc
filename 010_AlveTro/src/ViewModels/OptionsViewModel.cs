namespace AlveTro.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Screenshots;
using AlveTro.Startup.Services;
using AlveTro.ViewModels.OptionViewModels;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// View model for the Options window with tabbed navigation
/// </summary>
[POCOViewModel]
public class OptionsViewModel : ViewModelBase, IDocumentContent
{
	private readonly ILogger<OptionsViewModel> logger;
	private readonly ApplicationSettingsService applicationSettingsService;
	private readonly IServiceProvider serviceProvider;
	private readonly IDemoModeService _demoModeService;
	private readonly ILicenseValidationService _licenseValidationService;
	private OptionsTabViewModelBase? _previousTab;
	private bool _isClosing;

	// Track the natural pre-Show-All visibility of each tab so Show All can
	// fully restore (a POS-gated tab would otherwise stay hidden after toggling
	// Show All off, leaving e.g. Epicor unable to be reactivated by switching POS).
	private readonly Dictionary<OptionsTabViewModelBase, bool> originalVisibility = new();
	private bool tabsEnabled = true;

	public OptionsViewModel(
		ILogger<OptionsViewModel> logger,
		ApplicationSettingsService applicationSettingsService,
		IServiceProvider serviceProvider,
		IDemoModeService demoModeService,
		ILicenseValidationService licenseValidationService)
	{
		this.logger = logger;
		this.applicationSettingsService = applicationSettingsService;
		this.serviceProvider = serviceProvider;
		this._demoModeService = demoModeService;
		this._licenseValidationService = licenseValidationService;
	}

	// Demo-mode flag — true when the user is in the demo, in which case
	// Store Information (outside screenshot mode), Background Service, AI
	// and all POS tabs are hidden.
	public virtual bool IsDemoMode { get; set; }

	/// <summary>
	/// Initialize the Options view model — creates all tab ViewModels via DI.
	/// </summary>
	/// <param name="isSupportMachine">Whether this is a support machine (legacy parameter, kept for compatibility)</param>
	public async Task InitializeAsync(bool isSupportMachine = false)
	{
		logger.LogDebug("Initializing OptionsViewModel");

		// Create tabs collection
		Tabs = new ObservableCollection<OptionsTabViewModelBase>();

		// Resolve demo state once. When set, restrict the Options dialog
		// to the surfaces users need to see in the demo and skip admin
		// panels that could mislead (Background Service, AI, POS tabs).
		var demo = _demoModeService.IsInDemoMode;
		IsDemoMode = demo;

		// Build navigation groups (WinForms left-panel navigation parity)
		var generalGroup = new OptionsNavGroup { TabHeader = "General Settings" };
		// Store Information is suppressed in the demo unless the
		// screenshot capturer needs to show it as part of a help page.
		await AddTabAsync<OptionStoreInformationViewModel>(generalGroup, "Store Information", isVisible: !demo || ScreenshotMode.IsActive);
		await AddTabAsync<MiscellaneousTabViewModel>(generalGroup, "Miscellaneous", isVisible: true);
		await AddTabAsync<AutoUpdateTabViewModel>(generalGroup, "Auto Update", isVisible: true);
		await AddTabAsync<ExportOptionsTabViewModel>(generalGroup, "Export Options", isVisible: true);
		await AddTabAsync<BackgroundServiceTabViewModel>(generalGroup, "Background Service", isVisible: !demo);
		await AddTabAsync<AITabViewModel>(generalGroup, "AI (Artificial Intelligence)", isVisible: !demo);

		var vendorGroup = new OptionsNavGroup { TabHeader = "Vendor Settings" };
		var vendorType = applicationSettingsService.SkuVendorType();
		await AddTabAsync<VelleRexTabViewModel>(vendorGroup, "VelleRex", isVisible: vendorType == VendorTypeEnum.VelleRex);
		await AddTabAsync<TorlaTecTabViewModel>(vendorGroup, "TorlaTec", isVisible: vendorType == VendorTypeEnum.Draveza);
		await AddTabAsync<FenteBexTabViewModel>(vendorGroup, "FenteBex", isVisible: vendorType == VendorTypeEnum.MM);

		var posGroup = new OptionsNavGroup { TabHeader = "POS / Connections" };
		var posType = applicationSettingsService.PointOfSaleSystemType;
		var isEpicor = posType == PointOfSaleSystemTypeEnum.EpicorProvider;
		// Every POS tab is closed in demo mode. UpdatePosTabVisibilityAsync must keep the same
		// rules, including the SpruceRs pair.
		await AddTabAsync<EpicorTabViewModel>(posGroup, "Epicor", isVisible: !demo && isEpicor);
		await AddTabAsync<Mi9TabViewModel>(posGroup, "MI9", isVisible: !demo && posType == PointOfSaleSystemTypeEnum.Booth);
		// The POS display name becomes the header when one is set, and the fixed label is used
		// when it is null.
		await AddTabAsync<SpruceIxvatecTabViewModel>(posGroup, applicationSettingsService.PointOfSaleSystem?.DisplayName ?? "SpruceNet/IxvatecMax", isVisible: !demo && (posType == PointOfSaleSystemTypeEnum.SpruceRs || posType == PointOfSaleSystemTypeEnum.IxvaTecPassword));
		await AddTabAsync<NCRCounterpointTabViewModel>(posGroup, "NCR Counterpoint", isVisible: !demo && posType == PointOfSaleSystemTypeEnum.NCRCounterpoint);
		await AddTabAsync<IxvaTecTabViewModel>(posGroup, "IxvaTec", isVisible: !demo && posType == PointOfSaleSystemTypeEnum.IxvaTec);
		await AddTabAsync<BistrackTabViewModel>(posGroup, "Bistrack", isVisible: !demo && posType == PointOfSaleSystemTypeEnum.BistrackMySql);
		await AddTabAsync<PropelloTabViewModel>(posGroup, "Propello", isVisible: !demo && posType == PointOfSaleSystemTypeEnum.ProPaks);

		// Wire POS type change event to refresh visible tabs
		var storeInfoTab = Tabs.OfType<OptionStoreInformationViewModel>().FirstOrDefault();
		// Only the Store Information tab raises POS changes. If it failed to build, the POS tabs
		// keep the visibility they had at startup.
		if (storeInfoTab != null)
		{
			storeInfoTab.OnPosTypeChanged += OnPosTypeChangedHandler;
		}

		// Set up navigation
		NavGroups = new ObservableCollection<OptionsNavGroup>
		{
			generalGroup,
			vendorGroup,
			posGroup
		};
		// The first tab is chosen without any load of its own. OnSelectedTabChanged, if it runs,
		// reloads it, and _previousTab starts as that tab so the first switch can save it.
		SelectedTab = Tabs.FirstOrDefault(t => t.TabIsVisible);
		_previousTab = SelectedTab;

		logger.LogInformation("OptionsViewModel initialized with {TabCount} visible tabs",
			Tabs.Count(t => t.TabIsVisible));
	}

	/// <summary>
	/// Observable collection of all tab ViewModels
	/// </summary>
	public virtual ObservableCollection<OptionsTabViewModelBase>? Tabs { get; set; }

	/// <summary>
	/// Grouped tab navigation (General / Vendor / POS) for the left-panel list
	/// </summary>
	public virtual ObservableCollection<OptionsNavGroup>? NavGroups { get; set; }

	/// <summary>
	/// Currently selected tab
	/// </summary>
	public virtual OptionsTabViewModelBase? SelectedTab { get; set; }

	/// <summary>
	/// Called when SelectedTab changes (POCO property-change callback)
	/// </summary>
	protected async void OnSelectedTabChanged()
	{
		// Persist whatever the user just edited on the previous tab so an
		// unsaved edit isn't lost by simply switching tabs.
		if (_previousTab is IOptionsTabSettings prevSettings && _previousTab.IsDirty)
		{
			try
			{
				await prevSettings.SaveSettingsAsync();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to save tab {Tab} on switch", _previousTab.TabHeader);
			}
		}
		// This is updated before the awaited load, so a quick second switch saves the right tab.
		_previousTab = SelectedTab;

		if (SelectedTab != null)
		{
			AlveTro.Training.Hosting.TrainingSignals.Raise($"OptionsTab:{SelectedTab.TabHeader}");
		}

		if (SelectedTab is IOptionsTabSettings settings)
		{
			try
			{
				// The tab is reloaded on every selection, so values saved elsewhere are shown
				// fresh and not left stale from an earlier visit.
				await settings.LoadSettingsAsync();
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to reload tab {Tab}", SelectedTab?.TabHeader);
			}
		}
	}

	/// <summary>
	/// Flag for external code to open the legacy UI instead
	/// </summary>
	public virtual bool UseLegacyOptions { get; set; }

	/// <summary>
	/// True when any saved tab requires the main selection box to be rebuilt
	/// because a selection-table shape changed (single↔multi-table toggle or a
	/// Group Stores change). The caller rebuilds the table when this is set.
	/// </summary>
	public bool RequiresSelectionBoxRebuild => Tabs?.Any(t => t.RequiresSelectionBoxRebuild) ?? false;

	/// <summary>
	/// True when a vendor keying save removed a format character the main data
	/// was already classified under — the UPC/scan units must be cleared and
	/// reclassified, since they may no longer match the new keying rules.
	/// </summary>
	public bool RequiresVendorKeyingRebuild => Tabs?.Any(t => t.RequiresVendorKeyingRebuild) ?? false;

	/// <summary>
	/// True when a main table processing mode change is pending.
	/// The rebuild itself is deferred until Options closes.
	/// </summary>
	public bool RequiresMainTableRebuild => PendingSingleMainTableOption != null;

	/// <summary>
	/// Target processing mode when a main-table rebuild is pending, null otherwise.
	/// true = single table, false = multi table.
	/// </summary>
	public bool? PendingSingleMainTableMode => PendingSingleMainTableOption?.UseSingleMainTable;

	/// <summary>
	/// The visible tab awaiting a main table processing mode rebuild, if any.
	/// </summary>
	private SingleMainTableOptionViewModel? PendingSingleMainTableOption =>
		Tabs?.Where(t => t.TabIsVisible && t.RequiresMainTableRebuild)
			 .Select(t => t.SingleMainTableOption)
			 .FirstOrDefault();

	/// <summary>
	/// Shows the transition warning and resolves the rebuild's fate.
	/// Nothing is written to the database here — the rebuild is
	/// deferred until Options closes (via <see cref="PendingSingleMainTableMode"/>).
	/// </summary>
	/// <returns>true = rebuild when Options closes; false = declined (mode resets);
	/// null = cancelled (everything stays open).</returns>
	private async Task<bool?> ConfirmMainTableRebuildAsync()
	{
		// The pending option is read again here rather than passed in, because a tab only counts
		// while it is visible and still asks for a rebuild.
		var option = PendingSingleMainTableOption;
		if (option == null)
		{
			// With no pending option this returns "declined" rather than "cancelled", so callers
			// go on to close.
			return false;
		}

		var target = option.UseSingleMainTable;

		// Name the tables the swap will replace so the user knows what is at stake.
		List<string> tablesToBeReplaced;
		try
		{
			tablesToBeReplaced = await option.GetTablesThatWouldBeDroppedAsync();
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Could not list the main tables a mode switch would drop.");
			// If the table names cannot be listed, the warning is still shown, just without the
			// list of tables.
			tablesToBeReplaced = new List<string>();
		}

		var summary = new System.Text.StringBuilder();
		summary.AppendLine(target
			? "Switch to SINGLE main table processing (one table holding every store)?"
			: "Switch back to MULTI table processing (one table per store or per store group)?");
		summary.AppendLine();

		if (tablesToBeReplaced.Count > 0)
		{
			summary.AppendLine($"{tablesToBeReplaced.Count} existing main table{(tablesToBeReplaced.Count == 1 ? string.Empty : "s")} will be replaced:");
			// At most 12 names are listed so the message box stays readable. For 15 tables it
			// shows 12 lines and then "... and 3 more".
			foreach (var table in tablesToBeReplaced.Take(12))
			{
				summary.AppendLine($"\t{table}");
			}
			if (tablesToBeReplaced.Count > 12)
			{
				summary.AppendLine($"\t... and {tablesToBeReplaced.Count - 12} more");
			}
			summary.AppendLine();
		}

		summary.AppendLine("The new tables are built first; the old ones are removed only once the build succeeds.");
		summary.AppendLine("This DISCARDS all current pricing work — future prices, applied rules and locks.");
		summary.AppendLine("You will need to re-run your strategies afterwards.");
		summary.AppendLine();
		summary.AppendLine("The rebuild reads every store's point of sale data and may take several minutes.");
		summary.AppendLine();
		summary.AppendLine("Yes = rebuild when Options closes.   No = keep the current mode.   Cancel = go back.");

		// With no message-box service this counts as Cancel, so the dialog stays open and the
		// rebuild is never agreed to silently.
		var result = MessageBoxService?.ShowMessage(
			summary.ToString(),
			"Rebuild Main Tables",
			MessageButton.YesNoCancel,
			MessageIcon.Warning) ?? MessageResult.Cancel;

		switch (result)
		{
			case MessageResult.Yes:
				// Deferred: nothing is executed or saved until Options closes.
				logger.LogInformation(
					"Main-table mode change to {Target} confirmed; rebuild runs when Options closes.",
					target ? "single-table" : "multi-table");
				return true;
			case MessageResult.No:
				logger.LogInformation(
					"Main-table mode change to {Target} declined by user.",
					target ? "single-table" : "multi-table");
				// Declining resets the mode, so RequiresMainTableRebuild turns false and later
				// close attempts do not prompt again.
				option.DiscardPendingChange();
				return false;
			default:
				return null;
		}
	}

	/// <summary>
	/// Flag indicating if all tabs should be shown regardless of POS selection
	/// </summary>
	public virtual bool ShowAllTabs { get; set; }

	/// <summary>
	/// True when a debugger is attached.
	/// </summary>
	public bool IsDebugMode => System.Diagnostics.Debugger.IsAttached;

	/// <summary>
	/// Message-box service — small convenience wrapper around the
	/// DevExpress base service so command handlers don't have to spell
	/// out <c>GetService&lt;IMessageBoxService&gt;()</c> every time.
	/// </summary>
	protected IMessageBoxService? MessageBoxService => GetService<IMessageBoxService>();

	/// <summary>
	/// Reveals/hides vendor + POS tabs that normally belong to other
	/// configurations (Epicor tab on an RS client, etc.). Useful for
	/// troubleshooting.
	/// </summary>
	[Command]
	public async Task ToggleShowAllTabs()
	{
		foreach (var tab in Tabs!)
		{
			var wasVisible = tab.TabIsVisible;

			// Restore the tab's natural pre-Show-All visibility (which already
			// reflects the vendor + POS gating).
			tab.TabIsVisible = ShowAllTabs || originalVisibility[tab];

			// Lazy-load settings for tabs becoming visible
			if (!wasVisible && tab.TabIsVisible)
			{
				if (tab is IOptionsTabSettings settings)
				{
					// A load failure is logged, and the tab still stays visible.
					try { await settings.LoadSettingsAsync(); }
					catch (Exception ex)
					{
						logger.LogError(ex, "Failed to load settings for tab: {TabHeader}", tab.TabHeader);
					}
				}
			}
		}

		// Refresh nav-group headers whose "(n)" count depends on tab visibility
		foreach (var group in NavGroups!)
		{
			group.RefreshVisibility();
		}
	}

	/// <summary>
	/// Save all dirty tabs and close
	/// </summary>
	[Command]
	public async Task SaveAndClose()
	{
		try
		{
			// Save all tabs that are visible and dirty
			foreach (var tab in Tabs!.Where(t => t.TabIsVisible && t.IsDirty))
			{
				if (tab is IOptionsTabSettings settings)
				{
					await settings.SaveSettingsAsync();
				}
			}

			// Trigger a background settings push to the server. The push runs
			// detached — awaiting it would block Options close on a server
			// round-trip. Non-fatal if anything fails inside the task.
			try
			{
				_licenseValidationService.RefreshLicenseSettingsInBackground();
			}
			catch (Exception ex)
			{
				logger.LogWarning(ex, "Failed to trigger background settings push (non-fatal)");
			}

			// A pending main-table processing mode change must be confirmed
			// before closing; the rebuild itself runs once Options closes.
			// Cancelling the confirmation keeps the dialog open.
			var pendingTableOption = PendingSingleMainTableOption;
			// The confirmation comes after the tabs are saved. Cancelling it keeps the dialog
			// open, but those saves are already written.
			if (pendingTableOption != null)
			{
				// A "No" answer still closes the dialog, because ConfirmMainTableRebuildAsync has
				// already reset the option through DiscardPendingChange.
				var confirmation = await ConfirmMainTableRebuildAsync();
				if (confirmation == null)
				{
					return;   // cancelled — stay on the dialog with edits intact
				}
			}

			// This flag must be set before Close, because Close calls back into OnClose, and
			// without the flag the unsaved-changes or rebuild prompt would show a second time.
			_isClosing = true;
			DocumentOwner?.Close(this, true);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error saving options");
			MessageBoxService?.ShowMessage(
				$"Error saving options: {ex.Message}",
				"Save Error",
				MessageButton.OK,
				MessageIcon.Error);
		}
	}

	/// <summary>
	/// Legacy UI command — close and let caller open the old UI instead
	/// </summary>
	[Command]
	public void UseLegacyClicked()
	{
		UseLegacyOptions = true;
		DocumentOwner?.Close(this, true);
	}

	/// <summary>
	/// POS type change event handler
	/// </summary>
	private void OnPosTypeChangedHandler(PointOfSaleSystemTypeEnum newPosType)
	{
		// Fire and forget - async operation in event handler
		_ = UpdatePosTabVisibilityAsync(newPosType);
	}

	/// <summary>
	/// Refresh tab visibility based on new POS type
	/// </summary>
	private async Task UpdatePosTabVisibilityAsync(PointOfSaleSystemTypeEnum newPosType)
	{
		try
		{
			var demo = IsDemoMode;
			var isEpicor = newPosType == PointOfSaleSystemTypeEnum.EpicorProvider;

			// POS-driven visibility, table-driven. Demo mode forces every POS tab closed.
			// visible = tabs whose POS type matches.
			var visibilityMap = new Dictionary<Type, bool>
			{
				[typeof(EpicorTabViewModel)]              = !demo &&  isEpicor,
				[typeof(Mi9TabViewModel)]                 = !demo &&  newPosType == PointOfSaleSystemTypeEnum.Booth,
				[typeof(SpruceIxvatecTabViewModel)]     = !demo &&  (newPosType == PointOfSaleSystemTypeEnum.SpruceRs || newPosType == PointOfSaleSystemTypeEnum.IxvaTecPassword),
				[typeof(NCRCounterpointTabViewModel)]     = !demo &&  newPosType == PointOfSaleSystemTypeEnum.NCRCounterpoint,
				[typeof(IxvaTecTabViewModel)]             = !demo &&  newPosType == PointOfSaleSystemTypeEnum.IxvaTec,
				[typeof(BistrackTabViewModel)]            = !demo &&  newPosType == PointOfSaleSystemTypeEnum.BistrackMySql,
				[typeof(PropelloTabViewModel)]            = !demo &&  newPosType == PointOfSaleSystemTypeEnum.ProPaks,
			};

			// Iterate all POS / SpruceRs tabs and toggle visibility from the map.
			// ShowAllTabs overrides for all POS / SpruceRs tabs.
			foreach (var tab in Tabs!)
			{
				if (visibilityMap.TryGetValue(tab.GetType(), out var visible))
				{
					var wasVisible = tab.TabIsVisible;
					// The natural visibility is stored apart from the Show All override, so
					// turning Show All off later restores the tab to its gating by the new POS.
					tab.TabIsVisible = ShowAllTabs || visible;
					originalVisibility[tab] = visible;   // track natural POS/demo visibility

					// Lazy-load settings when tab becomes visible
					if (!wasVisible && tab.TabIsVisible)
					{
						if (tab is IOptionsTabSettings settings)
						{
							// A load failure here is not caught per tab. It stops this loop and
							// skips the header and nav refresh below, and the outer catch only
							// logs it.
							await settings.LoadSettingsAsync();
						}
					}

					// SpruceRs tab header tracks the POS selection (SpruceNet vs IxvatecMax)
					if (tab is SpruceIxvatecTabViewModel)
					{
						// The header is read from the saved settings, not from newPosType, so it
						// shows the POS last stored in ApplicationSettingsService.
						tab.TabHeader = applicationSettingsService.PointOfSaleSystem?.DisplayName ?? "SpruceNet/IxvatecMax";
					}
				}
			}

			// Refresh nav-group headers whose "(n)" count depends on tab visibility
			foreach (var group in NavGroups!)
			{
				group.RefreshVisibility();
			}

			// Check if currently selected tab is still visible
			if (SelectedTab != null && !SelectedTab.TabIsVisible)
			{
				// If the selected tab was just hidden, selection moves to the first visible tab.
				// That runs OnSelectedTabChanged, which saves the hidden tab if it is dirty.
				SelectedTab = Tabs.FirstOrDefault(t => t.TabIsVisible);
			}
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error updating POS tab visibility");
		}
	}

	/// <summary>
	/// Helper method to add a tab via DI container
	/// </summary>
	private async Task AddTabAsync<T>(OptionsNavGroup group, string tabHeader, bool isVisible, bool? isEnabled = null) where T : OptionsTabViewModelBase
	{
		try
		{
			// A tab that fails to resolve or load is only logged. It is never added to Tabs or its
			// group, so the dialog opens without it.
			var tab = serviceProvider.GetRequiredService<T>();
			tab.TabHeader = tabHeader;
			tab.TabIsVisible = isVisible;
			tab.IsTabEnabled = isEnabled ?? tabsEnabled;
			// This must be recorded before any await that could throw, and before the add, so that
			// Show All can restore this tab's gated visibility.
			this.originalVisibility[tab] = isVisible;   // natural pre-Show-All visibility

			// Trigger lazy load for visible tabs
			if (isVisible && tab is IOptionsTabSettings settings)
			{
				// Hidden tabs skip loading here and load later, when Show All or a POS change
				// makes them visible.
				await settings.LoadSettingsAsync();
			}

			// Add to collection and route directly to its nav group
			Tabs!.Add(tab);
			group.Children.Add(tab);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Failed to initialize tab: {TabHeader}", tabHeader);
		}
	}

	// IDocumentContent implementation

	/// <summary>
	/// Document owner for nested tab management
	/// </summary>
	public IDocumentOwner? DocumentOwner { get; set; }

	/// <summary>
	/// Title for document tab — kept generic ("Options") so POS type
	/// switching doesn't retitle the dialog every time the user changes
	/// connection-type.
	/// </summary>
	public object Title => "Options";

	// OnClose — invoked by the host when the dialog is closing. Prompts
	// the user if there are unsaved changes; cancels the close when the
	// user chooses to stay, and saves before closing when the user chooses Yes.
	public void OnClose(CancelEventArgs e)
	{
		if (UseLegacyOptions)
			return;

		if (_isClosing)
			return; // Allow close - via SaveAndClose path where data is already saved or guaranteed

		// This uses the same rule as the saves: only visible, dirty tabs count as unsaved.
		var hasUnsavedChanges = Tabs?.Any(t => t.TabIsVisible && t.IsDirty) == true;

		// A main-table rebuild must NEVER run detached from the dialog. Every
		// close path has to pass through the confirmation — otherwise an X
		// click or the Ctrl+F4 shortcut would close first and warn only after
		// the shell had already stopped waiting on Options.
		if (RequiresMainTableRebuild)
		{
			// The close is always cancelled here and then started again after the confirmation. A
			// modal prompt inside the closing event would run while the host is already tearing
			// down.
			e.Cancel = true;
			// The unsaved state is taken before the prompts run, so the later save decision uses
			// the dirty set as it was when the close began.
			_ = ConfirmRebuildThenCloseAsync(hasUnsavedChanges);
			return;
		}

		if (!hasUnsavedChanges) return; // Allow close normally

		var result = System.Windows.MessageBox.Show(
			"You have unsaved changes. Save before closing?",
			"Unsaved Changes",
			System.Windows.MessageBoxButton.YesNoCancel,
			System.Windows.MessageBoxImage.Warning);

		if (result == System.Windows.MessageBoxResult.Cancel)
		{
			e.Cancel = true;
		}
		else if (result == System.Windows.MessageBoxResult.Yes)
		{
			e.Cancel = true;
			_ = SaveThenCloseAsync();
		}
		// No → allow default close without saving
	}

	/// <summary>
	/// Standard close path for a dialog with a pending main-table mode change:
	/// shows the rebuild confirmation FIRST, and only then the unsaved-changes
	/// prompt. Cancelling the confirmation keeps the dialog open without ever
	/// asking about saving; accepting or declining the rebuild goes on to close.
	/// </summary>
	private async Task ConfirmRebuildThenCloseAsync(bool hasUnsavedChanges)
	{
		// Let the dialog finish cancelling the close before showing modal boxes.
		await Task.Yield();

		try
		{
			var confirmation = await ConfirmMainTableRebuildAsync();
			if (confirmation == null)
			{
				return;   // cancelled — stay on the dialog with edits intact
			}

			// When the rebuild is confirmed or declined, the unsaved-changes prompt still runs.
			// Its Cancel keeps the dialog open even though the rebuild answer was already given.
			if (hasUnsavedChanges)
			{
				var result = System.Windows.MessageBox.Show(
					"You have unsaved changes. Save before closing?",
					"Unsaved Changes",
					System.Windows.MessageBoxButton.YesNoCancel,
					System.Windows.MessageBoxImage.Warning);

				if (result == System.Windows.MessageBoxResult.Cancel)
				{
					return;   // stay on the dialog
				}

				// The Tabs null check keeps a "Yes" from throwing if the dialog closes before
				// InitializeAsync built the collection. In that case nothing is saved and the
				// close goes ahead.
				if (result == System.Windows.MessageBoxResult.Yes && Tabs != null)
				{
					foreach (var tab in Tabs.Where(t => t.TabIsVisible && t.IsDirty))
					{
						if (tab is IOptionsTabSettings settings)
						{
							await settings.SaveSettingsAsync();
						}
					}
				}
			}

			// This is set after the saves, so a failed save leaves the flag clear and a later
			// close prompts again.
			_isClosing = true;
			DocumentOwner?.Close(this, true);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error closing options after a main-table rebuild confirmation");
			System.Windows.MessageBox.Show(
				$"Error closing: {ex.Message}",
				"Close Error",
				System.Windows.MessageBoxButton.OK,
				System.Windows.MessageBoxImage.Error);
		}
	}

	private async Task SaveThenCloseAsync()
	{
		// This yields for the same reason as ConfirmRebuildThenCloseAsync: the cancelled close
		// must finish before the saves and the Close call.
		await Task.Yield();

		try
		{
			if (Tabs != null)
			{
				foreach (var tab in Tabs.Where(t => t.TabIsVisible && t.IsDirty))
				{
					if (tab is IOptionsTabSettings settings)
					{
						await settings.SaveSettingsAsync();
					}
				}
			}

			_isClosing = true;
			DocumentOwner?.Close(this, true);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error saving options during close");
			System.Windows.MessageBox.Show(
				$"Error saving: {ex.Message}",
				"Save Error",
				System.Windows.MessageBoxButton.OK,
				System.Windows.MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// Dispose resources
	/// </summary>
	public void OnDestroy()
	{
		// Unsubscribe from POS type change event
		var storeInfoTab = Tabs?.OfType<OptionStoreInformationViewModel>().FirstOrDefault();
		if (storeInfoTab != null)
		{
			storeInfoTab.OnPosTypeChanged -= OnPosTypeChangedHandler;
		}
	}
}
