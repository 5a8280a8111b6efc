/*
 * Wraps one editable string in a DevExpress POCO view-model. Create is the only way to build it,
 * and it returns a proxy whose virtual TextValue raises change notifications.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class TextValueViewModel : ViewModelBase
{
    #region Properties
    public virtual string TextValue { get; set; } = string.Empty;
    #endregion 

    #region Methods
    protected TextValueViewModel()
    {

    }

    public static TextValueViewModel Create()
    {
        return ViewModelSource.Create(() => new TextValueViewModel());
    }
    #endregion Methods
}
