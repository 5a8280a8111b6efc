/*
 * Lists existing databases for the user to choose one. The view binds to DatabaseMenuItems, and
 * the choice is left in DatabaseMenuItemSelected.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class ChooseDatabaseViewModel : ViewModelBase, IDocumentContent
{
	/// <summary>
	/// Protected, so instances come from Create. ViewModelSource builds a runtime subclass whose
	/// virtual properties raise change notifications.
	/// </summary>
	protected ChooseDatabaseViewModel(List<DatabaseMenuItemViewModel> list)
	{
		DatabaseMenuItems = new ObservableCollection<DatabaseMenuItemViewModel>(list);
	}

	public virtual ObservableCollection<DatabaseMenuItemViewModel> DatabaseMenuItems { get; set; }
	public virtual DatabaseMenuItemViewModel? DatabaseMenuItemSelected { get; set; }
	public IDocumentOwner? DocumentOwner { get; set; }
	public object Title => "Choose Existing Database";

	public static ChooseDatabaseViewModel Create(List<DatabaseMenuItemViewModel> list)
	{ return ViewModelSource.Create(() => new ChooseDatabaseViewModel(list)); }

	public void OnClose(CancelEventArgs e)
	{
	}

	public void OnDestroy()
	{
	}
}
