/*
 * Dialog view model carrying a field name and an editable name, both seeded from the primary
 * constructor and made bindable by ViewModelSource through Create.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ClassLibraries.ExcelImporter.ViewModels;

[POCOViewModel]
public class GetNameViewModel(string fieldName, string nameValue) : ViewModelBase
{
    public virtual string FieldName { get; set; } = fieldName;

    public virtual string Name { get; set; } = nameValue;

    public static GetNameViewModel Create(string fieldName, string nameValue)
        => ViewModelSource.Create(() => new GetNameViewModel(fieldName, nameValue));
}
