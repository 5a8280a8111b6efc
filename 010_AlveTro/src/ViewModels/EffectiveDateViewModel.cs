/*
 * Holds an effective date that defaults to now, with bounds that default to seven days back and
 * one year ahead.
 */
namespace AlveTro.ViewModels;

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

[POCOViewModel]
public class EffectiveDateViewModel : ViewModelBase
{
    protected EffectiveDateViewModel()
    {
    }

    public virtual DateTime EffectiveDate { get; set; } = DateTime.Now;

    public virtual DateTime MaxDate { get; set; } = DateTime.Now.AddYears(1);

    public virtual DateTime MinDate { get; set; } = DateTime.Now.AddDays(-7);

    /// <summary>
    /// The constructor is protected, so instances come through ViewModelSource, which builds the
    /// generated subclass.
    /// </summary>
    public static EffectiveDateViewModel Create() => ViewModelSource.Create(() => new EffectiveDateViewModel());
}
