/*
 * Holds two small types. ColumnChangePending pairs a field name with a numeric value.
 * ColumnPickerViewModel lists column names and preselects the first one, or an empty string when
 * the list is empty.
 */
using System.Collections.ObjectModel;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Grid;

namespace AlveTro.ViewModels;

public class ColumnChangePending
{
	public string FieldName { get; set; } = string.Empty;
	public double Value { get; set; }
}

[POCOViewModel]
public class ColumnPickerViewModel : ViewModelBase
{
	protected ColumnPickerViewModel(List<string> columns)
	{
		Columns = new ObservableCollection<string>(columns);
		SelectedColumn = columns.FirstOrDefault() ?? "";
	}

	public virtual ObservableCollection<string> Columns { get; set; }
	public virtual string SelectedColumn { get; set; }

	public static ColumnPickerViewModel Create(List<string> columns)
	{ return ViewModelSource.Create(() => new ColumnPickerViewModel(columns)); }
}
