/*
 * Lets the user rearrange, show, hide, create, copy, delete and save column views. Rows in
 * ViewData are built lazily from CurrentColumnView; moves and visibility edits change that
 * collection in place and set ChangesMade, either directly or through Col_PropertyChanged.
 * CommitSave builds a fresh IColumnView from the visible rows in display order, numbered from 1,
 * and replaces any view of the same name in the view manager's list. After a view is created,
 * copied or deleted, RefreshAfterViewChange clears the cached list, current view and rows so the
 * lazy getters rebuild them. Saving is allowed when there are edits or when the selected view
 * differs from the one shown at opening.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Helper.Views;
using Microsoft.Extensions.Logging;
using AlveTro.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace AlveTro.ViewModels
{
	[POCOViewModel]
	public partial class EditColumnsViewModel : ViewModelBase, IDocumentContent
	{
		#region Constructor

		/// <summary>
		/// Set by the CurrentColumnView setter on its first non-null assignment and not reset
		/// afterwards. CanSaveView and that setter compare it case-insensitively with the current
		/// view's name, so switching views counts as a saveable change.
		/// </summary>
		string? initialColumnViewName;

		/// <summary>
		/// Invoked with DefaultViewTypeEnum.Default to get a new view object, whose name, flags and
		/// columns are then overwritten.
		/// </summary>
		readonly ColumnViewFactoryDelegate columnViewFactory;
		readonly ILogger<EditColumnsViewModel> logger;
		/// <summary>
		/// Optional; when it is null, CommitSave skips the backup trigger because the call is
		/// null-conditional.
		/// </summary>
		readonly IAutoStrategyBackupService? autoStrategyBackupService;
		readonly ViewManagerViewModel viewManagerViewModel;
		readonly IGlobalFileConfigService globalFileConfigService;
		readonly IApplicationSettingsService applicationSettingsService;
		readonly IFieldSettingsService fieldSettingsService;

		public EditColumnsViewModel(
			ILogger<EditColumnsViewModel> logger,
			ViewManagerViewModel viewManagerViewModel,
			IGlobalFileConfigService globalFileConfigService,
			IFieldSettingsService fieldSettingsService,
			ColumnViewFactoryDelegate columnViewFactory,
			IApplicationSettingsService applicationSettingsService,
			IAutoStrategyBackupService? autoStrategyBackupService = null)
		{
			this.fieldSettingsService = fieldSettingsService;
			this.autoStrategyBackupService = autoStrategyBackupService;
			this.logger = logger;
			this.columnViewFactory = columnViewFactory;
			this.globalFileConfigService = globalFileConfigService;
			this.viewManagerViewModel = viewManagerViewModel;
			this.applicationSettingsService = applicationSettingsService;
		}

		#endregion Constructor

		#region IDocumentContent

		public IDocumentOwner? DocumentOwner { get; set; }

		/// <summary>
		/// True only when a current view exists and is flagged default; the delete and move guards
		/// all refuse in that case. Reading CurrentColumnView here may lazily select a view.
		/// </summary>
		public virtual bool IsDefault => CurrentColumnView is not null && CurrentColumnView.IsDefault;

		public IMessageBoxService? MessageBoxService => this.GetService<IMessageBoxService>();

		public object? Title => "Edit Columns";

		/// <summary>
		/// Keyed lookup of the dialog service; CopyView and CreateNewView show the text input
		/// through it, and ShowDialog returns the UICommand that was chosen.
		/// </summary>
		protected IDialogService DialogService_TextInputView => this.GetService<IDialogService>("TextInputView");


		#endregion IDocumentContent

		#region Actions

		public void Cancel()
		{
			// Set change made to false to prevent onclose confirmation
			ChangesMade = false;

			// When no owner is set, nothing is closed.
			DocumentOwner?.Close(this, true);
		}

		public bool CanDeleteView()
		{
			return !IsDefault;
		}

		/// <summary>
		/// Moving down needs a row below, so the last index is rejected: with 3 rows, index 2
		/// returns false.
		/// </summary>
		public bool CanMoveRowDown()
		{
			if(IsDefault || viewData is null || viewData.Count == 0)
			{
				return false;
			}

			if(CurrentRowIndex < 0 || CurrentRowIndex >= viewData.Count - 1)
			{
				return false;
			}

			// Don't move a row down in the list if it is a hidden item
			if(viewData[CurrentRowIndex].Visible == false)
			{
				return false;
			}

			// Don't move a shown row down into the hidden items 
			if(viewData[CurrentRowIndex + 1].Visible == false)
			{
				return false;
			}

			return true;
		}


		public bool CanMoveRowUp()
		{
			if(IsDefault || viewData is null || viewData.Count == 0)
			{
				return false;
			}

			// Unlike moving down, the last index is allowed, because a hidden row at the bottom
			// can still be restored.
			if(CurrentRowIndex < 0 || CurrentRowIndex >= viewData.Count)
			{
				return false;
			}

			// Can always restore hidden views, but visible items still require index move support
			if(viewData[CurrentRowIndex].Visible == false)
			{
				// Hidden rows are not swapped; MoveRowUp makes them visible and re-sorts them, so
				// the row's position does not matter.
				return true;
			}

			return CurrentRowIndex > 0;
		}

		public bool CanSaveView()
		{
			IColumnView? columnView = CurrentColumnView;

			// The comparison ignores case, so "Main" and "main" count as the same view.
			if(initialColumnViewName != null &&
				columnView is not null && !initialColumnViewName.Equals(
						columnView.ViewName,
						StringComparison.OrdinalIgnoreCase))
			{
				// column view has been changed since opening this view so save can happen even without changes made 
				return true;
			}

			return ChangesMade && columnView is not null;
		}

		public void CopyView()
		{
			var viewType = "Column View Name";
			// The pattern is passed to TextInputViewModel as its validation rule: 3 to 25 letters,
			// digits, spaces, underscores or hyphens.
			TextInputViewModel textInput = TextInputViewModel.Create("New " + viewType, "enter " + viewType.ToLower(), "RegEx", "[0-9a-zA-Z _-]{3,25}");

			List<UICommand> okCancelCommands =
			[
				new()
				{
					Caption = "Save",
					IsCancel = false,
					IsDefault = true,
					Command = new DelegateCommand<CancelEventArgs>(x => { }, x => true),
				},
				new()
				{
					Id = MessageBoxResult.Cancel,
					Caption = "Cancel",
					IsCancel = true,
					IsDefault = false
				}
			];

			// Choosing the Cancel command, which is element 1, or leaving the text empty aborts
			// without changes.
			if (DialogService_TextInputView.ShowDialog(okCancelCommands,
				"Enter " + viewType, textInput) == okCancelCommands[1]
				|| string.IsNullOrEmpty(textInput.TextValue))
			{
				return;
			}

			string? entryResult = textInput.TextValue;

			// The name is checked against the global config store through ViewNameExists.
			if (ViewNameExists(entryResult))
			{
				MessageBoxService?.ShowMessage(
					"A Column View with that name already exists.  Try again!",
					"Invalid Column View Name",
					MessageButton.OK,
					MessageIcon.Warning);
				return;
			}

			if (!string.IsNullOrEmpty(entryResult))
			{
				IColumnView newView = columnViewFactory.Invoke(DefaultViewTypeEnum.Default);

				newView.IsDefault = false;
				newView.ViewName = entryResult;
				newView.Visible = true;
				newView.Columns =
				[];

				int newViewIndex = 1;
				// Only visible rows are copied, renumbered from 1 in their current order; rows at
				// VisibleIndex 2, 5 and 7 become 1, 2 and 3, and hidden rows are dropped. Reading
				// ViewData builds the rows first if they are not built yet.
				foreach (ColumnViewDisplayViewModel column in (ViewData ?? []).Where(x => x.Visible))
				{
					ColumnViewInfo columnInfo = new(column.ColumnViewInfo.FieldName, column.ColumnViewInfo.ColumnWidth, column.ColumnViewInfo.Visible, newViewIndex, column.ColumnViewInfo.MainTableFieldType);


					newViewIndex++;

					newView.Columns.Add(columnInfo);
				}

				// A IxvaTec setup still gets the required column even if it was not visible.
				AppendMissingRequiredColumns(newView, newViewIndex);

				// The refresh below then reloads ColumnViewList and CurrentColumnView from the
				// view manager.
				viewManagerViewModel.CurrentColumnView = newView;

				RefreshAfterViewChange();
			}
		}

		/// <summary>
		/// Clears the backing fields directly rather than through the CurrentColumnView setter, so
		/// ChangesMade and initialColumnViewName are not touched. ViewData goes through its setter
		/// so that IsDefault is also notified, and the next reads rebuild everything from the view
		/// manager's ColumnViews and ActiveColumnViewName.
		/// </summary>
		void RefreshAfterViewChange()
		{
			currentColumnView = null;
			columnViewList = null;
			ViewData = null;

			RaisePropertiesChanged();
		}

		/// <summary>
		/// Uses the same dialog flow as CopyView, but the new view starts with no columns; when its
		/// rows are built, every known field is then listed as a hidden row.
		/// </summary>
		public void CreateNewView()
		{
			var viewType = "New Column View Name";
			TextInputViewModel textInput = TextInputViewModel.Create("New " + viewType, "enter " + viewType.ToLower(), "RegEx", "[0-9a-zA-Z _-]{3,25}");

			List<UICommand> okCancelCommands =
			[
				new()
				{
					Caption = "Save",
					IsCancel = false,
					IsDefault = true,
					Command = new DelegateCommand<CancelEventArgs>(x => { }, x => true),
				},
				new()
				{
					Id = MessageBoxResult.Cancel,
					Caption = "Cancel",
					IsCancel = true,
					IsDefault = false
				}
			];

			if (DialogService_TextInputView.ShowDialog(okCancelCommands,
				"Enter " + viewType, textInput) == okCancelCommands[1]
				|| string.IsNullOrEmpty(textInput.TextValue))
			{
				return;
			}

			string? entryResult = textInput.TextValue;

			if (ViewNameExists(entryResult))
			{
				MessageBoxService?.ShowMessage(
					"A Column View with that name already exists.  Try again!",
					"Invalid Column View Name",
					MessageButton.OK,
					MessageIcon.Warning);
				return;
			}

			if (!string.IsNullOrEmpty(entryResult))
			{
				IColumnView newView = columnViewFactory.Invoke(DefaultViewTypeEnum.Default);

				newView.IsDefault = false;
				newView.ViewName = entryResult;
				newView.Visible = true;

				newView.Columns = [];

				viewManagerViewModel.CurrentColumnView = newView;

				RefreshAfterViewChange();
			}
		}


		public void DeleteView()
		{
			try
			{
				if(IsDefault)
				{
					// The default-view warning is shown with MessageBox directly, while the
					// confirmation goes through MessageBoxService.
					MessageBox.Show(
						"You cannot delete the Default View '" + CurrentColumnView?.ViewName + "'!",
						"Delete View", MessageBoxButton.OK, MessageBoxImage.Warning);

					return;
				}

				if (CurrentColumnView is not null && MessageBoxService.ShowMessage(
					"Are you sure you want to delete this view?",
					"Delete View Confirmation",
					MessageButton.YesNo,
					MessageIcon.Question) == MessageResult.Yes)
				{
					viewManagerViewModel.DeleteColumnView(CurrentColumnView.ViewName);

					RefreshAfterViewChange();

					// Set after the refresh so that closing still offers to save.
					ChangesMade = true;
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, ex.Message);
			}
		}



		/// <summary>
		/// Swaps VisibleIndex with the row below and moves the row one place down, and
		/// CurrentRowIndex follows it. For rows A(1), B(2), C(3) with index 1 selected, the result
		/// is A(1), C(2), B(3) with CurrentRowIndex 2.
		/// </summary>
		public void MoveRowDown()
		{
			try
			{
				if(IsDefault || viewData is null || CurrentRowIndex < 0 || CurrentRowIndex >= viewData.Count - 1)
				{
					return;
				}

				// Get the item currently at the index
				var itemAtIndex = viewData[CurrentRowIndex];

				// Get the item below it
				var itemBelow = viewData[CurrentRowIndex + 1];

				// Protect hidden items from being moved up into the displayed view
				if(!itemAtIndex.Visible || !itemBelow.Visible)
				{
					return;
				}

				// Swap their VisibleIndex values
				var tempIndex = itemBelow.VisibleIndex;
				var currentIndex = itemAtIndex.VisibleIndex;

				itemAtIndex.VisibleIndex = tempIndex;
				itemBelow.VisibleIndex = currentIndex;

				// Remove and re-insert the displaced item
				viewData.RemoveAt(CurrentRowIndex);
				// RemoveAt shifts the lower row up into CurrentRowIndex, so inserting at
				// CurrentRowIndex + 1 puts the moved row just after it.
				viewData.Insert(CurrentRowIndex + 1, itemAtIndex);

				// Update CurrentRowIndex to track the moved item
				++CurrentRowIndex;


				ChangesMade = true;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, ex.Message);
			}
		}

		public void MoveRowUp()
		{
			try
			{
				if(IsDefault || viewData is null || CurrentRowIndex < 0 || CurrentRowIndex >= viewData.Count)
				{
					return;
				}

				// Get the item currently at the index
				var itemAtIndex = viewData[CurrentRowIndex];

				// If it's hidden, move it to the bottom of the visible items
				if(!itemAtIndex.Visible)
				{
					// The handler is detached while Visible changes so Col_PropertyChanged does
					// not run for this change, then reattached so later edits are tracked.
					itemAtIndex.PropertyChanged -= Col_PropertyChanged;
					itemAtIndex.Visible = true;
					itemAtIndex.PropertyChanged += Col_PropertyChanged;

					// Rebuild order and find where we should end up
					int targetIndex = RebuildViewDataOrder(itemAtIndex);

					// RebuildViewDataOrder returns -1 when the list is empty or the row is not
					// found; the selection is left unchanged in that case.
					if(targetIndex >= 0)
					{
						CurrentRowIndex = targetIndex;
					}

					ChangesMade = true;
					// Notifies every property so that bindings and the Can methods re-evaluate
					// after the reorder.
					RaisePropertiesChanged();
					return;
				}

				// Can't move up if it was the top item
				if(CurrentRowIndex <= 0)
				{
					return;
				}

				// Get the item above it
				var itemAbove = viewData[CurrentRowIndex - 1];

				// Swap their VisibleIndex values
				var tempIndex = itemAbove.VisibleIndex;
				var currentIndex = itemAtIndex.VisibleIndex;

				itemAtIndex.VisibleIndex = tempIndex;
				itemAbove.VisibleIndex = currentIndex;

				// Remove and re-insert the displaced item
				viewData.RemoveAt(CurrentRowIndex);
				// For a row at index 2, it is removed and then inserted at index 1, above the row
				// it swapped indexes with.
				viewData.Insert(CurrentRowIndex - 1, itemAtIndex);

				// Update CurrentRowIndex to track the moved
				// row.
				CurrentRowIndex = CurrentRowIndex - 1;

				ChangesMade = true;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, ex.Message);
			}
		}

		/// <summary>
		/// Offers to save only when ChangesMade is set; e.Cancel is never set here, so the close
		/// goes ahead whatever the answer is.
		/// </summary>
		public void OnClose(CancelEventArgs e)
		{
			// Determine if saving is needed.
			if (ChangesMade)
			{
				if (MessageBoxService?.ShowMessage(
					"Would you like to save the changes?",
					"Save Changes",
					MessageButton.YesNo,
					MessageIcon.Question) == MessageResult.Yes)
				{
					CommitSave();
				}
			}
		}

		public void OnDestroy()
		{
		}

		/// <summary>
		/// The document closes only when CommitSave returns true; when there is nothing to save it
		/// stays open.
		/// </summary>
		public void SaveView()
		{
			try
			{
				if (CommitSave())
				{
					DocumentOwner?.Close(this, true);
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, ex.Message);
			}
		}

		/// <summary>
		/// Returns false when CanSaveView refuses or an exception is logged. On success the new
		/// view keeps the current view's name and replaces any view with that name, compared
		/// case-insensitively, so saving overwrites the view instead of adding a duplicate.
		/// </summary>
		bool CommitSave()
		{
			if (!CanSaveView())
			{
				return false; // nothing to save
			}

			try
			{
				IColumnView newColumnView = columnViewFactory.Invoke(DefaultViewTypeEnum.Default);
				newColumnView.IsDefault = false;
				newColumnView.ViewName = CurrentColumnView.ViewName;
				newColumnView.Visible = true;
				newColumnView.Columns = [];

				int newViewIndex = 1;
				foreach (ColumnViewDisplayViewModel column in (ViewData ?? []).Where(x => x.Visible))
				{
					ColumnViewInfo columnInfo = new(column.ColumnViewInfo.FieldName, column.ColumnViewInfo.ColumnWidth, column.ColumnViewInfo.Visible, newViewIndex, column.ColumnViewInfo.MainTableFieldType);
					newViewIndex++;

					newColumnView.Columns.Add(columnInfo);
				}

				// Receives the next free index, so with 3 visible columns a required column would
				// be appended at index 4.
				AppendMissingRequiredColumns(newColumnView, newViewIndex);

				IColumnView? existing = viewManagerViewModel.ColumnViews.Where(
					x => x.ViewName.Equals(newColumnView.ViewName, 
						StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

				if(existing is not null)
				{
					viewManagerViewModel.ColumnViews.Remove(existing);
				}

				viewManagerViewModel.ColumnViews.Add(newColumnView);

				viewManagerViewModel.CurrentColumnView = newColumnView;

				// Only the list cache is cleared, so the next read of ColumnViewList rebuilds it
				// from the updated view manager list.
				columnViewList = null;
				ChangesMade = false;
				ViewSaved = true;
				RaisePropertiesChanged(nameof(ColumnViewList), nameof(CurrentColumnView));

				// Trigger auto backup
				autoStrategyBackupService?.TriggerBackup("column-view");

				return true;
			}
			catch (Exception ex)
			{
				logger.LogError(ex, ex.Message);
				return false;
			}
		}

		void Col_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Any property change on a row marks the view as changed; only a change of Visible
			// triggers the required-column check and the full refresh.
			ChangesMade = true;

			if(e.PropertyName == nameof(ColumnViewDisplayViewModel.Visible))
			{
				if(sender is ColumnViewDisplayViewModel column &&
				  !column.Visible &&
				  IsRequiredColumn(column.ColumnViewInfo.MainTableFieldType))
				{
					// The handler is detached while Visible is forced back to true, so setting it
					// does not re-enter this method.
					column.PropertyChanged -= Col_PropertyChanged;
					column.Visible = true;
					column.PropertyChanged += Col_PropertyChanged;

					MessageBoxService?.ShowMessage(
						"The Alternate SKU column is required for IxvaTec and cannot be removed.",
						"Column Required",
						MessageButton.OK,
						MessageIcon.Information);
				}

				RaisePropertiesChanged();
			}
		}

		/// <summary>
		/// Keeps visible rows in their current order, sorts hidden rows by MappedName ignoring
		/// case, and renumbers VisibleIndex from 1 across both groups. With A and B visible and C
		/// and D hidden, restoring C gives A, B, C, D and returns index 2. Handlers are detached
		/// during Clear and Add and reattached afterwards.
		/// </summary>
		int RebuildViewDataOrder(ColumnViewDisplayViewModel trackItem = null)
		{
			if(viewData is null || viewData.Count == 0)
			{
				return -1;
			}

			// Separate visible and invisible items
			var visibleItems = viewData.Where(x => x.Visible).ToList();
			var hiddenItems = viewData.Where(x => !x.Visible)
					.OrderBy(x => x.MappedName, StringComparer.OrdinalIgnoreCase)
					.ToList();

			// Clear and re-add in the right order
			foreach(var item in viewData)
			{
				item.PropertyChanged -= Col_PropertyChanged;
			}

			viewData.Clear();

			int nextIndex = 1;

			// Add visible items first
			foreach(var item in visibleItems)
			{
				item.VisibleIndex = nextIndex++;
				viewData.Add(item);
			}

			// Add hidden items second
			foreach(var item in hiddenItems)
			{
				item.VisibleIndex = nextIndex++;
				viewData.Add(item);
			}

			foreach(var item in viewData)
			{
				item.PropertyChanged += Col_PropertyChanged;
			}// Find and return the index of the tracking item
			return trackItem == null ? -1 : viewData.IndexOf(trackItem);
		}

		bool IsRequiredColumn(MainTableFieldTypeEnum fieldType)
		{
			// Only the AlternateSKU field, and only when the point-of-sale system is IxvaTec.
			return fieldType == MainTableFieldTypeEnum.AlternateSKU && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.IxvaTec;
		}

		void AppendMissingRequiredColumns(IColumnView columnView, int nextIndex)
		{
			// The AlternateSKU column is required only when the point-of-sale system is IxvaTec.
			if(applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.IxvaTec)
			{
				return;
			}

			// Nothing is added if the view already has the column, whether it is visible or not.
			if(columnView.Columns.Any(x => x.MainTableFieldType == MainTableFieldTypeEnum.AlternateSKU))
			{
				return;
			}

			var nameMapping = fieldSettingsService.NameMapping(MainTableFieldTypeEnum.AlternateSKU);
			columnView.Columns.Add(new ColumnViewInfo(nameMapping)
			{
				Visible = true,
				VisibleIndex = nextIndex
			});
		}

		bool ViewNameExists(string viewName)
		{
			// A name counts as taken when the value stored for it under VIEWMANAGER, COLUMNVIEW is
			// non-empty.
			return !string.IsNullOrEmpty(globalFileConfigService.GetValue<string>("VIEWMANAGER", "COLUMNVIEW", viewName, string.Empty));
		}

		#endregion Actions
	}
}
