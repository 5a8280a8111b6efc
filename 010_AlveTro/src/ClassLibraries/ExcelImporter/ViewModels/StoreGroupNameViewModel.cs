/*
 * View model holding one editable name, seeded through Create, which routes construction through
 * ViewModelSource to add property-change support.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ClassLibraries.ExcelImporter.ViewModels;

[POCOViewModel]
public class StoreGroupNameViewModel : ViewModelBase
{
    protected StoreGroupNameViewModel(string nameValue)
    {
        Name = nameValue;
    }

    public virtual string Name { get; set; }

    public static StoreGroupNameViewModel Create(string nameValue) 
        => ViewModelSource.Create(() => new StoreGroupNameViewModel(nameValue));
}
