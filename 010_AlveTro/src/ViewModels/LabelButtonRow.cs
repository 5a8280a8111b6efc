/*
 * Groups eight consecutively numbered label slots into one grid row. It fans each hover or
 * visibility update out to all eight slots and only then raises change notifications for C1–C8, so
 * a grid bound to those properties redraws the whole row at once.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;
public class LabelButtonRow : ViewModelBase
{
    protected LabelButtonRow(int row)
    {
        // Rows are counted from 1 but labels from 0: row 1 gets labels 0–7, and row 3 gets 16–23.
        // A row of 0 would give the negative labels -8 to -1.
        int labelStart = ( row - 1 ) * 8;
        C1 = LabelButton.Create(labelStart);
        C2 = LabelButton.Create(labelStart + 1);
        C3 = LabelButton.Create(labelStart + 2);
        C4 = LabelButton.Create(labelStart + 3);
        C5 = LabelButton.Create(labelStart + 4);
        C6 = LabelButton.Create(labelStart + 5);
        C7 = LabelButton.Create(labelStart + 6);
        C8 = LabelButton.Create(labelStart + 7);
    }
    /// <summary>
    /// The constructor is protected, so rows must come from here. ViewModelSource builds a runtime
    /// subclass that adds change notification to the virtual properties.
    /// </summary>
    public static LabelButtonRow Create(int row) => ViewModelSource.Create<LabelButtonRow>(()=>new LabelButtonRow(row));

    public virtual LabelButton C1 { get; set; }
    public virtual LabelButton C2 { get; set; }
    public virtual LabelButton C3 { get; set; }
    public virtual LabelButton C4 { get; set; }
    public virtual LabelButton C5 { get; set; }
    public virtual LabelButton C6 { get; set; }
    public virtual LabelButton C7 { get; set; }
    public virtual LabelButton C8 { get; set; }

    public void ChangeMouseOver(int cellValue)
    {
        C1.ChangeMouseOver(cellValue);
        C2.ChangeMouseOver(cellValue);
        C3.ChangeMouseOver(cellValue);
        C4.ChangeMouseOver(cellValue);
        C5.ChangeMouseOver(cellValue);
        C6.ChangeMouseOver(cellValue);
        C7.ChangeMouseOver(cellValue);
        C8.ChangeMouseOver(cellValue);
        // This is raised after every slot has been updated, so bindings never see a row with only
        // some of its slots changed.
        RaisePropertiesChanged(nameof(C1), nameof(C2), nameof(C3), nameof(C4), nameof(C5), nameof(C6), nameof(C7), nameof(C8));
    }
    public void ChangeVisibility(int cellValue)
    {
        C1.ChangeVisibility(cellValue);
        C2.ChangeVisibility(cellValue);
        C3.ChangeVisibility(cellValue);
        C4.ChangeVisibility(cellValue);
        C5.ChangeVisibility(cellValue);
        C6.ChangeVisibility(cellValue);
        C7.ChangeVisibility(cellValue);
        C8.ChangeVisibility(cellValue);
        RaisePropertiesChanged(nameof(C1), nameof(C2), nameof(C3), nameof(C4), nameof(C5), nameof(C6), nameof(C7), nameof(C8));
    }
}
