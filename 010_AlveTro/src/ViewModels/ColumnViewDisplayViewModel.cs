/*
 * Wraps a ColumnViewInfo for a column list. FieldName and MappedName read straight through to it.
 * Setting Visible or VisibleIndex writes into the wrapped object, so the change lives there, and
 * then raises a notification.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Helper.Views;

namespace AlveTro.ViewModels;

public class ColumnViewDisplayViewModel : ViewModelBase
{
	public ColumnViewDisplayViewModel(ColumnViewInfo columnView)
	{
		ColumnViewInfo = columnView;
	}

	/// <summary>
	/// ViewModelSource makes the virtual properties notify, although the constructor is public.
	/// </summary>
	public static ColumnViewDisplayViewModel Create(ColumnViewInfo columnView)
	{
		return ViewModelSource.Create(() => new ColumnViewDisplayViewModel(columnView));
	}

	public virtual ColumnViewInfo ColumnViewInfo { get; set; }

	public virtual string FieldName => ColumnViewInfo.FieldName;

	public virtual string MappedName => ColumnViewInfo.DisplayText;

	public virtual bool Visible
	{
		get => ColumnViewInfo.Visible;
		set
		{
			ColumnViewInfo.Visible = value;
			RaisePropertyChanged(nameof(Visible));
		}
	}

	public virtual int VisibleIndex
	{
		get => ColumnViewInfo.VisibleIndex;
		set
		{
			ColumnViewInfo.VisibleIndex = value;
			RaisePropertyChanged(nameof(VisibleIndex));
		}
	}
}
