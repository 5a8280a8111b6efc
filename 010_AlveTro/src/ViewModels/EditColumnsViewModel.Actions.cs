using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Helper.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace AlveTro.ViewModels
{
	public partial class EditColumnsViewModel
	{
		/// <summary>
		/// Layouts flagged IsDefault are read-only here, so editing needs a current layout that is
		/// not one of them.
		/// </summary>
		public virtual bool CanEditView => CurrentColumnView != null && !CurrentColumnView.IsDefault;

		/// <summary>
		/// Set by any column property change, move, delete or layout switch, and cleared only by
		/// Cancel or a successful save; OnClose prompts only while it is true.
		/// </summary>
		public virtual bool ChangesMade { get; set; }

		public bool ViewSaved { get; private set; }

		#region ColumnViewList

		private ObservableCollection<IColumnView> columnViewList;

		public virtual ObservableCollection<IColumnView> ColumnViewList
		{
			get
			{
				if(columnViewList is null)
				{
					// Built lazily as a copy of the manager's layouts, so adding to or removing
					// from this list does not touch viewManagerViewModel.ColumnViews.
					columnViewList = new(viewManagerViewModel.ColumnViews);

					// Picks the manager's active layout; if that name is missing, the first layout
					// becomes active and the manager is told so both agree.
					IColumnView v = columnViewList.Where(x => x.ViewName == viewManagerViewModel.ActiveColumnViewName).FirstOrDefault();

					if(v is not null)
					{
						// Assigns the field, not the property, so the first load neither sets
						// ChangesMade nor captures initialColumnViewName.
						currentColumnView = v;
					}
					else if(columnViewList.Count > 0)
					{
						currentColumnView = columnViewList.First();
						viewManagerViewModel.ActiveColumnViewName = currentColumnView.ViewName;
					}
				}
				return columnViewList;
			}
			set
			{
				columnViewList = value;
				RaisePropertyChanged(nameof(ColumnViewList));
			}
		}

		#endregion ColumnViewList

		#region CurrentColumnView

		private IColumnView currentColumnView;

		public virtual IColumnView CurrentColumnView
		{
			get
			{
				// Always ensure CurrentColumnView is never null when ColumnViewList exists
				if((currentColumnView == null) && (ColumnViewList != null))
				{
					IColumnView v = ColumnViewList.Where(x => x.ViewName == viewManagerViewModel.ActiveColumnViewName).FirstOrDefault();

					if(v is not null)
					{
						currentColumnView = v;
					}
					else if(columnViewList.Count > 0)
					{
						currentColumnView = columnViewList.First();
						viewManagerViewModel.ActiveColumnViewName = currentColumnView.ViewName;
					}
				}

				return currentColumnView;
			}
			set
			{
				// Switching layouts drops the built rows (ViewData) so the next read rebuilds them
				// for the new layout.
				currentColumnView = value;

				if(currentColumnView != null)
				{
					// The first non-null assignment records the starting name; any later switch to
					// a different name, ignoring case, counts as a change even without column
					// edits.
					if(initialColumnViewName is not null && !initialColumnViewName.Equals(currentColumnView.ViewName, StringComparison.OrdinalIgnoreCase))
					{
						// column view has been changed since opening this view so save can happen even without changes made 
						ChangesMade = true;
					}

					// Save initial column view's name before it is changed so CanSaveView can be used properly
					if(initialColumnViewName == null)
					{
						initialColumnViewName = currentColumnView.ViewName;
					}
				}

				ViewData = null;
				RaisePropertiesChanged();
			}
		}

		#endregion CurrentColumnView

		#region CurrentRowIndex

		public virtual int CurrentRowIndex { get; set; }

		#endregion


		#region ViewData

		private ObservableCollection<ColumnViewDisplayViewModel> viewData;

		public virtual ObservableCollection<ColumnViewDisplayViewModel> ViewData
		{
			get
			{
				// Rows are built once per layout and cached until ViewData is set to null; with no
				// layout or no column list, this returns null.
				if (viewData == null && CurrentColumnView is not null && CurrentColumnView.Columns is not null)
				{
					//subtract this list from the allKnownFieldsInfo to find missing which must be added to the list
					List<ViewFieldDetail> fieldsRemainLeft = viewManagerViewModel.DefaultViewFieldInfoList.ToList();

					viewData = new();

					//remove the known fields from what remains
					int visibleIndex = 1;

					List<ColumnViewInfo> columnDetailsForColumnViewInfo = [];
					foreach (ColumnViewInfo cv in CurrentColumnView.Columns)
					{
						//get prebuilt object for that spot
						ViewFieldDetail prebuilt = fieldsRemainLeft
							.Where(x => x.MainTableFieldType == cv.MainTableFieldType)
							.FirstOrDefault();

						if(prebuilt is not null)
						{
							// Each saved column removes its field from the full default list, so
							// what remains are fields the layout does not show yet.
							fieldsRemainLeft.Remove(prebuilt);
						}

						ColumnViewDisplayViewModel newItem = ColumnViewDisplayViewModel.Create(cv);

						newItem.VisibleIndex = visibleIndex;
						newItem.Visible = true;
						newItem.PropertyChanged += Col_PropertyChanged;

						viewData.Add(newItem);
						visibleIndex++;
					}

					//add missing 
					foreach (ViewFieldDetail detail in fieldsRemainLeft)
					{
						var nameInfo = fieldSettingsService.NameMapping(detail.MainTableFieldType);

						// Fields with no name mapping are skipped and never offered as rows.
						if(nameInfo is null)
						{
							continue;
						}
						// If no, add it for user's use.  Maybe they want to see it so they can turn it on
						columnDetailsForColumnViewInfo.Add(new ColumnViewInfo(nameInfo)
						{
							Visible = false,
							VisibleIndex = detail.DefaultVisibleIndex,
							ColumnWidth = detail.DefaultWidth
						});
					}

					foreach (ColumnViewInfo cv in columnDetailsForColumnViewInfo)
					{
						ColumnViewDisplayViewModel newItem = ColumnViewDisplayViewModel.Create(cv);

						newItem.VisibleIndex = visibleIndex;
						newItem.Visible = false;
						newItem.PropertyChanged += Col_PropertyChanged;

						viewData.Add(newItem);
						visibleIndex++;
					}

					// Reorder: Put visible items first (in their original order), then invisible items sorted by name
					var visibleItems = viewData.Where(x => x.Visible)
						.OrderBy(x => x.VisibleIndex)
						.ToList();

					// Hidden rows are sorted by name, ignoring case, after the visible rows, which
					// keep their saved order; the move rules and RebuildViewDataOrder depend on
					// this split.
					var invisibleItems = viewData.Where(x => !x.Visible)
						.OrderBy(x => x.MappedName, StringComparer.OrdinalIgnoreCase)
						.ToList();

					viewData = new(visibleItems.Concat(invisibleItems));

					// Reassign VisibleIndex values sequentially to account for reordering
					int nextVisibleIndex = 1;
					foreach (var item in viewData)
					{
						// Renumbers from 1 across both groups, for example 3 visible and 2 hidden
						// give 1..5.
						item.VisibleIndex = nextVisibleIndex++;
					}
				}

				return viewData;
			}
			set
			{
				viewData = value;
				RaisePropertiesChanged(nameof(ViewData), nameof(IsDefault));
			}
		}

		#endregion ViewData
	}
}
