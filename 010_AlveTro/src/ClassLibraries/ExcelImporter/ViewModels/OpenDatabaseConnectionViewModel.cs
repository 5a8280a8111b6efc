/*
 * Dialog view model holding an editable connection string; the protected constructor is reached
 * only through Create, so ViewModelSource can generate the notifying subclass.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ClassLibraries.ExcelImporter.ViewModels;

[POCOViewModel]
public class OpenDatabaseConnectionViewModel : ViewModelBase
{
    protected OpenDatabaseConnectionViewModel(string connectionString)
    {
        ConnectionString = connectionString;
    }

    public virtual string ConnectionString { get; set; }

    public static OpenDatabaseConnectionViewModel Create(string connectionString) 
        => ViewModelSource.Create(() => new OpenDatabaseConnectionViewModel(connectionString));
}
