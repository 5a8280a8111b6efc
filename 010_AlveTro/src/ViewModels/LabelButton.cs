/*
 * Models one label slot. It holds the slot's label number and two flags, Included and MouseOver.
 * Each flag is recomputed by comparing that number with a chosen cell value, and then a change
 * notification is raised.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class LabelButton : ViewModelBase
{
    protected LabelButton(int labelNumber)
    {
        LabelNumber = labelNumber;
        Included = true;
    }
    public static LabelButton Create(int labelNumber) => ViewModelSource.Create<LabelButton>(()=> new LabelButton(labelNumber));
    //Set and get the label number for this button
    public virtual int LabelNumber { get; set; } = 0;
    public virtual bool Included { get; set; }
    public virtual bool MouseOver { get; set; }
    
    /// <summary>
    /// MouseOver is set only for labels numbered below cellValue: with cellValue 5, labels 0–4 are
    /// marked and label 5 itself is not.
    /// </summary>
    public void ChangeMouseOver(int cellValue)
    {
        if (LabelNumber < cellValue)
        {
            MouseOver = true;
        }
        else
        {
            MouseOver = false;
        }
        RaisePropertyChanged(nameof(MouseOver));
    }
    /// <summary>
    /// This uses the same test as ChangeMouseOver with the result inverted: with cellValue 5,
    /// labels 0–4 are excluded and labels 5 and above stay included.
    /// </summary>
    public void ChangeVisibility(int cellValue)
    {
        if (LabelNumber < cellValue)
        {
            Included = false;
        }
        else
        {
            Included = true;
        }
        RaisePropertyChanged(nameof(Included));
    }
}
