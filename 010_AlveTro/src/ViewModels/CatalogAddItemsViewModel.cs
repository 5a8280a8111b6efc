/*
 * Lets the user stage SKU/store pairs into AddItemList in three ways: a debounced type-ahead
 * search whose chosen result is added, a pasted bulk list of SKUs, and an imported Excel or text
 * file. All three resolve SKUs through the injected callbacks. All three then go through
 * StageForStores, which skips pairs already staged. Stores come from GetTargetStores, unless a
 * file row names its own store. As a DevExpress POCO view model built through Create, its virtual
 * properties raise change notifications, and the On...Changed methods run when the matching
 * property changes. searchCts is shared between keystrokes so that each new search cancels the one
 * before it, and the _updatingMode guard keeps IsSearchMode and IsBulkMode opposite.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Helper;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class CatalogAddItemsViewModel : ViewModelBase, IDocumentContent
{
	private CatalogAddItemSkuDetail? addItemSelectedSku;
	private CatalogAddItemSkuDetail? searchResultSelectedItem;
	/// <summary>
	/// Cancellation source of the latest pending search; it is replaced on each keystroke and
	/// cancelled on a mode switch or on destroy.
	/// </summary>
	private CancellationTokenSource? searchCts;
	/// <summary>
	/// Free-text lookup used by the type-ahead search; when it is null, a search of three or more
	/// characters leaves the status at "Searching...".
	/// </summary>
	private readonly Func<string, Task<List<CatalogAddItemSkuDetail>>>? searchCallback;
	/// <summary>
	/// Lookup for an explicit SKU list; bulk entry and file import do nothing when it is null.
	/// </summary>
	private readonly Func<List<string>, Task<List<CatalogAddItemSkuDetail>>>? bulkLookupCallback;
	private readonly ILogger? _logger;
	/// <summary>
	/// Set while one mode handler flips the other mode property, so the other handler's
	/// notification returns at once instead of bouncing back.
	/// </summary>
	private bool _updatingMode;

	public virtual string SearchText { get; set; } = "";
	public virtual string BulkEntryText { get; set; } = "";
	public virtual bool IsSearchMode { get; set; } = true;
	public virtual string SearchStatusText { get; set; } = "Type at least 3 characters to search";
	/// <summary>
	/// Holds the selected store values as objects; GetTargetStores turns them into strings.
	/// </summary>
	public virtual List<object> SelectedStores { get; set; } = [];

	protected CatalogAddItemsViewModel(List<string> storeNumberList, Func<string, Task<List<CatalogAddItemSkuDetail>>>? searchCallback, Func<List<string>, Task<List<CatalogAddItemSkuDetail>>>? bulkLookupCallback = null, ILogger? logger = null)
	{
		this.searchCallback = searchCallback;
		this.bulkLookupCallback = bulkLookupCallback;
		_logger = logger;
		SearchResults = [];
		// Blank store numbers are dropped, and numbers differing only in case collapse to one,
		// before sorting.
		StoreList = new ObservableCollection<string>(StoreListSorter.SortNumericAware(storeNumberList.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase)));
		// A lone store is preselected so the user need not tick it.
		SelectedStores = StoreList.Count == 1 ? [StoreList[0]] : [];
		AddItemList = [];
	}

	protected IOpenFileDialogService OpenFileDialogService => GetService<IOpenFileDialogService>();
	protected IDialogService ColumnPickerDialogService => GetService<IDialogService>("ColumnPickerDialog");
	protected IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();

	public virtual ObservableCollection<CatalogAddItemSkuDetail> AddItemList { get; set; }
	public virtual CatalogAddItemSkuDetail? AddItemSelectedSKU
	{
		get => addItemSelectedSku;
		set
		{
			addItemSelectedSku = value;
			// The remove button's text and visibility are derived from the selection, so they are
			// notified together with it.
			RaisePropertiesChanged(nameof(AddItemSelectedSKU), nameof(RemoveButtonText), nameof(RemoveButtonVisible));
		}
	}
	public virtual CatalogAddItemSkuDetail? SearchResultSelectedItem
	{
		get => searchResultSelectedItem;
		set
		{
			searchResultSelectedItem = value;
			RaisePropertyChanged(nameof(SearchResultSelectedItem));
		}
	}
	public IDocumentOwner? DocumentOwner { get; set; }

	public virtual string RemoveButtonText => AddItemSelectedSKU is not null
		? $"Remove Sku {AddItemSelectedSKU.SKU} (store {AddItemSelectedSKU.Store})"
		: "Remove Sku";
	public virtual bool RemoveButtonVisible => AddItemSelectedSKU is not null;
	public virtual bool IsBulkMode { get; set; } = false;
	public virtual bool IsBusy { get; set; } = false;
	public virtual ObservableCollection<CatalogAddItemSkuDetail> SearchResults { get; set; }
	public virtual ObservableCollection<string> StoreList { get; set; }
	public virtual string StoreLabel => StoreList?.Count > 1 ? "Stores:" : "Store:";

	public object? Title { get; set; }

	/// <summary>
	/// Use this instead of the protected constructor: ViewModelSource builds the POCO proxy that
	/// supplies change notification, the On...Changed calls and the commands.
	/// </summary>
	public static CatalogAddItemsViewModel Create(List<string> storeNumberList, Func<string, Task<List<CatalogAddItemSkuDetail>>>? searchCallback, Func<List<string>, Task<List<CatalogAddItemSkuDetail>>>? bulkLookupCallback = null, ILogger? logger = null)
		=> ViewModelSource.Create(() => new CatalogAddItemsViewModel(storeNumberList, searchCallback, bulkLookupCallback, logger));

	protected void OnSelectedStoresChanged()
	{
		// Both commands' enabled state depends on GetTargetStores, so it is re-evaluated on each
		// store selection change.
		this.RaiseCanExecuteChanged(x => x.AddSelectedResult());
		this.RaiseCanExecuteChanged(x => x.LookUpAndAddAsync());
	}

	protected void OnIsSearchModeChanged()
	{
		// Setting IsBulkMode below re-enters OnIsBulkModeChanged; the flag makes that call return,
		// so only this handler does the cleanup.
		if (_updatingMode) return;
		_updatingMode = true;
		IsBulkMode = !IsSearchMode;
		_updatingMode = false;

		if (IsSearchMode)
		{
			BulkEntryText = "";
		}
		else
		{
			// Entering bulk mode cancels any pending search and resets the search box and its
			// results.
			searchCts?.Cancel();
			SearchText = "";
			SearchResults.Clear();
			SearchStatusText = "Type at least 3 characters to search";
		}
	}

	protected void OnIsBulkModeChanged()
	{
		// Mirror of OnIsSearchModeChanged, with the same guard against re-entry.
		if (_updatingMode) return;
		_updatingMode = true;
		IsSearchMode = !IsBulkMode;
		_updatingMode = false;

		if (IsBulkMode)
		{
			searchCts?.Cancel();
			SearchText = "";
			SearchResults.Clear();
			SearchStatusText = "Type at least 3 characters to search";
		}
		else
		{
			BulkEntryText = "";
		}
	}

	protected void OnSearchTextChanged()
	{
		// Fire-and-forget: each keystroke starts a new debounced search that cancels the previous
		// one.
		_ = SearchAfterDelayAsync();
	}

	private async Task SearchAfterDelayAsync()
	{
		// Cancelling first means only the newest text survives the 300 ms wait; typing "abc" then
		// "abcd" within 300 ms cancels the "abc" delay and searches only "abcd".
		searchCts?.Cancel();
		searchCts = new CancellationTokenSource();
		var token = searchCts.Token;

		var text = SearchText?.Trim() ?? "";
		// Under three trimmed characters, results clear at once with no delay or callback; "  ab "
		// trims to "ab" and stops here.
		if (text.Length < 3)
		{
			SearchResults.Clear();
			SearchStatusText = "Type at least 3 characters to search";
			return;
		}

		SearchStatusText = "Searching...";

		try
		{
			await Task.Delay(300, token);
			if (token.IsCancellationRequested) return;

			if (searchCallback is not null)
			{
				var results = await searchCallback(text);
				// If a newer keystroke arrived during the callback, these now stale results are
				// discarded.
				if (token.IsCancellationRequested) return;

				// This replaces the collection instead of clearing it; the proxy's change
				// notification on SearchResults lets the view pick up the new instance.
				SearchResults = new ObservableCollection<CatalogAddItemSkuDetail>(results);
				// One result gives "1 item found", and five give "5 items found".
				SearchStatusText = results.Count == 0
					? "No items found"
					: $"{results.Count} item{(results.Count == 1 ? "" : "s")} found";
			}
		}
		catch (TaskCanceledException)
		{
			// Search was cancelled by a newer keystroke -- expected, no UI update needed.
		}
	}

	/// <summary>
	/// Returns the selected stores in StoreList order, matched case-insensitively, skipping blank
	/// or null entries and dropping selections not in StoreList; SelectedStores ["12","3"] with
	/// StoreList ["3","12"] gives ["3","12"].
	/// </summary>
	internal List<string> GetTargetStores()
	{
		var selected = new HashSet<string>(SelectedStores?.Select(x => x?.ToString() ?? "").Where(s => s.Length > 0) ?? [], StringComparer.OrdinalIgnoreCase);
		return (StoreList ?? []).Where(selected.Contains).ToList();
	}

	/// <summary>
	/// Adds one copy of item per store unless that SKU (case-insensitive) and store (exact) are
	/// already staged, and returns how many it added; item A for stores [1,2] with A/1 already
	/// staged adds A/2 and returns 1.
	/// </summary>
	private int StageForStores(CatalogAddItemSkuDetail item, IEnumerable<string> stores)
	{
		int added = 0;

		foreach (var store in stores)
		{
			bool exists = AddItemList.Any(x => x.SKU.Equals(item.SKU, StringComparison.OrdinalIgnoreCase) && x.Store == store);
			if (!exists)
			{
				AddItemList.Add(new CatalogAddItemSkuDetail
				{
					SKU = item.SKU,
					Description = item.Description,
					Store = store
				});
				added++;
			}
		}

		return added;
	}

	[Command]
	public void AddSelectedResult()
	{
		if (SearchResultSelectedItem is null) return;

		var stores = GetTargetStores();
		if (stores.Count == 0) return;

		// After staging, the search is reset so the next SKU can be typed.
		StageForStores(SearchResultSelectedItem, stores);
		SearchResultSelectedItem = null;
		SearchText = "";
		SearchResults.Clear();
		SearchStatusText = "Type at least 3 characters to search";
	}

	public bool CanAddSelectedResult() => SearchResultSelectedItem is not null && GetTargetStores().Count > 0;

	[Command]
	public async Task LookUpAndAddAsync()
	{
		// Nothing happens for blank text, a missing lookup callback, or text from which no SKUs
		// are parsed.
		if (string.IsNullOrWhiteSpace(BulkEntryText) || bulkLookupCallback is null) return;

		var skus = CatalogSkuFileReader.ParseSkuText(BulkEntryText);
		if (skus.Count == 0) return;

		IsBusy = true;
		try
		{
			await LookupAndAddSkusAsync(skus);
			// The entry box is cleared only when the lookup finishes without throwing; an
			// exception leaves the text in place, and finally still resets IsBusy.
			BulkEntryText = "";
		}
		finally
		{
			IsBusy = false;
		}
	}

	public bool CanLookUpAndAdd() => !string.IsNullOrWhiteSpace(BulkEntryText) && bulkLookupCallback is not null && GetTargetStores().Count > 0;

	public bool CanRemove() => AddItemSelectedSKU is not null;

	public void CancelButtonClicked() => DocumentOwner?.Close(this, true);

	/// <summary>
	/// Removes the first staged row with exactly the selected SKU and store, then clears the
	/// selection.
	/// </summary>
	public void Remove()
	{
		if (AddItemSelectedSKU is null) return;

		var toRemove = AddItemList.FirstOrDefault(x => x.SKU == AddItemSelectedSKU.SKU && x.Store == AddItemSelectedSKU.Store);
		if (toRemove is not null) AddItemList.Remove(toRemove);

		AddItemSelectedSKU = null;
	}

	[Command]
	public async Task ImportFileAsync()
	{
		if (bulkLookupCallback is null || OpenFileDialogService is null) return;

		// FilterIndex 1 picks the first filter entry, so Excel files are shown by default.
		OpenFileDialogService.Filter = "Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls|Text Files (*.csv;*.txt;*.tab)|*.csv;*.txt;*.tab|All Files (*.*)|*.*";
		OpenFileDialogService.FilterIndex = 1;
		OpenFileDialogService.Title = "Import SKU List";

		if (!OpenFileDialogService.ShowDialog()) return;

		var file = OpenFileDialogService.Files.FirstOrDefault();
		if (file is null) return;

		var filePath = file.GetFullName();
		var ext = Path.GetExtension(filePath).ToLowerInvariant();
		IsBusy = true;
		try
		{
			List<ImportedSkuEntry> entries;
			// Reading Excel may ask the user, through the picker, which column holds SKUs; text
			// file rows carry no store, so every entry gets a null store.
			if (ext is ".xlsx" or ".xls")
				entries = await CatalogSkuFileReader.ReadSkusFromExcelAsync(filePath, BuildColumnPickerAsync());
			else
				entries = CatalogSkuFileReader.ReadSkusFromTextFile(filePath).Select(s => new ImportedSkuEntry(s, null)).ToList();

			// An empty file returns here, and finally still clears IsBusy.
			if (entries.Count == 0) return;

			await LookupAndAddFromFileAsync(entries);
		}
		catch (Exception ex)
		{
			// Any failure in reading or lookup, including one thrown by the callbacks, is logged
			// and shown to the user instead of propagating.
			_logger?.LogError(ex, "ImportFile failed");
			MessageBoxService?.ShowMessage(
				"Import failed: " + ex.Message,
				"Import Error",
				MessageButton.OK,
				MessageIcon.Error);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Builds the callback that CatalogSkuFileReader uses to choose the SKU column. It shows the
	/// header names and returns the picked column's index, or null on cancel or when no dialog
	/// service is registered; headers ["Store","SKU"] with "SKU" picked give 1, and a
	/// SelectedColumn not in headers gives -1 from IndexOf.
	/// </summary>
	private Func<List<string>, Task<int?>> BuildColumnPickerAsync()
	{
		return async (headers) =>
		{
			if (ColumnPickerDialogService is null) return null;

			var vm = ColumnPickerViewModel.Create(headers);
			var okCommand = new UICommand { Caption = "OK", IsDefault = true };
			var cancelCommand = new UICommand { Id = System.Windows.MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true };
			var result = ColumnPickerDialogService.ShowDialog([cancelCommand, okCommand], "Select SKU Column", vm);
			return result == okCommand ? headers.IndexOf(vm.SelectedColumn) : null;
		};
	}

	private async Task LookupAndAddFromFileAsync(List<ImportedSkuEntry> entries)
	{
		// No store given on any row: fall back to the manual-lookup flow, adding every
		// matched SKU to the currently ticked store(s).
		if (!entries.Any(e => !string.IsNullOrWhiteSpace(e.Store)))
		{
			await LookupAndAddSkusAsync(entries.Select(e => e.Sku).ToList());
			return;
		}

		// Rows with their own store use it; only rows without one need ticked stores, so the
		// warning below fires only when such rows exist and nothing is ticked.
		var targetStores = GetTargetStores();
		if (targetStores.Count == 0 && entries.Any(e => string.IsNullOrWhiteSpace(e.Store)))
		{
			MessageBoxService?.ShowMessage(
				"Some rows in the file have no store. Tick the store(s) they should go to, then import again.",
				"Import",
				MessageButton.OK,
				MessageIcon.Warning);
			return;
		}

		// Each SKU is looked up once, even when many rows repeat it.
		var distinctSkus = entries.Select(e => e.Sku).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		var found = await bulkLookupCallback!(distinctSkus);
		// A lookup result that repeats a SKU (case-insensitively) makes ToDictionary throw, which
		// ImportFileAsync catches and reports.
		var catalogDict = found.ToDictionary(f => f.SKU, f => f, StringComparer.OrdinalIgnoreCase);

		int totalAdded = 0, totalExisting = 0;
		foreach (var entry in entries)
		{
			// Rows whose SKU the catalog did not return are skipped here and counted once per
			// distinct SKU below.
			if (!catalogDict.TryGetValue(entry.Sku, out var catalogItem)) continue;

			// A row's own store goes through StoreNumberHelper.SafeTrimLeadingZero before it is
			// matched against staged rows.
			var storesForRow = !string.IsNullOrWhiteSpace(entry.Store)
				? new List<string> { StoreNumberHelper.SafeTrimLeadingZero(entry.Store) }
				: targetStores;

			int added = StageForStores(catalogItem, storesForRow);
			totalAdded += added;
			// Every target store not newly added counts as already present; a row for 2 stores
			// that adds 1 adds 1 to each total, and repeated rows for the same SKU and store count
			// as present from the second on.
			totalExisting += storesForRow.Count - added;
		}

		int notFound = distinctSkus.Count(s => !catalogDict.ContainsKey(s));

		ShowImportResultMessage(totalAdded, totalExisting, notFound);
	}

	private void ShowImportResultMessage(int added, int alreadyPresent, int notFound)
	{
		// Counts use N0 formatting; added 1, alreadyPresent 2 and notFound 0 give "1 SKU/store row
		// found in the catalog and staged in the list." followed by "2 were already in the list.".
		string message = added > 0
			? $"{added:N0} SKU/store row{(added == 1 ? "" : "s")} found in the catalog and staged in the list."
			: "No new SKUs were added.";

		if (alreadyPresent > 0)
			message += $"\n{alreadyPresent:N0} {(alreadyPresent == 1 ? "was" : "were")} already in the list.";

		if (notFound > 0)
			message += $"\n{notFound:N0} SKU{(notFound == 1 ? " was" : "s were")} not found in the catalog.";

		MessageBoxService?.ShowMessage(message, "Import", MessageButton.OK, MessageIcon.Information);
	}

	protected async Task LookupAndAddSkusAsync(List<string> rawSkus)
	{
		// Adds every matching catalog item to the ticked store(s); this path is used by
		// the manual lookup box and by file imports that carry no store.
		var stores = GetTargetStores();
		if (stores.Count == 0)
		{
			MessageBoxService?.ShowMessage(
				"Tick at least one store to add the items to.",
				"Import",
				MessageButton.OK,
				MessageIcon.Warning);
			return;
		}

		// SKUs differing only in case are looked up once.
		var distinctSkus = rawSkus.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		var found = await bulkLookupCallback!(distinctSkus);

		int totalAdded = 0;
		foreach (var item in found)
			totalAdded += StageForStores(item, stores);

		// Every found item was offered to every store, so the remainder were already staged; 3
		// found for 2 stores with 4 added leaves 2 already present.
		int totalExisting = (found.Count * stores.Count) - totalAdded;
		// Five distinct SKUs with three returned report 2 not found.
		int notFound = distinctSkus.Count - found.Count;

		ShowImportResultMessage(totalAdded, totalExisting, notFound);
	}

	public void OnClose(CancelEventArgs e) { }

	public void OnDestroy()
	{
		// Cancels any pending search so it cannot update the closed view, then releases the
		// source.
		searchCts?.Cancel();
		searchCts?.Dispose();
	}
}
